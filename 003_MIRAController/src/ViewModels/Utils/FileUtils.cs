/*
 * Writes a string to a file as UTF-8, in async and blocking forms. Any existing file is replaced.
 * Errors are logged and reported as false instead of being thrown.
 */
using NLog;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MIRAController.ViewModels.Utils
{
    public static class FileUtils
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        public static async Task<bool> TryCreateOrOverwriteFileAsync(string filePath, string newData)
        {
            try
            {
                // FileMode.Create truncates an existing file or creates a new one. A missing
                // directory or denied access throws here and leads to false.
                using (var fileStream = File.Open(filePath, FileMode.Create))
                {
                    // Encoding.UTF8.GetBytes writes no byte-order mark. A null newData throws at
                    // this point, after the file has already been created or emptied.
                    byte[] bytes = Encoding.UTF8.GetBytes(newData);
                    await fileStream.WriteAsync(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unable to create or write to " + filePath);
            }
            return false;
        }

        public static bool TryCreateOrOverwriteFile(string filePath, string newData)
        {
            try
            {
                using (var fileStream = File.Open(filePath, FileMode.Create))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(newData);
                    fileStream.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unable to create or write to " + filePath);
            }
            return false;
        }
    }
}
