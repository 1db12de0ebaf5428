/*
 * Holds one unit's name, address and system, firmware, MCU and FPGA version strings for a grid
 * row, as plain auto-properties that raise no change notifications.
 */
using GalaSoft.MvvmLight;

namespace MIRAController.Models
{
    public class AboutGridUnitInfo : ViewModelBase
    {
        public string UnitName { get; set; }
        public object UnitIPAdress { get; set; }
        public string SystemRevision { get; set; }
        public string FirmwareVersion { get; set; }
        public string MCUVersion { get; set; }
        public string FPGAVersion { get; set; }
    }
}
