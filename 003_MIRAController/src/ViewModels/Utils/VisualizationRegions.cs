namespace MIRAController.ViewModels.Utils
{
    /// <summary>
    /// The part of a profile that is drawn (traces FirstTrace to LastTrace, samples UpperSample to
    /// LowerSample) and the part that feeds the top view. Samples count downwards, so UpperSample
    /// is the smaller number.
    /// </summary>
    public class VisualizationRegions
    {
        public int FirstTrace { get; set; }
        public int LastTrace { get; set; }
        public int FirstTopViewTrace { get; set; }
        public int LastTopViewTrace { get; set; }
        public int UpperSample { get; set; }
        public int LowerSample { get; set; }
        public int UpperTopViewSample { get; set; }
        public int LowerTopViewSample { get; set; }

        /// <summary>
        /// The number of traces the top view covers: traces 100 to 180 give 80.
        /// </summary>
        public int GetTraceRegion()
        {
            return LastTopViewTrace - FirstTopViewTrace;
        }
    }
}
