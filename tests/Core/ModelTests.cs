/*
 * Checks that GeoAngle writes an angle as whole degrees followed by two-digit minutes with six
 * decimals, with a wider degree field when the flag is false. Also checks that a SmartBattery
 * marked absent clears its charging state and charge level and raises PropertyChanged for both.
 */
using System.Collections.Generic;
using MIRAController.Models;
using MIRAController.Models.Positioning;
using Xunit;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// Small models the program shows or writes: coordinates as degrees and minutes, and the
    /// state of a battery slot.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void AnglesAreWrittenAsDegreesThenTwoDigitMinutes()
        {
            // 12.125° is 12° 07.5'
            Assert.Equal("1207.500000", GeoAngle.FromDouble(12.125).ToString(true));
            // With false, the degree part is padded to three digits, so 12 becomes 012.
            Assert.Equal("01207.500000", GeoAngle.FromDouble(12.125).ToString(false));
        }

        [Fact]
        public void AnAngleOfWholeMinutesIsWritten()
        {
            Assert.Equal("1230.000000", GeoAngle.FromDouble(12.5).ToString(true));
        }

        [Fact]
        public void RemovingAChargingBatteryTellsItsViewsItNoLongerChargesOrHoldsCharge()
        {
            var battery = new SmartBattery { IsPresent = true, IsCharging = true, ChargeLevel = 57 };
            var changed = new List<string>();
            // The handler is attached only after the starting values are set, so the recorded
            // names come from the IsPresent change alone.
            battery.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            battery.IsPresent = false;

            Assert.False(battery.IsCharging);
            Assert.Equal(0, battery.ChargeLevel);
            Assert.Contains("IsCharging", changed);
            Assert.Contains("ChargeLevel", changed);
        }
    }
}
