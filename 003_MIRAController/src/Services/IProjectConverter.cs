/*
 * Converts a project between two paths, returning swath success and failure counts and info text
 * through ref parameters.
 */
namespace MIRAController.Services
{
    public interface IProjectConverter
    {
        void ConvertProject(string fromProjectPath, string toProjectPath, ref string strSwathConversionInfo,
            ref int swathsSuccess, ref int swathsFailed, ref string strSubParts, bool usePositioning = true);
        /// <summary>
        /// When a call passes a single trailing bool, C# picks the first overload, so that bool
        /// means usePositioning and not the filter flag.
        /// </summary>
        void ConvertProject(string fromProjectPath, string toProjectPath, ref string strSwathConversionInfo,
            ref int swathsSuccess, ref int swathsFailed, ref string strSubParts, bool useGainAndBackgroundFilter, bool usePositioning = true);
    }
}
