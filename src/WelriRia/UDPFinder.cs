/*
 * Keeps a single UDP client that repeatedly sends a discovery request and parses the JSON replies
 * into DiscoveryResult objects, keyed by serial number. Each reply also raises
 * DevicesChangedEvent. A background thread runs FindLoop once Run starts it. SetNetwork borrows
 * the same socket: Suspend and Resume perform a Monitor handshake on threadLock, so the loop is
 * parked while the settings are sent and the reply is read. Stop ends the loop and builds a fresh
 * thread so Run can start it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;


namespace WelriRia
{
    public class UDPFinder
    {
        static readonly int         PORT = 1895;
        static readonly int         TIMEOUT = 2000; //2s
        static readonly string      DISCOVERY = "BrileDex?";
        static readonly string      SET_NETWORK = "RENTELIO-set_network:";
        /// <summary>
        /// Read once at type initialization from WELRIRIA_ADDRESS, falling back to the limited
        /// broadcast address; an unparsable value makes IPAddress.Parse throw there.
        /// </summary>
        static readonly IPAddress   ADDRESS = IPAddress.Parse(Environment.GetEnvironmentVariable("WELRIRIA_ADDRESS") ?? IPAddress.Broadcast.ToString());

        /// <summary>
        /// Set by the caller thread in Suspend and Resume, polled by the worker in CheckSuspend.
        /// </summary>
        bool                        waitting;
        bool                        running;
        UdpClient                   udp;
        Thread                      finder;

        /// <summary>
        /// Guarded by dataLock; threadLock serves only the suspend and terminate handshake.
        /// </summary>
        Dictionary<string, DiscoveryResult> devices = null; // key SN
        readonly object             threadLock = new object();
        readonly object             dataLock = new object();

        public enum NetworkResult
        {
            Unknown,
            Success,
            Timeout,
            Error
        }

        /// <summary>
        /// The static constructor runs on first access to Instance, and the CLR runs it once, so
        /// only one socket exists.
        /// </summary>
        private class Nested
        {
            internal static readonly UDPFinder instance;

            static Nested()
            {
                instance = new UDPFinder();
            }
        }

        private UDPFinder()
        {
            udp = new UdpClient { EnableBroadcast = true };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
            // Receive throws SocketException after 2000 ms without data, which is how both
            // FindLoop and SetNetwork stop waiting.
            udp.Client.ReceiveTimeout = TIMEOUT;
            udp.Client.SendTimeout = TIMEOUT;

            devices = new Dictionary<string, DiscoveryResult>();
            // Created but not started; Run starts it.
            finder = new Thread(FindLoop);
        }

        public delegate void DevicesChanged(DiscoveryResult device);

        public event DevicesChanged DevicesChangedEvent;
        public static UDPFinder Instance
        {
            get { return Nested.instance; }
        }

        /// <summary>
        /// Bad JSON or a missing serial_number throws inside the try and is only logged. The newest
        /// reply replaces any earlier one with the same serial. The event fires after dataLock is
        /// released, so handlers never run while holding it.
        /// </summary>
        private void HandleFinderData(byte[] data)
        {
            string message = Encoding.ASCII.GetString(data);
            Console.WriteLine(message);
            try
            {
                JavaScriptSerializer jss = new JavaScriptSerializer();
                DiscoveryResult device = jss.Deserialize<DiscoveryResult>(message);
                lock (dataLock)
                {
                    DiscoveryResult result = null;
                    if(devices.TryGetValue(device.serial_number, out result))
                        devices[device.serial_number] = device;
                    else
                        devices.Add(device.serial_number, device);
                }
                DevicesChangedEvent?.Invoke(device);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only the exact text "OK" counts as success. The device is then removed, so ListDevices
        /// omits it until a later discovery reply adds it back, and the event fires with the
        /// removed entry.
        /// </summary>
        private NetworkResult HandleSetNetworkData(byte[] data, string serialNumber)
        {
            string message = Encoding.ASCII.GetString(data);
            Console.WriteLine(message);
            if (message == "OK")
            {
                DiscoveryResult device = null;
                lock (dataLock)
                {
                    if (devices.TryGetValue(serialNumber, out device))
                        devices.Remove(serialNumber);
                }
                if (device != null)
                    DevicesChangedEvent?.Invoke(device);
                return NetworkResult.Success;
            }
            return NetworkResult.Error;
        }

        /// <summary>
        /// If the loop is not running, this returns at once. Otherwise Wait releases threadLock
        /// until the worker pulses it in CheckSuspend.
        /// </summary>
        private void Suspend()
        {
            lock (threadLock)
            {
                waitting = true;
                if (running)
                    Monitor.Wait(threadLock);
            }
        }

        /// <summary>
        /// Waits at most TIMEOUT for the pulse from CheckTerminate.
        /// </summary>
        private void Terminate()
        {
            running = false;
            lock (threadLock)
            {
                Monitor.Wait(threadLock, TIMEOUT);
            }
        }

        private void Resume()
        {
            waitting = false;
            lock (threadLock)
            {
                Monitor.PulseAll(threadLock);
            }
        }

        /// <summary>
        /// Returning true ends the current sleep, so after Resume the loop sends a new request at
        /// once.
        /// </summary>
        private bool CheckSuspend()
        {
            if (waitting)
            {
                lock (threadLock)
                {
                    Monitor.Pulse(threadLock);     // notify any waiting threads
                    Monitor.Wait(threadLock);      // wait until someone wakes me up
                }
                return true;
            }
            return false;
        }

        private bool CheckTerminate()
        {
            if(!running)
            {
                lock (threadLock)
                {
                    Monitor.Pulse(threadLock);     // notify any waiting threads
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works in 100 ms slices, so a 4000 ms sleep makes up to 40 checks, and a suspend or stop
        /// is noticed within about 100 ms.
        /// </summary>
        private void SleepInterruptble(int milliseconds)
        {
            for (int i = 0; i < milliseconds; i += 100)
            {
                if (CheckSuspend()) return;
                if (CheckTerminate()) return;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// With no devices, Receive blocks 2000 ms and throws, the catch sleeps 2000 ms, and a
        /// request goes out about every 4 s.
        /// </summary>
        private void FindLoop()
        {
            while (running)
            {
                IPEndPoint ep = new IPEndPoint(ADDRESS, PORT);

                byte[] datagram = Encoding.ASCII.GetBytes(DISCOVERY);
                try
                {
                    udp.Send(datagram, datagram.Length, ep);
                    while (true)
                    {
                        byte[] data = udp.Receive(ref ep);
                        HandleFinderData(data);
                        // After the first reply, the loop stops as soon as nothing more is
                        // buffered, so later replies are read in the next round or by SetNetwork.
                        if (udp.Available <= 0)
                            break;
                    }
                    SleepInterruptble(2 * TIMEOUT);
                }
                catch (Exception)
                {
                    SleepInterruptble(1 * TIMEOUT);
                }
            }
        }

        public Dictionary<string, DiscoveryResult> ListDevices()
        {
            lock (dataLock)
            {
                // The dictionary is copied, but the DiscoveryResult objects in it are shared with
                // the finder.
                return new Dictionary<string, DiscoveryResult>(devices);
            }
        }

        public NetworkResult SetNetwork(DiscoveryResult device)
        {
            // Must come first, so the worker is not reading the socket while this call waits for
            // the reply.
            Suspend();

            JavaScriptSerializer jss = new JavaScriptSerializer();
            string objectAsJson = jss.Serialize(device);
            byte[] datagram = Encoding.ASCII.GetBytes(SET_NETWORK + objectAsJson);
            IPEndPoint ep = new IPEndPoint(ADDRESS, PORT);

            NetworkResult result = NetworkResult.Unknown;
            try
            {
                udp.Send(datagram, datagram.Length, ep);
                byte[] data;
                // Replies starting with '{' are treated as discovery JSON. The first other reply
                // is the set-network answer. Receive overwrites ep with each sender.
                while ((data = udp.Receive(ref ep)).Length > 0 && data[0] == '{')
                    HandleFinderData(data);     // a discovery answer that came after FindLoop stopped reading
                result = HandleSetNetworkData(data, device.serial_number);
            }
            catch (SocketException)
            {
                // A receive timeout ends here as Timeout; Resume still runs in finally.
                result = NetworkResult.Timeout;
            }
            finally
            {
                Resume();
            }
            return result;
        }

        public void Run()
        {
            if (running)
                return;

            running = true;
            // A Thread can be started only once, which is why Stop replaces it.
            finder.Start();
        }

        public void Stop()
        {
            if (!running) return;

            Terminate();

            // Terminate has already waited up to 2000 ms; Join allows 2000 ms more before Abort.
            finder.Join(1 * TIMEOUT);
            if (finder.IsAlive) finder.Abort();
            finder = new Thread(FindLoop);
        }
    }
}
