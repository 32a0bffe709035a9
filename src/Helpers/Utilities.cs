/*
 * Static helpers for the GH method code: base-folder selection that switches to the current
 * directory under unit tests, guarded JSON deserialization, and file-name checks that either throw
 * or return a bool.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers
{
    public class Utilities
    {
        /// <summary>
        /// When true, every path built through GetBaseFolder points at the current directory; it is
        /// process-wide static state.
        /// </summary>
        internal static bool IsRunningUnitTest { get; set; }

        public static string GetBaseFolder(string defaultBaseFolder)
        {
            return IsRunningUnitTest ? Environment.CurrentDirectory : defaultBaseFolder;
        }
        

        public static T Deserialize<T>(string data)
        {
            // Null, empty or whitespace-only input throws ArgumentNullException before Json.NET is
            // reached.
            if (string.IsNullOrWhiteSpace(data))
            {
                throw new ArgumentNullException($"Not able to deserialize the input data, it cannot be NULL or Empty");
            }

            return JsonConvert.DeserializeObject<T>(data);
        }

        public static void ValidFileExists(string fullFileName)
        {
            if (string.IsNullOrWhiteSpace(fullFileName))
            {
                throw new ArgumentException($"ValidFileExists - The file name cannot be NULL or Empty");
            }

            // Blank names and missing files both throw ArgumentException; TryValidFileExists
            // applies the same two tests without throwing.
            if (!File.Exists(fullFileName))
            {
                throw new ArgumentException($"ValidFileExists - The file name doesn't exist - {fullFileName}");
            }
        }

        public static bool TryValidFileExists(string fullFileName)
        {
            return !string.IsNullOrWhiteSpace(fullFileName) && File.Exists(fullFileName);
        }

        public static void CheckIsAllowedOverwriteIfFileExists(string fullFileName, bool overwrite)
        {
            if (string.IsNullOrWhiteSpace(fullFileName))
            {
                throw new ArgumentException($"ValidOverwriteIfFileExists - Instrument method file name cannot be NULL or Empty");
            }

            // With overwrite true an existing file passes; with false it throws
            // InvalidDataException, and a blank name throws ArgumentException either way.
            if (!overwrite && File.Exists(fullFileName))
            {
                throw new InvalidDataException($"ValidOverwriteIfFileExists - Instrument method file name exists [{fullFileName}]");
            }
        }
    }
}
