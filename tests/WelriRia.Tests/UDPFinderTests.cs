using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WelriRia;
using Xunit;

namespace WelriRia.Tests
{
    // Starts the device stand-in and the finder once for all the tests; Stop() comes last.
    public class FinderFixture : IDisposable
    {
        public FinderFixture()
        {
            Environment.SetEnvironmentVariable("WELRIRIA_ADDRESS", "127.0.0.1");
            // A background thread, so the endless Serve loop does not keep the test process alive.
            new Thread(new Stubs.Device().Serve) { IsBackground = true }.Start();
            UDPFinder.Instance.Run();
        }

        public void Dispose()
        {
            // Stop in the last 100 ms of the finder's sleep after a discovery, where it once hung.
            UDPFinderTests.WaitForEvent(d => true);
            Thread.Sleep(3950);
            // Stop runs on its own thread, so a hang fails the six-second Join instead of blocking
            // the whole run.
            Thread stop = new Thread(UDPFinder.Instance.Stop) { IsBackground = true };
            stop.Start();
            Assert.True(stop.Join(6000), "Stop() did not return");
        }
    }

    public class UDPFinderTests : IClassFixture<FinderFixture>
    {
        static readonly int         WAIT = 10000;

        UDPFinder                   finder = UDPFinder.Instance;

        /// <summary>
        /// Subscribes only for the wait and keeps a device that matches. It waits up to WAIT (10
        /// s), and the NotNull assert turns a timeout into a failure.
        /// </summary>
        internal static DiscoveryResult WaitForEvent(Func<DiscoveryResult, bool> match)
        {
            DiscoveryResult found = null;
            ManualResetEventSlim fired = new ManualResetEventSlim();
            UDPFinder.DevicesChanged handler = d => { if (match(d)) { found = d; fired.Set(); } };
            UDPFinder.Instance.DevicesChangedEvent += handler;
            fired.Wait(WAIT);
            UDPFinder.Instance.DevicesChangedEvent -= handler;
            Assert.NotNull(found);
            return found;
        }

        // reads the list a device at a time, while discovery may add to it
        DiscoveryResult WaitForDevice(string serial)
        {
            Stopwatch watch = Stopwatch.StartNew();
            DiscoveryResult device = null;
            while (device == null && watch.ElapsedMilliseconds < WAIT)
                foreach (DiscoveryResult listed in finder.ListDevices().Values)
                {
                    // The 1 ms pause per listed device keeps the enumeration open long enough for
                    // discovery to change the list during it.
                    Thread.Sleep(1);
                    if (listed.serial_number == serial)
                        device = listed;
                }
            Assert.NotNull(device);
            return device;
        }

        [Fact]
        public void DiscoveryKeepsEachDeviceUnderItsSerial()
        {
            // Waiting for events makes sure both serials were announced in this run before the
            // list is read.
            WaitForEvent(d => d.serial_number == "MT1001");
            WaitForEvent(d => d.serial_number == "MT2002");

            DiscoveryResult eth = WaitForDevice("MT1001");
            Assert.Equal("MidaTec Eth", eth.product);
            Assert.True(eth.eth_config.DHCP);
            Assert.Equal("192.168.1.50", eth.eth_config.IP);
            Assert.Equal(1895, eth.eth_config.port);
            Assert.Null(eth.wifi_config);
            Assert.Equal("WPA2", WaitForDevice("MT2002").wifi_config.authentication);
        }

        [Fact]
        public void SetNetworkSuccessRemovesTheDeviceUntilRediscovered()
        {
            DiscoveryResult device = WaitForDevice("MT2002");
            device.eth_config.IP = "10.1.2.3";
            bool removed = false;
            // Sets removed once an MT2002 event fires while ListDevices lacks that key; |= keeps
            // it true. The handler is attached only around SetNetwork, so the event has to come
            // before SetNetwork returns.
            UDPFinder.DevicesChanged handler = d => removed |= d.serial_number == "MT2002" && !finder.ListDevices().ContainsKey("MT2002");
            finder.DevicesChangedEvent += handler;
            UDPFinder.NetworkResult result = finder.SetNetwork(device);
            finder.DevicesChangedEvent -= handler;

            Assert.Equal(UDPFinder.NetworkResult.Success, result);
            Assert.True(removed, "no DevicesChangedEvent for the device, or it stayed in ListDevices()");

            // right after a set, discovery answers still on their way are not the device's answer
            device.eth_config.IP = "10.1.2.5";
            Assert.Equal(UDPFinder.NetworkResult.Success, finder.SetNetwork(device));
            Assert.Equal("10.1.2.5", WaitForDevice("MT2002").eth_config.IP);
        }

        [Fact]
        public void SetNetworkGivesTimeoutOrErrorWhenNotAccepted()
        {
            WaitForDevice("MT1001");
            DiscoveryResult unknown = new DiscoveryResult { serial_number = "MT9999", eth_config = new EthConfig { IP = "10.1.2.4" } };
            Assert.Equal(UDPFinder.NetworkResult.Timeout, finder.SetNetwork(unknown));

            DiscoveryResult refused = new DiscoveryResult { serial_number = "MT1001", eth_config = new EthConfig { IP = "300.1.2.3" } };
            Assert.Equal(UDPFinder.NetworkResult.Error, finder.SetNetwork(refused));
            // A refused set leaves the device listed, unlike a successful one.
            Assert.True(finder.ListDevices().ContainsKey("MT1001"));
        }

        [Fact]
        public void ProgramSetsEachTypedDeviceThenStops()
        {
            DiscoveryResult eth = WaitForDevice("MT1001");
            WaitForDevice("MT2002");
            WaitForDevice("MT3003");
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The final empty line ends Program's loop. MT3003's result is not checked.
            Console.SetIn(new StringReader("MT2002 10.1.2.6\nMT3003 10.1.2.7\nMT9999 10.1.2.8\n\n"));
            // Main runs in this process on the same UDPFinder.Instance, so its Stop also stops the
            // fixture's finder.
            Assembly.Load("MidaTec").EntryPoint.Invoke(null, new object[] { new string[0] });
            Assert.Contains("Set network of MT2002: Success", output.ToString());
            Assert.Contains("Unknown device: MT9999", output.ToString());

            // once stopped, SetNetwork still answers, and Run finds the devices again
            Task<UDPFinder.NetworkResult> set = Task.Run(() => finder.SetNetwork(eth));
            Assert.True(set.Wait(WAIT), "SetNetwork() did not return after Stop()");
            Assert.Equal(UDPFinder.NetworkResult.Success, set.Result);
            // Restarts the stopped finder. The fixture's Dispose then waits for an event and stops
            // it again.
            finder.Run();
            WaitForEvent(d => d.serial_number == "MT1001");
        }
    }
}
