using System;
using System.IO;
using System.Linq;
using GalsaTro.OBNEVAN.Files.Exceptions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace GalsaTro.OBNEVAN.Files.Settings
{
    /// <summary>
    /// Reads a YAML settings file (.yml swath settings, .rad channel header); keys that T does not
    /// have are ignored.
    /// </summary>
    public class SettingsAccessor<T> : ISettingsAccessor<T>
    {
        /// <summary>
        /// Reads the file. With nameIsFullPath the path is used exactly as given; otherwise, if no
        /// file has exactly that name, the file of that name in any letter case is taken (as on
        /// Windows, where "_001.rad" opens "_001.RAD"). The returned settings keep the name as
        /// given in FilePath.
        /// </summary>
        public T ReadFile(string name, bool nameIsFullPath)
        {
            string path = nameIsFullPath ? name : FindFile(name);
            if (!File.Exists(path)) throw new SettingsLoadException($"File do not exist: {name}.");

            T settings;
            try
            {
                using (var reader = new StreamReader(path))
                {
                    var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
                    settings = deserializer.Deserialize<T>(reader);
                }
            }
            catch (YamlException e)
            {
                throw new SettingsLoadException($"Cannot read {name}: {e.Message}");
            }

            if (settings is ISettingsFile settingsFile)
            {
                settingsFile.FilePath = name;
            }

            return settings;
        }

        private static string FindFile(string name)
        {
            if (File.Exists(name)) return name;

            string directory = Path.GetDirectoryName(Path.GetFullPath(name));
            if (!Directory.Exists(directory)) return name;

            string fileName = Path.GetFileName(name);
            return Directory.EnumerateFiles(directory)
                       .FirstOrDefault(x => string.Equals(Path.GetFileName(x), fileName, StringComparison.OrdinalIgnoreCase))
                   ?? name;
        }
    }
}
