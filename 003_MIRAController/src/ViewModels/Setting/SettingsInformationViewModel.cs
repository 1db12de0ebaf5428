/*
 * Holds the antenna and GPS position view models that one screen shows together, and runs Setup on
 * both as soon as it is built, so both are filled before binding. Neither one is torn down here.
 */
using GalaSoft.MvvmLight;

namespace MIRAController.ViewModels.Setting
{
    public class SettingsInformationViewModel : ViewModelBase
    {
        public AntennaViewModel AntennaViewModel { get; private set; }
        public GPSPositonAndOrientationViewModel GPSPositonAndOrientationViewModel { get; private set; }

        public SettingsInformationViewModel(AntennaViewModel antennaViewModel, GPSPositonAndOrientationViewModel gpsPositonAndOrientationViewModel)
        {
            AntennaViewModel = antennaViewModel;
            GPSPositonAndOrientationViewModel = gpsPositonAndOrientationViewModel;
            AntennaViewModel.Setup();
            GPSPositonAndOrientationViewModel.Setup();
        }
    }
}
