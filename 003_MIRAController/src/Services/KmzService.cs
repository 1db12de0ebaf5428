/*
 * Reads a file's raw bytes, and lists the .kml or .kmz files anywhere under a project folder as
 * paths relative to that folder. Both listing methods share one recursive search that differs only
 * in the extension pattern.
 */
using NLog;
using System;
using System.IO;
using System.Linq;

namespace MIRAController.Services
{
    public class KmzService
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public KmzService()
        {
        }

        public byte[] GetFileContent(string path)
        {
            if (!File.Exists(path))
            {
                // A missing file gives an empty array instead of an exception, so callers can test
                // Length for zero.
                return new byte[0];
            }
            return File.ReadAllBytes(path);
        }

        public string[] GetKmlFilesForProject(string projectFolder)
        {
            return GetFilesForProject(projectFolder, "kml");
        }

        public string[] GetKmzFilesForProject(string projectFolder)
        {
            return GetFilesForProject(projectFolder, "kmz");
        }

        private string[] GetFilesForProject(string projectFolder, string fileType)
        {
            // Searches every subfolder, then removes "folder\" from each result; e.g. folder
            // C:\M\Site and file C:\M\Site\maps\a.kmz give maps\a.kmz.
            return Directory.GetFiles(projectFolder, "*." + fileType, SearchOption.AllDirectories).Select((str) => str.Replace(projectFolder + "\\", "")
            ).ToArray();
        }
    }
}
