/*
 * Supplies the addresses and port the controller uses. The real implementation reads application
 * settings and local interfaces, and the demo one returns fixed values. The host address starts
 * unset: SetMiraControllerIpAddressIfValid must accept a candidate before GetHostIPAddress returns
 * anything but zero. A candidate is accepted if it falls in a fixed inclusive range or equals the
 * configured static address.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;

namespace MIRAController.Services
{
    public class AddressService : MIRAController.Services.IAddressService
    {

        private string _hostIPAddress;

        public uint GetHostIPAddress()
        {
            // Zero signals that no local address has been accepted yet.
            if(string.IsNullOrEmpty(_hostIPAddress)) { return 0; }
            return IpAddressStringToUInt32(_hostIPAddress);
        }

        public string GetAntennaSystemIpAddress()
        {
            // Null when the setting is absent.
            return System.Configuration.ConfigurationManager.AppSettings["BlockMasterIPAddress"]?.ToString();
        }

        public ushort GetPort()
        {
            return 1365;
        }

        public bool SetMiraControllerIpAddressIfValid(IPAddress[] localIPs)
        {

            // A missing setting becomes an empty string, which no address text equals, so only the
            // range test can then accept an address.
            string statiskIpAddress = System.Configuration.ConfigurationManager.AppSettings["MiraControllerStaticIPAddress"]?.ToString() ?? "";

            // The first acceptable address wins and the rest are not examined. A false result
            // leaves any earlier stored address in place.
            foreach (IPAddress ipAdress in localIPs)
            {
                bool addressIsInSensorRange = IsIPAddressInRange(ipAdress.ToString());
                bool addressIsAllowed = ipAdress.ToString() == statiskIpAddress;
                if (addressIsInSensorRange || addressIsAllowed)
                {
                    _hostIPAddress = ipAdress.ToString();
                    return true;

                }
            }

            return false;
        }

        public IPAddress[] GetLocalIPs()
        {
            // The loopback entry is appended, so the returned array always contains it.
            IPAddress[] ipAdresses = System.Net.Dns.GetHostAddresses(Dns.GetHostName()).Concat(new IPAddress[] { IPAddress.Parse("127.0.0.1") }).ToArray();

            return ipAdresses;
        }

        /// <summary>
        /// Both bounds are inclusive. An unparsable string makes IPAddress.Parse throw
        /// FormatException.
        /// </summary>
        private bool IsIPAddressInRange(string ipAddress, string startRange = "192.168.1.25", string endRange = "192.168.1.75")
        {
            // Convert the start and end IP addresses to IPAddress objects
            IPAddress startAddress = IPAddress.Parse(startRange);
            IPAddress endAddress = IPAddress.Parse(endRange);

            IPAddress checkAddress = IPAddress.Parse(ipAddress);

            // Convert the IP addresses to integers for comparison
            long startIpAsInt = IpToLong(startAddress);
            long endIpAsInt = IpToLong(endAddress);
            long checkIpAsInt = IpToLong(checkAddress);

            // Check if the given IP address falls within the range
            return checkIpAsInt >= startIpAsInt && checkIpAsInt <= endIpAsInt;
        }

        // Convert an IP address to a 64-bit integer (long) for comparison
        private long IpToLong(IPAddress ip)
        {
            if (ip == null)
                return 0L;

            byte[] ipBytes = ip.GetAddressBytes();

            // For IPv4 the octets a.b.c.d are padded to eight bytes. On little-endian hosts they
            // are then reversed, so ToInt64 yields a<<56 | b<<48 | c<<40 | d<<32, and comparing
            // the longs follows dotted order.
            if (ipBytes.Length == 4)
                Array.Resize(ref ipBytes, 8);

            if (BitConverter.IsLittleEndian)
                Array.Reverse(ipBytes);

            return BitConverter.ToInt64(ipBytes, 0);
        }

        uint IpAddressStringToUInt32(string ipAddressString)
        {
            var bytes = System.Net.IPAddress.Parse(ipAddressString).GetAddressBytes();
            Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

    }

    /// <summary>
    /// Fixed values for demo mode: host address 1, loopback antenna address and port 11000, and any
    /// address list is accepted.
    /// </summary>
    class DemoAddressService : IAddressService
    {
        public uint GetHostIPAddress()
        {
            return 1;
        }

        public string GetAntennaSystemIpAddress()
        {
            return "127.0.0.1";
        }

        public ushort GetPort()
        {
            return 11000;
        }

        public bool SetMiraControllerIpAddressIfValid(IPAddress[] ipAddresses)
        {
            return true;
        }

        public IPAddress[] GetLocalIPs()
        {
            IPAddress[] ipAdresses = System.Net.Dns.GetHostAddresses(Dns.GetHostName()).Concat(new IPAddress[] { IPAddress.Parse("127.0.0.1") }).ToArray();

            return ipAdresses;
        }
    }
}
