using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MIRAController.Models;

namespace MIRAController.Services
{
    /// <summary>
    /// Keeps the state of the four smart-battery slots (ids 1 to 4). The charger reports two slots
    /// per message, so an update cycle is complete once every slot has been reported.
    /// </summary>
    public class BatteryService
    {
        private const int NumberOfBatteries = 4;

        private readonly ObservableCollection<SmartBattery> _batteries = new ObservableCollection<SmartBattery>();
        private readonly HashSet<byte> _updatedBatteries = new HashSet<byte>();

        public BatteryService()
        {
            for (var i = 0; i < NumberOfBatteries; i++)
            {
                _batteries.Add(new SmartBattery());
            }
        }

        public ObservableCollection<SmartBattery> GetBatteries()
        {
            return _batteries;
        }

        public void AddOrUpdateBattery(byte id, byte chargePercent, bool isPresent, bool isCharging)
        {
            var battery = GetBattery(id);
            battery.IsPresent = isPresent;
            battery.IsCharging = isCharging;
            battery.ChargeLevel = chargePercent;
        }

        public void UpdateBatteryLevel(byte id, ushort level)
        {
            GetBattery(id).ChargeLevel = level;
        }

        public void UpdateBatteryPresence(byte id, bool isPresent)
        {
            GetBattery(id).IsPresent = isPresent;
            _updatedBatteries.Add(id);
        }

        public void UpdateBatteryCharging(byte id, bool isCharging)
        {
            GetBattery(id).IsCharging = isCharging;
            _updatedBatteries.Add(id);
        }

        public bool IsAllBatteriesUpdated()
        {
            return _updatedBatteries.Count == NumberOfBatteries;
        }

        /// <summary>
        /// The charger charges the whole pack, so while any battery charges every present battery
        /// is shown as charging.
        /// </summary>
        public void SetChargingStatusForAllPresentBatteries()
        {
            var charging = IsAnyBatteryCharging();
            foreach (var battery in _batteries.Where(b => b.IsPresent))
            {
                battery.IsCharging = charging;
            }
        }

        public void StartNewUpdateCycle()
        {
            _updatedBatteries.Clear();
        }

        public bool IsAnyBatteryPresent()
        {
            return _batteries.Any(b => b.IsPresent);
        }

        public bool IsAnyBatteryCharging()
        {
            return _batteries.Any(b => b.IsPresent && b.IsCharging);
        }

        /// <summary>
        /// Low when no present battery has more than LOW_POWER_WARNING_PERCENTAGE left.
        /// </summary>
        public bool IsBatteryLow()
        {
            var present = _batteries.Where(b => b.IsPresent).ToList();
            return present.Count > 0 && present.All(b => b.ChargeLevel <= Constants.LOW_POWER_WARNING_PERCENTAGE);
        }

        private SmartBattery GetBattery(byte id)
        {
            return _batteries[id - 1];
        }
    }
}
