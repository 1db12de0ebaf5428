/*
 * Declares a low-level call surface for the MIRA system. Every method returns an int status code,
 * and data goes in and out through raw IntPtr buffers that the caller supplies.
 */
using System;
using System.Net.Sockets;

namespace MIRAController.Services
{
    public interface IMiraService
    {
        int Connect(uint ms);
        int GetStatus();
        int GetRecivers(IntPtr recivers, uint nrOfRecivers);
        int Start();
        int Stop();
        int HasNewData();
        /// <summary>
        /// The data pointer is the caller's buffer, and size is given as an unsigned count.
        /// </summary>
        int GetNewData(IntPtr data, uint size);
        int GetTrace();
        int GetApiVersion(IntPtr apiVersion);
        int StartCalibrateWheel();
        int StopCalibrateWheel(IntPtr ticks);
        int GetReceiverSettings(uint ip, IntPtr receiverSettings);
        int GetWheelPosition(IntPtr wheelPosition);
        int SetRecieverSettings(uint ip, IntPtr receiverSettings);
        int SetTrigType(uint type);
        int SetTrigCondition(uint val);
        int GetReceiverProperty(uint ip, IntPtr receiverPropertys);
        int SendShootingTable(uint cols, uint rows, IntPtr matrix);

        int GetMasterPropertys(uint ip, IntPtr receiverPropertys);
    }
}
