/*
 * Backs a help-and-support page where the user fills in subject, name, e-mail and description and
 * sends them as a support request. Setup creates the SupportRequest sender and the subject
 * choices, so it must run before the SendRequest command is used. Sending disables the button and
 * awaits the web response. The response, or a null result, becomes a dialog title and message, and
 * unexpected statuses are reported to telemetry. The button is enabled again after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Services;
using Microsoft.ApplicationInsights.DataContracts;


namespace MIRAController.ViewModels
{
    public class HelpAndSupportViewModel : ViewModelBase, IPageViewModel
    {
        private bool _selected;
        /// <summary>
        /// Starts true, so the button is usable before any request; the view reads it through
        /// SendButtonEnabled.
        /// </summary>
        public bool _sendButtonEnabled = true;
        private SupportRequest supportRequest;
        private readonly ITelemetryService _telemetryService;
        
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }

        /// <summary>
        /// Always selectable; assignments are ignored.
        /// </summary>
        public bool IsSelectable
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        public string Name { get; set; }

        public void Setup()
        {
            supportRequest = new SupportRequest();
            // Replaces the list on every Setup call, raising a notification each time.
            SubjectList = new List<string> { "Question", "Bug", "User Input", "Support", "Other" };
        }
        
        public void TearDown()
        {
        }
        
        public bool IsEnabled { get; set; }        

        public string SupportName { get; set; } = "";

        public string Email { get; set; } = "";

        public string Desciption { get; set; } = "";
        
        /// <summary>
        /// Get-only and created once in the constructor.
        /// </summary>
        public ICommand SendRequest { get; }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public HelpAndSupportViewModel(ITelemetryService telemetryService)
        {
            Name = "Help and Support";
            IsEnabled = true;

            SendRequest = new RelayCommand(OnSendRequest);

            _telemetryService = telemetryService;

        }

        public bool SendButtonEnabled
        {
            get { return _sendButtonEnabled; }
            set
            {
                _sendButtonEnabled = value;
                RaisePropertyChanged(nameof(SendButtonEnabled));
            }
        }

        private string _selectedSubject;
        public string SelectedSubject
        {
            get { return _selectedSubject; }
            // Set from the view but raises no notification, so assignments made in code are not
            // pushed to the view.
            set { _selectedSubject = value;
            }
        }

        private List<string> _subjectList;
        public List<string> SubjectList
        {
            get {return _subjectList; }
            set {
                _subjectList = value;
                RaisePropertyChanged(nameof(SubjectList));
            }
        }

        /// <summary>
        /// The button stays disabled from the start of the send until the dialog is dismissed,
        /// which also blocks a second request while one is in progress.
        /// </summary>
        private async void OnSendRequest()
        {            
            // Lock the send button
            SendButtonEnabled = false;

            // Get a references to the message dialog
            IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;
            
            // Send request
            WebResponse result = await this.supportRequest.SendRequest(SelectedSubject, SupportName, Email, Desciption);

            string title = "";
            string message = "";


            // A null response is reported as a network failure. Otherwise the response is read as
            // HttpWebResponse and its status picks the message: 201 Created means success, 400 Bad
            // Request means invalid input, and anything else is unexpected.
            if (result == null)
            {
                title = "Network failure";
                message = "The application was not able to send the support request. Please make sure you have a functioning internet connection and try again.";
            }
            else if (((HttpWebResponse)result).StatusCode == HttpStatusCode.Created)
            {
                title = "Support ticket successfully sent";
                message = "Your ticket has been received and is being processed. Our support team will get back to you as soon as possible. Thank you for your patience.";
            }
            else if (((HttpWebResponse)result).StatusCode == HttpStatusCode.BadRequest)
            {
                title = "Invalid support request";
                message = "Please fill out all fields in the form and make sure that you have applied a valid e-mail address.";

            } else
            {
                title = "Unexpected response from server";
                message = "Please try again in a couple of minutes.";

                // Only the unexpected-status branch writes telemetry, recording the server URI and
                // the status at error severity.
                _telemetryService.TrackTrace($"Failed creating support ticket, support ticket server at {result.ResponseUri} responded with status {((HttpWebResponse)result).StatusCode}", SeverityLevel.Error);
            }
            // Disposed after the status has been read; the null-conditional call covers the
            // network-failure branch.
            result?.Dispose();


            // Awaited, so the button is re-enabled only after the user closes the dialog.
            await dialogCoordinator.ShowMessageAsync(this, title, message, MessageDialogStyle.Affirmative, new MetroDialogSettings());

            SendButtonEnabled = true;

        }
    }
}
