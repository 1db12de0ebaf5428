/*
 * Extracts numbers and an extension from file names. Both number getters parse the three
 * characters right after the last underscore, so a path ending _007.rd7 yields 7. The extension
 * getter returns .rd3 for short samples and .rd7 for any other type.
 */
using System;

namespace GalsaTro.OBNEVAN.Files.Utils
{
    public static class FileNameHelper
    {
        public static uint GetProfileNumber(string filePath)
        {
            int profileSeparatorIndex = filePath.LastIndexOf("_", StringComparison.Ordinal);
            int profileStartIndex = profileSeparatorIndex + 1;
            // At least three digits must follow the underscore, or Substring or Parse throws.
            string profile = filePath.Substring(profileStartIndex, 3);
            return uint.Parse(profile);
        }

        public static uint GetSwathNumber(string filePath)
        {
            int swathSeparatorIndex = filePath.LastIndexOf("_", StringComparison.Ordinal);
            int swathStartIndex = swathSeparatorIndex + 1;
            string swath = filePath.Substring(swathStartIndex, 3);
            return uint.Parse(swath);
        }

        public static string GetRdExtension<T>()
        {
            //rd7 is more generic
            var rdExtension = ".rd7";
            if (typeof(T) == typeof(short))
            {
                rdExtension = ".rd3";
            }

            return rdExtension;
        }
    }
}
