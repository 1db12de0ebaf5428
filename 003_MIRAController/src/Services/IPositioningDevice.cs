/*
 * Connects to and disconnects from a positioning device on a COM port, with a chosen type and
 * projection. The baud rate goes in as a string but is read back as an int.
 */
using System.Threading.Tasks;
using DotSpatial.Projections;
using MIRAController.Models.Enums;

namespace MIRAController.Services
{
    public interface IPositioningDevice
    {
        bool IsConnected();
        string GetConnectedComPort();
        int GetComPortBaudRate();
        Task<bool> ConnectAsync(string comPort, string baudRate, PositioningTypes positioningType, ProjectionInfo projection);
        Task<bool> DisconnectAsync();
    }
}
