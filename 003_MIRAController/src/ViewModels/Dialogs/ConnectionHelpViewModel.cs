/*
 * Backs a help dialog that shows a Windows 10 section and a Windows 11 section, hiding whichever
 * does not match the running OS. The constructor reads the OS caption from WMI once and sets the
 * two visibility strings. The dialog manager then awaits Task, which completes when DialogCommand
 * runs and records the chosen result.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MIRAController.ViewModels.Dialogs
{
    public class ConnectionHelpViewModel : ViewModelBase, IDialogViewModel
    {
        private MessageDialogResult _messageDialogResult;
        private readonly TaskCompletionSource<bool> _tcs =
            new TaskCompletionSource<bool>();

        /// <summary>
        /// Takes the MessageDialogResult sent by the view as its parameter and can always execute.
        /// </summary>
        public ICommand DialogCommand { get; }


        public void Setup()
        {
        }

        /// <summary>
        /// Holds a WPF Visibility name as text. Both sections start visible, so any early return in
        /// the constructor leaves both showing.
        /// </summary>
        private string _win10Visible = "Visible";
        public string Win10Visible
        {
            get
            {
                return _win10Visible;
            }
            set
            {
                _win10Visible = value;
                RaisePropertyChanged("Win10Visible");
            }
        }

        private string _win11Visible = "Visible";
        public string Win11Visible
        {
            get
            {
                return _win11Visible;
            }
            set
            {
                _win11Visible = value;
                RaisePropertyChanged("Win11Visible");
            }
        }

        public ConnectionHelpViewModel()
        {
            this.DialogCommand = new RelayCommand<MessageDialogResult>(this.OnDialogCommandExecute, result => true);

            // Reads Caption from the first Win32_OperatingSystem instance. A null or empty
            // collection, or a missing first object, returns early with the defaults.
            using (System.Management.ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem"))
            {
                using ManagementObjectCollection queryCollection = searcher.Get();
                if (queryCollection == null)
                {
                    return;
                }

                if (queryCollection.Count < 1)
                {
                    return;
                }

                using ManagementObject mo = queryCollection.OfType<ManagementObject>().FirstOrDefault();
                if (mo == null)
                {
                    return;
                }

                string os = mo["Caption"].ToString();

                // These are case-sensitive substring checks. A caption containing "Windows 11"
                // hides the Windows 10 section and keeps the Windows 11 one. A caption containing
                // neither keeps both visible.
                this.Win10Visible = os.Contains("Windows 11") ? "Collapsed" : "Visible";
                this.Win11Visible = os.Contains("Windows 10") ? "Collapsed" : "Visible";
            }
        }

        public MessageDialogResult MessageDialogResult
        {
            get { return this._messageDialogResult; }
            set
            {
                this._messageDialogResult = value;
                this.RaisePropertyChanged();
            }
        }

        private void OnDialogCommandExecute(MessageDialogResult messageDialogResult)
        {
            this.MessageDialogResult = messageDialogResult;
            // TrySetResult lets only the first call complete Task, but every call still overwrites
            // MessageDialogResult.
            _tcs.TrySetResult(true);
        }

        public Task Task => _tcs.Task;
    }
}
