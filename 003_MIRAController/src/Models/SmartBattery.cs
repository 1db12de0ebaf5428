/*
 * Holds one battery's presence, charging state, charge level and display icon, and raises
 * PropertyChanged for each, so a bound view can follow it. The setters never recompute the icon,
 * so callers must call UpdateIcon after changing state. UpdateIcon passes an overall charging
 * flag, which takes precedence over this battery's own IsCharging.
 */
using MahApps.Metro.IconPacks;
using System.ComponentModel;

namespace MIRAController.Models
{
    public class SmartBattery : INotifyPropertyChanged
    {
        private bool _isPresent;
        private bool _isCharging;
        private int _chargeLevel;
        private PackIconMaterialKind _batteryIcon;

        public bool IsPresent
        {
            get { return _isPresent; }
            set
            {
                // Each setter returns early on an equal value, so repeated assignments raise no
                // notification.
                if (_isPresent == value) { return; }
                _isPresent = value;
                // A removed battery is forced to not charging and zero charge. Those setters raise
                // their own notifications before the IsPresent notification below.
                if (!_isPresent)
                {
                    IsCharging = false;
                    ChargeLevel = 0;
                }
                RaisePropertyChanged("IsPresent");
            }
        }

        public bool IsCharging
        {
            get { return _isCharging; }
            set
            {
                if (_isCharging == value) { return; }
                _isCharging = value;
                RaisePropertyChanged("IsCharging");
            }
        }

        public int ChargeLevel
        {
            get { return _chargeLevel; }
            set
            {
                if (_chargeLevel == value) { return; }
                _chargeLevel = value;
                RaisePropertyChanged("ChargeLevel");
            }
        }
        public PackIconMaterialKind BatteryIcon
        {
            get { return _batteryIcon; }
            set
            {
                if (_batteryIcon == value) { return; }
                _batteryIcon = value;
                RaisePropertyChanged("BatteryIcon");
            }
        }

        // Set the battery icon, using the overall charging state instead of this battery's own.
        public void UpdateIcon(bool IsAnyBatteryCharging)
        {
            // The argument is always a non-null bool here, so the IsCharging fallback in
            // GetBatteryIcon never applies on this path.
            BatteryIcon = GetBatteryIcon(isAnyBatteryCharging: IsAnyBatteryCharging);
        }

        // Map charge level (0-100) to a battery icon; while charging the charging icon is shown.
        private PackIconMaterialKind GetBatteryIcon(bool? isAnyBatteryCharging = default)
        {
            if (!IsPresent)
            {
                return PackIconMaterialKind.BatteryOffOutline;
            }
            // A null argument falls back to this battery's own IsCharging; any non-null value
            // wins, even false while IsCharging is true.
            if (isAnyBatteryCharging ?? IsCharging) { return PackIconMaterialKind.BatteryCharging100; }
            // Integer division truncates toward zero. For example, 57 gives 5 and Battery50, 9
            // gives 0 and the off icon, and 100 gives 10 and the full icon.
            switch (ChargeLevel / 10) // round DOWN
            {
                case 0:
                    return PackIconMaterialKind.BatteryOffOutline;
                case 1:
                    return PackIconMaterialKind.Battery10;
                case 2:
                    return PackIconMaterialKind.Battery20;
                case 3:
                    return PackIconMaterialKind.Battery30;
                case 4:
                    return PackIconMaterialKind.Battery40;
                case 5:
                    return PackIconMaterialKind.Battery50;
                case 6:
                    return PackIconMaterialKind.Battery60;
                case 7:
                    return PackIconMaterialKind.Battery70;
                case 8:
                    return PackIconMaterialKind.Battery80;
                case 9:
                    return PackIconMaterialKind.Battery90;
                case 10:
                    return PackIconMaterialKind.Battery;
                // Levels from 110 upward, or -10 and below, land here and show the off icon.
                default:
                    return PackIconMaterialKind.BatteryOffOutline;
            }
        }

        // Standard INotifyPropertyChanged implementation.
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            // A null check skips raising the event when nothing is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
