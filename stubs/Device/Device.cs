// A plain stand-in for the devices on the network, which are hosts that are not rebuilt here.
// It listens on 127.0.0.1:1895 and answers UDPFinder for each device of devices.json:
// "BrileDex?" gets each device's JSON, and "RENTELIO-set_network:" with a device's JSON
// sets that device's configuration and answers OK, or ERROR when its eth_config IP is not IPv4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class Device
    {
        static readonly int         PORT = 1895;
        static readonly string      DISCOVERY = "BrileDex?";
        static readonly string      SET_NETWORK = "RENTELIO-set_network:";

        readonly UdpClient          udp;
        readonly JavaScriptSerializer jss = new JavaScriptSerializer();
        readonly List<Dictionary<string, object>> devices;

        public Device()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.json");
            devices = jss.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(path));
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, PORT));
        }

        public static void Main(string[] args)
        {
            new Device().Serve();
        }

        public void Serve()
        {
            while (true)
            {
                IPEndPoint sender = null;
                string message = Encoding.ASCII.GetString(udp.Receive(ref sender));
                if (message == DISCOVERY)
                {
                    // serialized first, then sent back to back: the finder reads only the answers already waiting
                    foreach (string answer in devices.Select(d => jss.Serialize(d)).ToList())
                        Answer(answer, sender);
                }
                else if (message.StartsWith(SET_NETWORK))
                {
                    Dictionary<string, object> config = jss.Deserialize<Dictionary<string, object>>(message.Substring(SET_NETWORK.Length));
                    Dictionary<string, object> device = devices.FirstOrDefault(d => (string)d["serial_number"] == (string)config["serial_number"]);
                    if (device == null)
                        continue;
                    if (!IsIPv4((string)((Dictionary<string, object>)config["eth_config"])["IP"]))
                    {
                        Answer("ERROR", sender);
                        continue;
                    }
                    device["eth_config"] = config["eth_config"];
                    device["wifi_config"] = config["wifi_config"];
                    Answer("OK", sender);
                }
            }
        }

        private void Answer(string message, IPEndPoint receiver)
        {
            byte[] datagram = Encoding.ASCII.GetBytes(message);
            udp.Send(datagram, datagram.Length, receiver);
        }

        private static bool IsIPv4(string ip)
        {
            string[] parts = ip.Split('.');
            byte part;
            return parts.Length == 4 && parts.All(p => byte.TryParse(p, out part));
        }
    }
}
