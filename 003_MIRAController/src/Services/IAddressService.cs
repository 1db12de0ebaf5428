using NLog;
using System.Net;
using System.Net.Sockets;

namespace MIRAController.Services
{
    /// <summary>
    /// Resolves addresses for the controller and the antenna system.
    /// </summary>
    public interface IAddressService
    {
        /// <summary>
        /// Returns the candidates passed to SetMiraControllerIpAddressIfValid.
        /// </summary>
        IPAddress[] GetLocalIPs();
        /// <summary>
        /// Sets the ip address for the MIRA Controller to one of the passed in IPs if the passed in IPs contains a valid IP address
        /// If the IP address in the app.config corresponds to a localhost IP it will be simulating an Antenna System
        /// and will use the local ip address for the Antenna System address
        /// </summary>
        /// <param name="iPAddresses"></param>
        /// <returns>true if valid ip found in iPAddresses false if not</returns>
        bool SetMiraControllerIpAddressIfValid(IPAddress[] iPAddresses);

        /// <summary>
        /// get IP Address of the Mira/Antenna system as a uint in network byte order
        /// </summary>
        /// <returns></returns>
        uint GetHostIPAddress();

        /// <summary>
        /// gets the IP Address of the Antenna System as a string
        /// </summary>
        /// <returns></returns>
        string GetAntennaSystemIpAddress();

        /// <summary>
        /// gets the Port of the Antenna System
        /// </summary>
        /// <returns></returns>
        ushort GetPort();
    }
}
