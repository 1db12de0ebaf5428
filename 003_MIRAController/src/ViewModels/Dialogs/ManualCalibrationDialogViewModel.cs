/*
 * Lets the user shift two sampled traces in time against each other before confirming a manual
 * calibration. Change1 and Change2 are offsets in samples. Setting either one rebuilds the
 * matching Samples array from the trace's original FloatSamples, padded with an edge value, and
 * pulls the other offset along to keep the two within 31 samples of each other. On an affirmative
 * command the truncated offsets are written to each trace's ChangedTrace, and Task completes.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Models.MiraData;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MIRAController.ViewModels.Dialogs
{
    public class ManualCalibrationDialogViewModel : ViewModelBase, IDialogViewModel
    {
        public Task Task => _tcs.Task;
        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        private Trace _trace1;
        private Trace _trace2;
        private int _zeroLevel;
        private float[] _samples1;
        private float[] _samples2;

        /// <summary>
        /// The setter reads FloatSamples from the new value, so the trace must not be null.
        /// Samples1 is reset to the unshifted samples.
        /// </summary>
        public Trace Trace1
        {
            get
            {
                return _trace1;
            }
            set
            {
                _trace1 = value;
                this.Samples1 = Trace1.FloatSamples;
                RaisePropertyChanged("Trace1");
            }
        }
        public Trace Trace2
        {
            get
            {
                return _trace2;
            }
            set
            {
                _trace2 = value;
                this.Samples2 = Trace2.FloatSamples;
                RaisePropertyChanged("Trace2");
            }
        }

        /// <summary>
        /// Stored and announced for binding only; no shift logic reads it.
        /// </summary>
        public int ZeroLevel
        {
            get
            {
                return _zeroLevel;
            }
            set
            {
                _zeroLevel = value;
                RaisePropertyChanged("ZeroLevel");
            }
        }

        public float[] Samples1
        {
            get
            {
                return _samples1;
            }
            set
            {
                _samples1 = value;
                RaisePropertyChanged("Samples1");

            }
        }
        public float[] Samples2
        {
            get
            {
                return _samples2;
            }
            set
            {
                _samples2 = value;
                RaisePropertyChanged("Samples2");
            }
        }

        private double _change1;
        /// <summary>
        /// The offset is in samples. Positive values move the trace later and negative values move
        /// it earlier.
        /// </summary>
        public double Change1
        {
            get
            {
                return _change1;
            }
            set
            {
                // An offset larger in magnitude than the sample count is ignored without any
                // notification, and the old value stays.
                if (Math.Abs(value) > this.Trace1.FloatSamples.Length)
                {
                    return;
                }
                _change1 = value;
                // Keeps the two offsets at most 31 apart by moving Change2. For example, with
                // Change2 at 0, setting Change1 to 40 sets Change2 to 9. Change2's own check then
                // sees exactly 31 and does not call back.
                if (_change1 > (_change2 + 31))
                {
                    this.Change2 = _change1 - 31;
                }
                else if (_change1 < (_change2 - 31))
                {
                    this.Change2 = _change1 + 31;
                }
                // The cast truncates, so 2.7 shifts by 2 and -3.6 by 3. The shift always starts
                // from the trace's original FloatSamples, so successive changes do not add up.
                int sampleShift = (int)Math.Abs(_change1);


                // Zero takes the else branch, where a shift of 0 returns an unchanged copy.
                if (_change1 > 0)
                {

                    this.Samples1 = this.PadStartOfArray(this._trace1.FloatSamples, sampleShift);
                }
                else
                {
                    this.Samples1 = this.PadEndOfArray(this._trace1.FloatSamples, sampleShift);
                }




                RaisePropertyChanged("Change1");
            }
        }

        private double _change2;
        public double Change2
        {
            get
            {
                return _change2;
            }
            set
            {
                if (Math.Abs(value) > this.Trace2.FloatSamples.Length)
                {
                    return;
                }
                _change2 = value;
                // This mirrors Change1's setter: it moves Change1 so the gap never goes past 31
                // and the inverse call settles at exactly 31.
                if (_change2 > (_change1 + 31))
                {
                    this.Change1 = _change2 - 31;
                }
                else if (_change2 < (_change1 - 31))
                {
                    this.Change1 = _change2 + 31;
                }
                int sampleShift = (int)Math.Abs(_change2);
                if (_change2 > 0)
                {
                    this.Samples2 = this.PadStartOfArray(this._trace2.FloatSamples, sampleShift);
                }
                else
                {
                    this.Samples2 = this.PadEndOfArray(this._trace2.FloatSamples, sampleShift);
                }



                RaisePropertyChanged("Change2");
            }
        }

        /// <summary>
        /// Moves the waveform earlier while keeping its length. It drops the first change samples
        /// and repeats the last sample change times. For example, [a,b,c,d] with change 1 becomes
        /// [b,c,d,d].
        /// </summary>
        private float[] PadEndOfArray(float[] samples, int change)
        {
            try
            {
                List<float> result = samples.Skip(change).ToList();
                for (int i = 0; i < change; i++)
                {
                    result.Add(samples[samples.Length - 1]);
                }
                return result.ToArray();
            }
            catch (Exception exception)
            {
                // On any exception the error is logged and the unshifted input is returned, so the
                // view still gets a usable array.
                LogManager.GetCurrentClassLogger()
                    .Error("Failed to update trace vizualisation for manual calibration: " + exception.Message);
                return samples;
            }
        }

        /// <summary>
        /// Moves the waveform later while keeping its length. It drops the last change samples and
        /// inserts the first sample change times at the front. For example, [a,b,c,d] with change 1
        /// becomes [a,a,b,c]. A change equal to the length yields all copies of the first sample.
        /// </summary>
        private float[] PadStartOfArray(float[] samples, int change)
        {
            try
            {
                List<float> result = samples.Take(samples.Length - change).ToList();
                for (int i = 0; i < change; i++)
                {
                    result.Insert(0, samples[0]);
                }
                return result.ToArray();
            }
            catch (Exception exception)
            {
                LogManager.GetCurrentClassLogger()
                    .Error("Failed to update trace vizualisation for manual calibration: " + exception.Message);
                return samples;
            }
        }

        public ICommand DialogCommand { get; }
        public ManualCalibrationDialogViewModel(Trace trace1, Trace trace2, int zeroLevel)
        {
            // The traces are assigned before anything can set Change1 or Change2, whose setters
            // read both traces' FloatSamples.
            this.Trace1 = trace1;
            this.Trace2 = trace2;
            this.ZeroLevel = zeroLevel;
            DialogCommand = new RelayCommand<MessageDialogResult>(OnDialogCommandExecute, result => true);
        }

        public void Setup()
        {
        }

        private void OnDialogCommandExecute(MessageDialogResult messageDialogResult)
        {
            // Only the first command counts.
            if (_tcs.Task.IsCompleted)
            {
                return;
            }

            this.MessageDialogResult = messageDialogResult;
            // Any result other than Affirmative leaves both traces' ChangedTrace untouched.
            if (MessageDialogResult == MessageDialogResult.Affirmative)
            {
                // The cast truncates toward zero, so an offset of -3.6 is stored as -3.
                this.Trace1.ChangedTrace = (int)Change1;
                this.Trace2.ChangedTrace = (int)Change2;
            }
            _tcs.TrySetResult(true);
        }

        public MessageDialogResult MessageDialogResult { get; set; }
    }
}
