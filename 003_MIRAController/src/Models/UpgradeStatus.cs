/*
 * Per-unit upgrade record pairing the MCU and FPGA file names with an integer status and info text
 * for each.
 */
namespace MIRAController.Models
{
    public class UpgradeStatus
    {
        public string UnitName { get; set; }
        public object UnitIPAdress { get; set; }
        public string MCUFile { get; set; }
        public int MCUStatus { get; set; }
        public string MCUInfo { get; set; }
        public string FPGAFile { get; set; }
        public int FPGAStatus { get; set; }
        public string FPGAInfo { get; set; }
    }
}
