/*
 * Merges the per-channel RD7 files of one swath into a single RD7 file in which the channels are
 * interleaved row by row. It opens every matching channel file first and checks that all of them
 * have the same non-zero length. The row count comes from that length, and each row of every
 * channel is then copied as 32-bit integers in file-name order. The return value is the number of
 * channel rows written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MIRAController.Utils;

namespace MIRAController.Converters.ProjectConverters
{
    public class GPRSliceConverter : MultiPlexedProjectConverter
    {
       protected override int ConvertRdFiles(string fromProjectPath, string toProjectPath, string projectName, int swathNumber, int samples)
       {
            string newFileNameWithoutNumber = Path.Combine(projectName + "_" + swathNumber.ToString().PadLeft(3, '0')); // 012_012_
            List<BinaryReader> br = new List<BinaryReader>();
            // Channels appear in the output in the sorted order of these names. If nothing
            // matches, rows becomes 0, an empty output file is still created and 0 is returned.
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
                    // The reader is added before the length checks so that the finally block also
                    // closes a file that fails them.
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


                // With 512 samples a row is 2048 bytes, so a 2,048,100-byte channel gives 1000
                // rows and the last 100 bytes are never read. With 4 channels this returns 4000. A
                // samples value of 0 throws DivideByZeroException.
                rows = (channelFileLength / (sizeof(uint) * samples));  // Utilizes the BitConverter and the Stream so minimize memory use

                using (BinaryWriter wri = new BinaryWriter(File.Open(Path.Combine(toProjectPath, projectName + "_" + swathNumber.ToString().PadLeft(3, '0') + ".RD7"), FileMode.Create)))
                {
                    for (int j = 0; j < rows; j++)
                    {
                        foreach (var bi in br)
                        {
                            var byteArray = bi.ReadBytes((sizeof(uint) * samples)); // The number of samples
                            var values = RdArrayConverter.GetInt32ArrayFromByteArray(byteArray);
                            foreach (var val in values)
                            {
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
