using System.IO;
using System.Linq;

namespace MIRAController.Converters.ProjectConverters
{
    /// <summary>
    /// Exports every channel of a swath as its own profile: each channel's RD7 file is copied with
    /// its RAD header, so no channels are merged.
    /// </summary>
    public class SingleProfilesConverter : MultiPlexedProjectConverter
    {
        protected override int ConvertRdFiles(string fromProjectPath, string toProjectPath, string projectName, int swathNumber, int samples)
        {
            string fileNameWithoutNumber = projectName + "_" + swathNumber.ToString().PadLeft(3, '0');
            var traces = 0;
            foreach (var file in Directory.EnumerateFiles(fromProjectPath, fileNameWithoutNumber + "_*.RD7").OrderBy(x => x))
            {
                File.Copy(file, Path.Combine(toProjectPath, Path.GetFileName(file)), true);
                var radFile = Path.ChangeExtension(file, ".RAD");
                if (File.Exists(radFile))
                {
                    File.Copy(radFile, Path.Combine(toProjectPath, Path.GetFileName(radFile)), true);
                }
                traces += (int)(new FileInfo(file).Length / (sizeof(uint) * samples));
            }

            return traces;
        }
    }
}
