/*
 * Names the two upgrade targets and defines unit status codes, running from NO_ERROR at 0 to
 * ERROR_BATTERY_LOW at 15 with one value each, plus a revision number constant.
 */
using System;

namespace MIRAController.Models
{
    public class Firmware
    {
        public enum UpgradeTarget
        {
            Fpga,
            Mcu
        }

        /// <summary>
        /// The codes are consecutive ushort values, so a received value above 15 has no name here.
        /// </summary>
        public const UInt16 NO_ERROR = 0;
        public const UInt16 ERROR_RAM = 1;
        public const UInt16 ERROR_I2C = 2;
        public const UInt16 ERROR_FPGA = 3;
        public const UInt16 ERROR_FPGA_BUS = 4;
        public const UInt16 ERROR_SPI_FLASH = 5;
        public const UInt16 ERROR_ETH = 6;
        public const UInt16 ERROR_NO_ADC_CLOCK_LOCK = 7;
        public const UInt16 ERROR_SPI_ADC = 8;
        public const UInt16 ERROR_PATTERN_BIT_ERROR = 9;
        public const UInt16 ERROR_PATTERN_CROSSTALK = 10;
        public const UInt16 ERROR_MEASUREMENT = 11;
        public const UInt16 ERROR_OVERSPEED_RESYNC = 12;
        public const UInt16 ERROR_GPS_INIT = 13;
        public const UInt16 ERROR_SETTINGS = 14;
        public const UInt16 ERROR_BATTERY_LOW = 15;

        public const int REV2_OLDEST_FIRMWARE = 1610612840;
    }
}
