/*
 * Console tool that starts the shared UDPFinder, prints each device it reports, and reads "serial
 * IP" lines to give a listed device a static address through SetNetwork. It stops the finder on an
 * empty line or at end of input.
 */
using System;
using WelriRia;

namespace MidaTec
{
    class Program
    {
        static void Main(string[] args)
        {
            UDPFinder finder = UDPFinder.Instance;
            // The handler may run for a device with no eth_config, so ?. prints an empty IP
            // instead of throwing.
            finder.DevicesChangedEvent += device =>
                Console.WriteLine("Device " + device.serial_number + " " + device.product + " " + device.eth_config?.IP);
            finder.Run();

            string line;
            // ReadLine gives null at end of input, so both an empty line and closed input end the
            // loop.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                string[] parts = line.Split(' ');
                DiscoveryResult device;
                if (parts.Length != 2)
                    Console.WriteLine("Type <serial> <IP>, or an empty line to end");
                else if (!finder.ListDevices().TryGetValue(parts[0], out device))
                    Console.WriteLine("Unknown device: " + parts[0]);
                else if (device.eth_config == null)
                    Console.WriteLine("No eth_config reported by " + parts[0]);
                else
                {
                    device.eth_config.IP = parts[1];
                    device.eth_config.DHCP = false;
                    // The NetworkResult prints by name, such as "Success", which the tests search
                    // the output for.
                    Console.WriteLine("Set network of " + parts[0] + ": " + finder.SetNetwork(device));
                }
            }
            finder.Stop();
        }
    }
}
