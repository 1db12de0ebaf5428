using MIRAController.Tests.Core;
using MIRAController.ViewModels;
using Xunit;

namespace MIRAController.Tests.ViewModels
{
    /// <summary>
    /// The display page: ground velocity is kept in metres and shown in the chosen unit.
    /// </summary>
    public class DisplaySettingsViewModelTests
    {
        [Fact]
        public void SwitchingUnitsShowsTheSavedGroundVelocityInTheNewUnit()
        {
            var settings = ProjectPlace.UserSettings;
            var (units, velocity) = (settings["MeasurementUnits"], settings["GroundVelocity"]);
            using (new ProjectPlace())
            {
                settings["MeasurementUnits"] = "Meters";
                settings["GroundVelocity"] = 100.0;
                var page = new DisplaySettingsViewModel(new OpenedProject { IsSetup = true });

                page.MeasurementUnits = "Feet";

                Assert.Equal(100, (double)settings["GroundVelocity"], 6);
                Assert.Equal(328.08, page.GroundVelocity, 2);
                page.GroundVelocity = 164.04;
                Assert.Equal(50, (double)settings["GroundVelocity"], 2);
                // a speed in feet whose number is the one stored in metres
                page.GroundVelocity = 50;
                Assert.Equal(15.24, (double)settings["GroundVelocity"], 2);
                (settings["MeasurementUnits"], settings["GroundVelocity"]) = (units, velocity);
            }
        }
    }
}
