namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// The outcome of one trace-alignment pass of the signal calibration. ClipError counts the Rx
    /// units placed on a shared delay step by clipping (listed in BestOption) and DelayError those
    /// whose channels lie too far apart to align (listed in OutOfRange); lists are comma-separated
    /// "TX1:RXUnit3" entries. Result is false when the pass itself failed.
    /// </summary>
    public class SignalPositionResult
    {
        public bool Result { get; set; }
        public int ClipError { get; set; }
        public int DelayError { get; set; }
        public string OutOfRange { get; set; }
        public string BestOption { get; set; }
    }
}
