/*
 * Row model for the firmware upgrade grid, pairing each unit's current and new revisions and
 * versions with the file names to send. Only the two selection flags raise PropertyChanged, so
 * only they refresh bound controls when set from code.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;

namespace MIRAController.Models
{
    public class UpgradeGridUnitInfo : ViewModelBase
    {
        public string UnitName { get; set; }
        public object UnitIPAdress { get; set; }

        public string CurrentSystemRevision { get; set; }
        public string NewSystemRevision { get; set; }

        public string CurrentCFVersion { get; set; }
        public string NewCFVersion { get; set; }
        public string BlobCFFileName { get; set; }

        bool selectedCFUnits = false;
        /// <summary>
        /// Raises the change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool SelectedCFUnits
        {
            get { return this.selectedCFUnits; }
            set
            {
                this.selectedCFUnits = value;

                RaisePropertyChanged("SelectedCFUnits");
            }
        }

        public string CurrentFPGAVersion { get; set; }
        public string NewFPGAVersion { get; set; }
        public string BlobFPGAFileName { get; set; }

        bool selectedFPGAUnits = false;
        public bool SelectedFPGAUnits
        {
            get { return this.selectedFPGAUnits; }
            set
            {
                this.selectedFPGAUnits = value;

                RaisePropertyChanged("SelectedFPGAUnits");
            }
        }
    }
}
