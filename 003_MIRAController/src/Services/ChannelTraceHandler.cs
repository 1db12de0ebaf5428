/*
 * Stores and reads radar traces in one file per selected channel of a swath, through an array of
 * per-channel accessors indexed by channel number minus one. Open builds that array and has to run
 * before every other member. Write and the read methods lock the channel's accessor, so calls on
 * one channel are serialized while different channels stay independent. StopWriting brings every
 * channel to the same trace count and saves per-channel .RAD and per-swath .YML settings.
 * CloseFiles closes the accessors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.ViewModels;
using MIRAController.ViewModels.Utils;
using Newtonsoft.Json;
using NLog;

namespace MIRAController.Services
{
	public class ChannelTraceHandler : ITraceStorageHandler
	{
		private readonly int _bytesPerSample = 4;
		private readonly int _sampleBufferSize = 25;

		private readonly Trace[] _emptyTraces = new Trace[0];

		private NLog.Logger _logger;

		private LockableFileAccessor[] _fileAccessors;

		public void Open(Swath swath, bool fWrite)
		{
			var settings = ProjectSettings.LoadSettings(swath.ProjFile.FullName);
			var totalChannels = settings.SelectedChannels.Count;
			_fileAccessors = new LockableFileAccessor[settings.SelectedChannels.Count()];
			_logger = LogManager.GetCurrentClassLogger();
			// Channel numbers run from 1 to N and select files from rdFiles by that number, e.g.
			// three selected channels open rdFiles[1] to rdFiles[3] into slots 0 to 2.
			foreach (var channel in Enumerable.Range(1, totalChannels))
			{
				FileStream fileStream = null;
				// Writing opens or creates the file with exclusive access; reading needs an
				// existing file and lets other readers share it.
				if (fWrite)
				{
					fileStream = File.Open(swath.rdFiles[channel].Item2.FullName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				else
				{
					fileStream = File.Open(swath.rdFiles[channel].Item2.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
				}

				// The buffer holds 25 traces of 4-byte samples, e.g. 512 samples gives 51,200
				// bytes.
				var lockableFileChannelAccessor = new LockableFileAccessor(new BufferedStream(fileStream, settings.Samples * _bytesPerSample * _sampleBufferSize), settings.Samples, channel);
				_fileAccessors[channel - 1] = lockableFileChannelAccessor;
			}
		}

		public int StopWriting(IRdSettings rdSettings)
		{
			var filePath = Path.Combine(rdSettings.WorkingProjectDirectory, rdSettings.WorkingProjectName) + "_" +
				rdSettings
					.CurrentSwath.SwathId.ToString().PadLeft(3, '0');

			// count ends as the highest LastTrace and min as the lowest nonzero one, so channels
			// at zero are ignored for min; e.g. LastTrace 100, 98 and 0 gives min 98 and count
			// 100.
			var count = 0;
			var min = int.MaxValue;
			for (var c = 0; c < _fileAccessors.Length; ++c)
			{
				if (_fileAccessors[c].LastTrace < min && _fileAccessors[c].LastTrace != 0)
					min = _fileAccessors[c].LastTrace;
				if (_fileAccessors[c].LastTrace > count)
					count = _fileAccessors[c].LastTrace;
			}
			min = min == int.MaxValue ? 0 : min;
			if (min == 0 && count == 0)
                _logger.Info("Empty swath recorded  for " + filePath);
            if (min != count)
                _logger.Info($"LastTrace differs ({min}..{count}) in swath {filePath}. Pad profiles to {count}");
			// Every channel below count is passed to Trim(count), which the log reports as padding
			// with zero-valued traces, so in the example above the second and third channels both
			// reach 100.
			for (var c = 0; c < _fileAccessors.Length; ++c)
			{
				if (_fileAccessors[c].LastTrace < count)
				{
					var old = _fileAccessors[c].LastTrace;
					_fileAccessors[c].Trim(count);
                    _logger.Info($"Channel {c + 1} is padded with {count - old} zero valued traces.");
				}
			}

			for (var i = 0; i < _fileAccessors.Length; i++)
			{
				// First throws if no virtual channel has a DisplayId equal to the channel number,
				// so each file channel needs a matching entry.
				var virtualChannel = rdSettings.VirtualChannels.First(x => x.DisplayId == (i + 1));
				virtualChannel.ChannelSettings.LastTrace = count;
				virtualChannel.ChannelSettings.Channels = _fileAccessors.Length;
                // Names append the zero-padded swath id and display id, e.g. swath 7 and channel 2
                // give name_007_002.RAD in the working directory.
                virtualChannel.SaveConfiguration(filePath + "_" + virtualChannel.DisplayId.ToString().PadLeft(3, '0') + ".RAD");
                _logger.Info($"{_fileAccessors[i].LastTrace} traces written to file channel {i + 1}");
			}

			var ymlFilePath = rdSettings.WorkingProjectDirectory + "\\" + rdSettings.WorkingProjectName + "_" +
				rdSettings
					.CurrentSwath.SwathId.ToString().PadLeft(3, '0') + ".YML";
			rdSettings.SaveSettings(ymlFilePath);
			return count;
		}

		public void CloseFiles()
		{
			if (_fileAccessors == null)
				return;
			foreach (var accessor in _fileAccessors)
			{
				if (accessor != null)
				{
					accessor.Close();
				}
			}
		}

		/// <summary>
		/// Returns what the channel accessor hands back for this trace, or the shared empty array
		/// when that is null or an exception was logged; a Channel outside 1..N also lands in that
		/// catch.
		/// </summary>
		public Trace[] Write(Trace trace)
		{
			Trace[] res = null;
			try
			{
				lock (_fileAccessors[trace.Channel - 1])
				{
					res = _fileAccessors[trace.Channel- 1].ProcessTrace(trace);
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, $"Error while writing traces to file for channel {trace.Channel}: {e.Message}");
			}

			return res ?? _emptyTraces;
		}

		public IList<Trace> GetHistoricalData(int channel, int swath, int count)
		{
			Trace[] res = null;
			try
			{
				res = GetData(channel, swath, count);
			}
			catch (Exception e)
			{
				_logger.Error(e, "Error while retriving historical data: " + e.Message);
			}

			return res != null ? res.ToList() : new List<Trace>();
		}
		public async Task<Trace[]> GetHistoricalDataAsync(int channel, int swath, int count)
		{
			Trace[] res = null;
			try
			{
				// Runs GetData on the thread pool; res stays null only if the awaited work throws.
				res = await Task.Run(() => GetData(channel, swath, count));
			}
			catch (Exception e)
			{
				_logger.Error("Error while retriving historical data: " + e.Message);
			}

			return res;
		}

		public IObservable<Trace> StartReading(CancellationToken token, int channel, int swath, int count)
		{
			// The sequence is cold: each subscription reads the data again and pushes every trace
			// synchronously inside Subscribe.
			return Observable.Create<Trace>(observer =>
			{
				try
				{
					var traces = GetData(channel, swath, count);
					foreach (var trace in traces)
					{
						// Once cancellation is requested the remaining traces are skipped, yet the
						// sequence still ends with OnCompleted.
						if (!token.IsCancellationRequested)
						{
							observer.OnNext(trace);
						}
					}

					observer.OnCompleted();
				}
				catch (Exception exception)
				{
					observer.OnError(exception);
				}

				return Disposable.Empty;
			});
		}

		/// <summary>
		/// Returns the newest count traces, e.g. LastTrace 100 and count 30 reads 30 traces from
		/// index 70. When count is larger, it reads all lastTrace traces from index 0. A channel
		/// with no traces gives an empty array.
		/// </summary>
		public Trace[] GetData(int channel, int swath, int count)
		{
			Trace[] traces = null;
			try
			{
				lock (_fileAccessors[channel - 1])
				{
					var acc = _fileAccessors[channel - 1];
					var lastTrace = acc.LastTrace;
					if (lastTrace > 0)
					{
						if (count <= lastTrace)
						{
							traces = acc.GetTraces(lastTrace - count, count);
						}
						else
						{
							traces = acc.GetTraces(0, lastTrace);
						}
					}
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error while reading data from file: " + e.Message);
			}

			return traces ?? new Trace[0];
		}

		public Trace[] GetTraces(int channel, int startTrace, int traceCount)
		{
			Trace[] traces;
			// Unlike GetData, nothing is caught here, so a bad channel or a read error reaches the
			// caller.
			lock (_fileAccessors[channel - 1])
			{
				traces = _fileAccessors[channel - 1].GetTraces(startTrace, traceCount);
			}

			return traces ?? new Trace[0];
		}
	}
}
