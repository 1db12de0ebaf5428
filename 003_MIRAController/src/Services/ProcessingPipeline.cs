/*
 * Builds the reactive measurement pipeline: each trace published on the event aggregator is
 * written to storage by the write stage, and the written traces are shared through one connectable
 * stream. The channel-status, profile and C-scan subscribers all attach to that shared stream.
 * Time stamps and GPS positions are handled by their own subscriptions. The methods must be called
 * in order: setup, then start (which connects the stream), then stop (which disposes
 * subscriptions, reconciles the time-stamp file with the trace count, writes positions and runs
 * interpolation), then finish (which waits for every subscriber's completion flag).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.Enums;
using MIRAController.Models.MiraData;
using Trace = MIRAController.Models.MiraData.Trace;
using MIRAController.Models.Positioning;
using MIRAController.Models.Settings;
using MIRAController.Utils;
using NLog;

namespace MIRAController.Services
{
    public class ProcessingPipeline : IProcessingPipeline
    {
        protected readonly IEventAggregator _eventAggregator;

        protected readonly IRdSettings _rdSettings;

        private readonly ITelemetryService _telemetry;

        /// <summary>
        /// Set true by the profile subscriber's completion or error callback. It is one of the five
        /// flags that FinishMeasurementPipelineAsync waits on.
        /// </summary>
        protected bool _profileDataComplete;

        /// <summary>
        /// Set true by the C-scan subscriber's completion or error callback.
        /// </summary>
        protected bool _topViewDataComplete;

        /// <summary>
        /// Set true when the trace-time buffer subscription completes. It is preset to true at
        /// setup when there is no GPS.
        /// </summary>
        protected bool _traceTimeCompleted;

        /// <summary>
        /// Set true by the channel-status subscriber's completion or error callback.
        /// </summary>
        protected bool _traceStatusComplete;

        /// <summary>
        /// Shared by the GPS subscription and the progress dialogs. It turns true on the first
        /// position with an accepted fix level, or when a dialog is cancelled. It is preset to true
        /// when there is no GPS.
        /// </summary>
        protected bool _gpsStatusCheckComplete;

        protected IDisposable _profileDataFeedSub;

        protected IDisposable _cScanDataFeedSub;

        protected IDisposable _positionSubscription;

        protected IDisposable _traceTimeSubscription;

        protected IDisposable _channelStatusSubscription;

        protected IDisposable _multiCastStreamSubscription;

        /// <summary>
        /// Published view of the write stage, so every trace is written once however many
        /// subscribers attach. Nothing flows until Connect is called.
        /// </summary>
        protected IConnectableObservable<Trace> _multiCastStream;

        protected ChannelTraceHandler _channelTraceHandler;

        protected bool _gpsAvailable;

        protected bool _miraSystemTimeLockAvailable;

        /// <summary>
        /// Replaced with a new list by each call to SetupGpsPositionWriterSubscription, then
        /// written to the position file when the measurement stops.
        /// </summary>
        protected List<MiraPosition> _positions;

        protected readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public ProcessingPipeline(IEventAggregator eventAggregator, IRdSettings rdSettings, ITelemetryService telemetry)
        {
            _eventAggregator = eventAggregator;
            _rdSettings = rdSettings;
            _telemetry = telemetry;
        }

        public async Task SetupMeasurementPipelineAsync(bool gpsAvailable, bool miraSystemTimeLockAvailable, ChannelTraceHandler channelTraceHandler)
        {
            _logger.Info($"Setup processing pipeline, GPS {(gpsAvailable ? "" : "NOT")} avialable, MIRA System time lock {(miraSystemTimeLockAvailable ? "" : "NOT")} available.");

            _profileDataComplete = false;
            _topViewDataComplete = false;
            // Without GPS, no time or position checks are awaited, so these flags start true and
            // FinishMeasurementPipelineAsync does not wait on them.
            _traceTimeCompleted = !gpsAvailable;
            _gpsStatusCheckComplete = !gpsAvailable;
            _traceStatusComplete = false;
            _gpsAvailable = gpsAvailable;
            _miraSystemTimeLockAvailable = miraSystemTimeLockAvailable;
            _channelTraceHandler = channelTraceHandler;

            var writeStages = TraceWriteStage(_channelTraceHandler);
            // Publish comes before any subscriber attaches, so all three stages see the same
            // written traces from the first one onward.
            _multiCastStream = writeStages.Publish();
            _channelStatusSubscription = ChannelStatusStage(_multiCastStream);

            var channelChanged = _eventAggregator.GetCachedEvent<SelectChannelMessage>();

            // The profile stage pairs batches with the latest channel selection through
            // WithLatestFrom, so its batches are dropped until channelChanged has produced a
            // value.
            _profileDataFeedSub = SetupProfileSubscriber(_multiCastStream, channelChanged, _channelTraceHandler);
            _cScanDataFeedSub = ProcessCScanStage(_multiCastStream);
            _traceTimeSubscription = SetupTraceTimeWriterSubscription();

            _logger.Info($"Start GPS subscription processing pipeline, GPS {(gpsAvailable ? "" : "NOT")} available");
            if (gpsAvailable)
            {
                // Resets _gpsStatusCheckComplete to false. The dialog below therefore stays open
                // until a position meeting the fix level arrives or the user cancels.
                _positionSubscription = SetupGpsPositionWriterSubscription();
                await new ProgressDialogBuilder()
                    .WithTitle("Awaiting positioning")
                    .WithMessage("Please wait for a start position having the selected GNSS fix level.")
                    .ShowingWhile(() => !_gpsStatusCheckComplete)
                    .WhenCancelled(() => { _gpsStatusCheckComplete = true; })
                    .Build()
                    .Show();
            }
        }

        public void StartMeasurementPipeline()
        {
            // Subscribes the shared stream to the write stage and starts the flow of traces.
            // _multiCastStream is only assigned in SetupMeasurementPipelineAsync, so that must run
            // first.
            _multiCastStreamSubscription = _multiCastStream.Connect();
        }

        public virtual async Task<int> StopMeasurementPipelineAsync()
        {
            _eventAggregator.UnsubscribeAll<Trace>();
            _eventAggregator.UnsubscribeAll<TraceTimeMessage>();
            _multiCastStreamSubscription?.Dispose();
            _traceTimeSubscription?.Dispose();
            _profileDataFeedSub?.Dispose();
            _channelStatusSubscription?.Dispose();
            _cScanDataFeedSub?.Dispose();
            var tracesWrittenPerChannel = 0;

            // Wait a bit to make sure all data is written before..
            await Task.Delay(100);

            //Check the trace and time files (inparallell)
            await Task.Run(() =>
            {
                try
                {
                    // StopWriting returns the trace count per channel. That count is the reference
                    // the time-stamp file is trimmed or padded to.
                    tracesWrittenPerChannel = _channelTraceHandler.StopWriting(_rdSettings);

                    var timeMessages = UtilityMethods
                        .ReadTimeMessages(_rdSettings.CurrentSwath.TimeStampFile.FullName).OrderBy(x => x.TraceNumber).ToList();


                    // On an empty time-stamp file, Last throws. The catch below then logs a
                    // warning and leaves both files unchanged.
                    var lastTimeMessage = timeMessages.Last();
                    // Pads missing stamps by repeating the last time. For example, 10 traces
                    // against 8 stamps numbered 1 to 8 gives missingTimeStamps = 2, adding stamps
                    // 9 and 10 with the time of stamp 8. Take(10) then caps what is written.
                    if (tracesWrittenPerChannel > lastTimeMessage.TraceNumber)
                    {
                        //Too few time stamps
                        var missingTimeStamps = tracesWrittenPerChannel - timeMessages.Count;
                        for (var i = 0; i < missingTimeStamps; i++)
                        {
                            var timeMessage = new TraceTimeMessage
                            {
                                MicroSeconds = lastTimeMessage.MicroSeconds,
                                TraceNumber = lastTimeMessage.TraceNumber + 1,
                                TraceTime = lastTimeMessage.TraceTime
                            };

                            timeMessages.Add(timeMessage);
                            lastTimeMessage = timeMessage;
                        }

                        UtilityMethods.WriteTimeStamps(_rdSettings.CurrentSwath.TimeStampFile.FullName, timeMessages.Take(tracesWrittenPerChannel).ToList(), false);
                    }
                    else if (tracesWrittenPerChannel < lastTimeMessage.TraceNumber)
                    {
                        //Truncate the end
                        var toKeep = timeMessages.TakeWhile(x => x.TraceNumber <= tracesWrittenPerChannel).ToList();
                        UtilityMethods.WriteTimeStamps(_rdSettings.CurrentSwath.TimeStampFile.FullName, toKeep, false);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn($"Failure while checking files from measurement: {e.Message}");
                }
            });

            _logger.Info($"Stop GPS subscription processing pipeline, GPS {(_gpsAvailable ? "" : "NOT")} available");
            if (_gpsAvailable)
            {
                try
                {
                    // Reset so the dialog waits for a fresh stop position. The GPS subscription is
                    // still live here and sets the flag on the next accepted position; "Force
                    // quit" sets it too.
                    _gpsStatusCheckComplete = false;
                    await new ProgressDialogBuilder()
                        .WithTitle("Awaiting positioning")
                        .WithMessage("Please wait for a stop position having the selected GNSS fix level.")
                        .WithCancelButtonText("Force quit")
                        .ShowingWhile(() => !_gpsStatusCheckComplete)
                        .WhenCancelled(() => { _gpsStatusCheckComplete = true; })
                        .Build()
                        .Show();
                    // Disposed only after the dialog so the stop position is included. The
                    // collected positions are then written, and the .nmea side file appended
                    // during measurement is deleted.
                    _positionSubscription?.Dispose();
                    UtilityMethods.WritePos(_rdSettings.CurrentSwath.PosFile.FullName, _positions);
                    File.Delete(_rdSettings.CurrentSwath.PosFile.FullName.Replace(".mpos", ".nmea"));
                }
                catch (Exception e)
                {
                    _logger.Error($"Failure while ending positioning cleanup: {e.Message}");
                }

                // Tries interpolation up to three times, 100 ms apart. After the third failure the
                // loop exits with only the logged errors and the method carries on.
                var interpolationDone = false;
                var interpolationAttempts = 0;
                while (!interpolationDone && interpolationAttempts < 3)
                {
                    try
                    {
                        await Task.Run(
                            () => UtilityMethods.Interpolate(_miraSystemTimeLockAvailable,
                                _rdSettings.CurrentSwath,
                                _rdSettings.ProjectSettings.TriggerProperty,
                                _rdSettings.ProjectSettings.PositioningMethod ?? PositioningTypes.RtkGps,
                                _rdSettings.ProjectSettings.DistanceInterval));

                        interpolationDone = true;
                    }
                    catch (Exception e)
                    {
                        await Task.Delay(100);
                        interpolationAttempts++;
                        _logger.Error($"Interpolation failed: {e.Message}");
                    }
                }
            }

            // Reports the measurement settings and trace count. NumReceivers is -1 when no
            // receiver list is set.
            _telemetry.TrackEvent("MIRA Controller Measurement", new Dictionary<string, string>
            {
                { "AppVersion", _rdSettings.Version },
                { "DemoMode", App.RunInDemoMode ? "yes" : "no" },
                { "NumReceivers", $"{_rdSettings.ProjectSettings.Receivers?.Count() ?? -1}"},
                { "Positioning", $"{_rdSettings.ProjectSettings.PositioningMethod}"},
                { "EncoderMode", $"{_rdSettings.ProjectSettings.RdWheel.encoderMode}"},
                { "Stacks", $"{_rdSettings.ProjectSettings.Stacks}"},
                { "Samples", $"{_rdSettings.ProjectSettings.Samples}"},
                { "Trigger", $"{_rdSettings.ProjectSettings.TriggerProperty.Source}"},
                { "TrigDistance", $"{_rdSettings.ProjectSettings.TriggerProperty.Value}"},
                { "NumTraces", $"{tracesWrittenPerChannel}"},
            });

            // Still returns 0 if StopWriting threw, because the catch above leaves the counter at
            // its initial value.
            return tracesWrittenPerChannel;
        }

        public async Task FinishMeasurementPipelineAsync()
        {
            // Polls every 100 ms until all five flags are true. Each flag is set only by its
            // subscriber's completion or error callback, by a GPS cancel, or by being preset at
            // setup.
            while (!_profileDataComplete ||
                   !_topViewDataComplete ||
                   !_traceTimeCompleted ||
                   !_gpsStatusCheckComplete ||
                   !_traceStatusComplete)
            {
                // There is no timeout here: a flag that is never set keeps this loop polling.
                await Task.Delay(100);
            }
            _logger.Info($"Subscribers finished, pipeline stopped.");
        }

        /// <summary>
        /// Outside a measurement, forwards each trace as a TraceMessage until the token is
        /// cancelled. It then unsubscribes the trace event and waits for the feed to complete.
        /// </summary>
        public async Task StartNonMeasurementPipelineAsync(CancellationToken token)
        {
            var traceDataFeed = _eventAggregator.GetEvent<Trace>();

            var traceDataFeedFinished = false;
            var traceDataSubscription = traceDataFeed.Subscribe(t => _eventAggregator.Publish(new TraceMessage { Trace = t }), e =>
            {
                _logger.Error($"Error while retriving trace in non measurementmode: {e.Message}");
            }, () =>
            {
                // Only the completion callback sets this flag. The error callback does not, so the
                // wait loop below ends only when the feed signals completion.
                traceDataFeedFinished = true;
                _logger.Info("Tracedata subscription closed.");
            });

            while (!token.IsCancellationRequested)
            {
                await Task.Delay(100);
            }

            _eventAggregator.UnsubscribeAll<Trace>();
            while (!traceDataFeedFinished)
            {
                await Task.Delay(100);
            }

            traceDataSubscription?.Dispose();
        }

        /// <summary>
        /// Batches time stamps every 100 ms and appends each batch to the swath's time-stamp file.
        /// </summary>
        private IDisposable SetupTraceTimeWriterSubscription()
        {
            var traceTimeStream = _eventAggregator.GetEvent<TraceTimeMessage>();
            TraceTimeMessage previousTimeStamp = null;

            var triggerMode = _rdSettings.ProjectSettings.TriggerProperty.Mode;

            return traceTimeStream.Buffer(TimeSpan.FromMilliseconds(100)).Subscribe(traceTimeMessages =>
            {
                // WriteTimeStamps returns a stamp that is fed into the next call, so each batch is
                // written relative to where the previous one ended.
                previousTimeStamp = UtilityMethods.WriteTimeStamps(previousTimeStamp, traceTimeMessages, _rdSettings.CurrentSwath.TimeStampFile.FullName);
            }, ex =>
            {
                _logger.Error("Tracetime Data Feed Error: " + ex?.ToString());
            }, () =>
            {
                _traceTimeCompleted = true;
                _logger.Info("Tracetime Data Feed Complete!");
            });
        }

        /// <summary>
        /// Only positions at or above the configured fix quality pass the filter. The statusCheck
        /// argument sets the initial value of _gpsStatusCheckComplete.
        /// </summary>
        protected virtual IDisposable SetupGpsPositionWriterSubscription(bool statusCheck = false)
        {
            var minimumFixLevel = _rdSettings.ProjectSettings.FixQuality;
            _gpsStatusCheckComplete = statusCheck;
            _positions = new List<MiraPosition>();
            var gpsPositionStream = _eventAggregator.GetEvent<MiraPosition>();
            return gpsPositionStream.Where(position => UtilityMethods.ValidFixLevel(position.FixLevel, minimumFixLevel)).Subscribe(position =>
            {
                try
                {
                    // The first accepted position releases any waiting progress dialog. Exceptions
                    // below are caught inside the handler so one bad position does not end the
                    // subscription.
                    _gpsStatusCheckComplete = true;
                    _positions.Add(position);
                    // Each accepted position's NMEA text is appended to a side file next to the
                    // .mpos file. It is also published as a one-item swath coverage message.
                    UtilityMethods.AppendFile(_rdSettings.CurrentSwath.PosFile.FullName.Replace(".mpos", ".nmea"), position.Nmea);
                    var swathCoverageItem = new CScan
                    {
                        MiraPosition = position
                    };
                    _eventAggregator.Publish(new SwathCoverageMessage
                    {
                        CScans = new[] { swathCoverageItem }
                    });
                }
                catch (Exception e)
                {
                    _logger.Error($"Error while processing GPS positions: {e.Message}");
                }
            }, ex =>
            {
                _logger.Error("Gps Data Feed Error: " + ex?.ToString());
            }, () =>
            {
                _logger.Info("TracGpsetime Data Feed Complete!");
            });
        }

        private IObservable<Trace> TraceWriteStage(ITraceStorageHandler traceFileWriter)
        {
            // SubscribeOn moves the subscription to the trace event onto a new thread named
            // "Pipeline".
            NewThreadScheduler pipelineScheduler = new NewThreadScheduler(ts => new System.Threading.Thread(ts) { Name = "Pipeline" });

            var processedStream = _eventAggregator.GetEvent<Trace>()
                .SubscribeOn(pipelineScheduler)
                .Select(x =>
                    {
                        // The storage handler writes byte samples. The traces it returns are
                        // converted back to Int32 samples with Samples cleared, so downstream
                        // stages read only IntSamples.
                        x.Samples = RdArrayConverter.GetByteArrayFromInt32Array(x.IntSamples);

                        var result = traceFileWriter.Write(x);
                        foreach (var t in result)
                        {
                            t.IntSamples = RdArrayConverter.GetInt32ArrayFromByteArray(t.Samples);
                            t.Samples = null;
                        }
                            
                        // Write can return any number of traces. Concat flattens them in order of
                        // the input traces, so the order of traces written to storage is the order
                        // seen downstream.
                        return result.ToObservable();
                    })
                .Concat();
         
            return processedStream;
        }

        private IDisposable ProcessCScanStage(IObservable<Trace> processedStream)
        {
            var topViewMapper = new Dictionary<int, int>();
            var topViewChannels = _rdSettings.TopViewChannels;
            var serial = 0;
            // Maps each top-view channel to a slot in the slice array in list order. For example,
            // channels {3, 5} map 3→0 and 5→1. A duplicate channel makes Dictionary.Add throw.
            foreach (var tc in _rdSettings.TopViewChannels)
            {
                topViewMapper.Add(tc, serial++);
            }

            var currentD3TraceSlice = new Trace[topViewMapper.Count];
            var cScans = new List<CScan>();
            // A slice is collected for lastTraceIndex until a higher trace number arrives. If the
            // first trace is numbered 5, an empty slice for trace 1 is emitted first.
            var lastTraceIndex = 1;

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            return processedStream.Where(x => topViewChannels.Contains(x.Channel))
                .Buffer(TimeSpan.FromMilliseconds(30))
                .Where(messages => messages.Any())
                .Subscribe(traces =>
                {
                    foreach (var trace in traces)
                    {
                        // A higher trace number closes the current slice and emits it as one
                        // C-scan line, then starts a new slice with this trace. Traces numbered
                        // below lastTraceIndex fall through both branches and are dropped.
                        if (trace.TraceNumber > lastTraceIndex)
                        {
                            // A jump of more than one, such as from 7 to 10, is logged. The slice
                            // for 7 is still emitted and the skipped numbers are not.
                            if (trace.TraceNumber > lastTraceIndex + 1)
                            {
                                _logger.Warn($"Current trace {trace.TraceNumber}, Last trace {lastTraceIndex}");
                            }

                            var cScanLine = new CScan()
                            {
                                CScanDataTraces = currentD3TraceSlice,
                                TraceId = lastTraceIndex,
                                TriggPosition = trace.TriggPosition
                            };
                            cScans.Add(cScanLine);
                            
                            _eventAggregator.Publish(new CScanDataMessage { CScans = cScans});
                            cScans = new List<CScan>();
                            currentD3TraceSlice = new Trace[topViewMapper.Count];
                            // The Where filter above guarantees the channel is a key in
                            // topViewMapper, so the lookup does not throw.
                            currentD3TraceSlice[topViewMapper[trace.Channel]] = trace;
                            lastTraceIndex = trace.TraceNumber;

                            // At most once every 5 s, the just-closed line is also published on
                            // its own as a CScan event.
                            if (stopWatch.ElapsedMilliseconds > 5000)
                            {
                                stopWatch.Restart();
                                _eventAggregator.Publish(cScanLine);
                            }
                        }
                        else if (trace.TraceNumber == lastTraceIndex)
                        {
                            currentD3TraceSlice[topViewMapper[trace.Channel]] = trace;
                        }
                    }

                },
                e =>
                {
                    stopWatch.Stop();
                    stopWatch = null;
                    _topViewDataComplete = true;
                    _logger.Error($"Failure while processing mapview data. {e.Message}");
                },
                () =>
                {
                    stopWatch.Stop();
                    stopWatch = null;
                    _topViewDataComplete = true;
                    _logger.Info("CScan data processing done.");
                });
        }

        private IDisposable ChannelStatusStage(IObservable<Trace> processedStream)
        {
            var stopWatch = new Stopwatch();
            var timeOut = 5000;
            stopWatch.Start();

            // One cycle holds one trace per selected virtual channel. Buffer groups the stream
            // into chunks of that size.
            var numberOfTracesPerCycle = _rdSettings.VirtualChannels.Count(x => x.ChannelSelected == true);
            var selectedTrace = new Trace[numberOfTracesPerCycle];

            return processedStream
                .Buffer(numberOfTracesPerCycle)
                .Subscribe(traces => {
                    foreach (var trace in traces)
                    {
                        // Channel numbers are used as 1-based slots, so each channel must lie
                        // between 1 and the number of selected channels.
                        selectedTrace[trace.Channel-1] = trace;
                    }

                    // Accumulates cycles and publishes a channel snapshot at most once every 5 s,
                    // starting a fresh array afterwards.
                    if (stopWatch.ElapsedMilliseconds > timeOut)
                    {
                        _eventAggregator.Publish(new ChannelStatusDataMessage { Channels = selectedTrace });
                        selectedTrace = new Trace[numberOfTracesPerCycle];
                        stopWatch.Restart();
                    }

                }, ex =>
                {
                    _traceStatusComplete = true;
                    _logger.Error("Profile Data Feed Error: " + ex?.ToString());
                },
                () =>
                {
                    stopWatch.Stop();
                    _traceStatusComplete = true;
                    _logger.Info("Profile Data Feed Complete!");
                });
        }

        private IDisposable SetupProfileSubscriber(
            IObservable<Trace> processedStream,
            IObservable<SelectChannelMessage> channelChangedStream,
            ITraceStorageHandler traceFileWriter)
        {
            var channel = 1;
            // The filter reads the captured channel variable at each trace. Changing it in the
            // handler below redirects the stream to the newly selected channel.
            var channelStream = processedStream.Where(x => x.Channel == channel);
            // History length scales the sample count by the primary screen's aspect ratio. For
            // example, 512 samples on a 1920×1080 screen gives 512 × 1920 / 1080 ≈ 910 traces.
            var bufferSize = (int)(_rdSettings.ProjectSettings.Samples * SystemParameters.FullPrimaryScreenWidth / SystemParameters.FullPrimaryScreenHeight);

            return channelStream.Buffer(TimeSpan.FromMilliseconds(30))
                .WithLatestFrom(channelChangedStream, (x, y) => new { Traces = x, Channel = y.Channel })
                .Subscribe(batch =>
                {
                    // On a channel switch, the batch still holds traces of the old channel, so it
                    // is discarded. Stored history for the new channel is published instead,
                    // converted to Int32 samples.
                    if (batch.Channel != channel)
                    {
                        channel = batch.Channel;
                        var preview = traceFileWriter.GetHistoricalData(batch.Channel, -1, bufferSize);

                        foreach (var t in preview)
                        {
                            t.IntSamples = RdArrayConverter.GetInt32ArrayFromByteArray(t.Samples);
                            t.Samples = null;
                        }
                        
                        _eventAggregator.Publish(new ProfileDataMessage
                        {
                            Traces = preview
                        });
                    }
                    else
                    {
                        // Empty 30 ms batches are not published.
                        if (batch.Traces.Count > 0)
                        {
                            _eventAggregator.Publish(new ProfileDataMessage
                            {
                                Traces = batch.Traces
                            });
                        }
                    }
                }, ex =>
                {
                    _profileDataComplete = true;
                    _logger.Error("Profile Data Feed Error: " + ex?.ToString());
                }, () =>
                {
                    _profileDataComplete = true;
                    _logger.Info("Profile Data Feed Complete!");
                });
        }
    }
}
