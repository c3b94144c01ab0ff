/*
 * Data shapes for device discovery replies and the network settings sent back to a device.
 * UDPFinder fills them from JSON datagrams with JavaScriptSerializer and serializes them again for
 * SET_NETWORK. Property names must match the JSON keys exactly as they stand, so renaming one
 * silently drops that field.
 */
namespace WelriRia
{
    public class DiscoveryResult
    {
        public string MAC { get; set; }
        public EthConfig eth_config { get; set; }
        public string fw_version { get; set; }
        public string product { get; set; }
        /// <summary>
        /// Used as the dictionary key in UDPFinder, so replies without it cannot be stored.
        /// </summary>
        public string serial_number { get; set; }
        public WifiConfig wifi_config { get; set; }
    }

    public class EthConfig
    {
        public bool DHCP { get; set; }
        public string DNS { get; set; }
        public string IP { get; set; }
        public string default_gateway { get; set; }
        public string mask { get; set; }
        public int port { get; set; }
    }

    public class WifiConfig
    {
        public string authentication { get; set; }
        public string password { get; set; }

        public string APN { get; set; }
        public bool DHCP { get; set; }
        public string DNS { get; set; }
        public string IP { get; set; }
        public string default_gateway { get; set; }
        public string mask { get; set; }
        public int port { get; set; }
    }
}
