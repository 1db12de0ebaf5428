/*
 * Backs a firewall help dialog with OS-specific sections and the path of the running executable.
 * The constructor stores the executing assembly's location and reads the OS caption through WMI.
 * It then collapses the Windows 10 or Windows 11 section that does not match. Task completes when
 * DialogCommand runs, after the chosen MessageDialogResult has been stored.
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
    public class FirewallHelpViewModel : ViewModelBase, IDialogViewModel
    {
        private MessageDialogResult _messageDialogResult;
        private readonly TaskCompletionSource<bool> _tcs =
            new TaskCompletionSource<bool>();

        public ICommand DialogCommand { get; }


        public void Setup()
        {
        }

        /// <summary>
        /// Holds a WPF Visibility name as text. The default is "Visible", which stays in place if
        /// the WMI lookup returns early.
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

        public FirewallHelpViewModel()
        {
            this.DialogCommand = new RelayCommand<MessageDialogResult>(this.OnDialogCommandExecute, result => true);

            // Set before the WMI query, so ExeLocation is filled in even when the OS lookup
            // returns early.
            this.ExeLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // Takes Caption from the first Win32_OperatingSystem instance. A null or empty
            // collection, or a missing object, leaves both sections visible.
            using (System.Management.ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_OperatingSystem"))
            {
                ManagementObjectCollection queryCollection = searcher.Get();
                if (queryCollection == null)
                {
                    return;
                }

                if (queryCollection.Count < 1)
                {
                    return;
                }

                ManagementObject mo = queryCollection.OfType<ManagementObject>().FirstOrDefault();
                if (mo == null)
                {
                    return;
                }

                string os = mo["Caption"].ToString();

                // These are case-sensitive substring checks. A caption containing "Windows 10"
                // collapses only the Windows 11 section. A caption with neither keeps both
                // sections.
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
            // Only the first command completes Task, but each one still overwrites
            // MessageDialogResult.
            _tcs.TrySetResult(true);
        }

        
        private string _exeLocation;
        /// <summary>
        /// Raises a change notification, so the view sees the path set in the constructor when it
        /// binds after construction.
        /// </summary>
        public string ExeLocation
        {
            get { return _exeLocation; }
            set
            {
                _exeLocation = value;
                this.RaisePropertyChanged("ExeLocation");
            }
        }

        public Task Task => _tcs.Task;
    }
}
