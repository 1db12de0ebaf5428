/*
 * Merges the per-channel RD7 files of one swath into one RD3 file, interleaving the channels row
 * by row in file-name order. It first checks that every channel file has the same non-zero length,
 * then reduces each 32-bit sample to a 16-bit value as it writes. The return value is the number
 * of channel rows written, or 0 when no file matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIRAController.Utils;

namespace MIRAController.Converters.ProjectConverters
{
    public class RSlicerConverter : MultiPlexedProjectConverter
    {
        protected override int ConvertRdFiles(string fromProjectPath, string toProjectPath, string projectName, int swathNumber, int samples)
        {
            string newFileNameWithoutNumber = Path.Combine(projectName + "_" + swathNumber.ToString().PadLeft(3, '0')); // 012_012_
            List<BinaryReader> br = new List<BinaryReader>();
            var files = Directory.EnumerateFiles(fromProjectPath,
                                                   newFileNameWithoutNumber + "_*.RD7").OrderBy(x => x);

            long channelFileLength = 0;
            long rows;

            try
            {
                foreach (var file in files)
                {
                    FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                    BinaryReader bin = new BinaryReader(fs);
                    // The reader is added before the checks so that a failing file is closed as
                    // well.
                    br.Add(bin);

                    if (fs.Length > 0)
                    {
                        if (channelFileLength == 0)
                        {
                            channelFileLength = fs.Length;
                        }
                        else if ((fs.Length != channelFileLength))
                        {
                            throw new Exception("Length mismatch for the RD7 files. All channels in one swat must have the same length");
                        }
                    }
                    else
                    {
                        throw new Exception("Zero length in at least one of the RD7 files.");
                    }
                }


                // Rows are sized by the 4-byte input samples, not the 2-byte output ones, so each
                // output row is half as long as an input row.
                rows = (channelFileLength / (sizeof(uint) * samples));  // Utilizes the BitConverter and the Stream so minimize memory use

                using (BinaryWriter wri = new BinaryWriter(File.Open(Path.Combine(toProjectPath, projectName + "_" + swathNumber.ToString().PadLeft(3, '0') + ".RD3"), FileMode.Create)))
                {
                    for (int j = 0; j < rows; j++)
                    {
                        foreach (var bi in br)
                        {
                            var byteArray = bi.ReadBytes((sizeof(uint) * samples)); // The number of samples
                            // Integer division truncates toward zero and always lands inside the
                            // short range: int.MaxValue / 65536 = 32767, int.MinValue / 65536 =
                            // -32768, and -100000 gives -1 rather than -2.
                            var values = RdArrayConverter.GetInt32ArrayFromByteArray(byteArray).Select(x => (short)(x / 65536)).ToArray(); // Scale down the signal in order to keep it in dynamic range.
                            foreach (var val in values)
                            {
                                // BinaryWriter writes each short as 2 little-endian bytes.
                                wri.Write(val);
                            }
                        }
                    }

                }
            }
            finally
            {
                br.ForEach(x => x.Close());
            }

            return (int)rows * br.Count;
        }
    }
}
