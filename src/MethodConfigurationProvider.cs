using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    using Utilities = Helpers.Utilities;

    /// <summary>
    /// Manages the persistence of template method metadata for the load gesture configuration option
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IMethodConfigurationProvider))]
    public sealed class MethodConfigurationProvider : IMethodConfigurationProvider
    {
        private readonly ILogger _logger;
        private MethodConfigOpts _methodConfigOpts;

        /// <summary>
        /// Constructor of the MethodConfigurationProvider service activates with Export attribute at system start-up
        /// so that methods are discovered automatically and not dependent on any Xcalibur UI
        /// </summary>
        [ImportingConstructor]
        public MethodConfigurationProvider(ILoggerFactory loggerFactory)
        {
            LastErrorMessage = string.Empty;
            // The logger may be null when no factory is supplied, hence the null-conditional
            // logging throughout.
            _logger = loggerFactory?.CreateLogger(GetType().Namespace);
            // Runs after the logger is set so that option loading can log through it.
            _methodConfigOpts = GetMethodConfigOpts();
        }

        /// <summary>
        /// Returns the last error message
        /// </summary>
        public string LastErrorMessage { get; private set; }

        /// <summary>
        /// Saves the template method metadata to the method configuration file
        /// </summary>
        public bool Save(TemplateMethodMetadata metadata, string methodConfigFullName, bool copyTemplateMethodToMethodConfigFolder = true, bool overwrite = false)
        {
            var result = false;
            try
            {
                if (metadata == null)
                {
                    return false;
                }

                // The CRC is computed from the template file named in the metadata, and overwrites
                // any CRC the caller set.
                metadata.CRC = Crc32.CalculateCrc32(metadata.TemplateMethodFullName).ToString();

                result = SaveTemplateMethodMetadata(methodConfigFullName, metadata, copyTemplateMethodToMethodConfigFolder, overwrite);
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message;
                _logger?.LogError(e, nameof(MethodConfigurationProvider));
            }

            return result;
        }

        /// <summary>
        /// Deletes the template metadata that represents the specified methodNameNoExt from the method configuration file
        /// </summary>
        public bool Delete(string methodNameNoExt, string methodConfigFullName)
        {
            try
            {
                if (Utilities.TryValidFileExists(methodConfigFullName))
                {
                    var serializedOutput = File.ReadAllText(methodConfigFullName);
                    var methodMetadataList = Utilities.Deserialize<List<TemplateMethodMetadata>>(serializedOutput);
                    bool found = false;
                    int i = 0;
                    foreach (TemplateMethodMetadata templateMethodMetadata in methodMetadataList)
                    {
                        // Matched by file name without extension and case-insensitively, so the
                        // same rule as Save decides which entry is removed; only the first match
                        // goes.
                        if (string.Compare(Path.GetFileNameWithoutExtension(templateMethodMetadata.TemplateMethodFullName),
                                methodNameNoExt, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            found = true;
                            break;
                        }

                        i += 1;
                    }

                    if (found)
                    {
                        methodMetadataList.RemoveAt(i);
                        WriteToFile(methodConfigFullName, methodMetadataList);
                    }
                    // Returns true even when no entry matched, so true means the file was valid,
                    // not that something was deleted.
                    return true;
                }

                // Thrown only to reach the catch below, which records the message and returns
                // false.
                throw new ArgumentException("MethodConfigurationProvider.Delete - Invalid method configuration file name " +
                                            methodConfigFullName);
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message;
                _logger?.LogError(e, nameof(MethodConfigurationProvider));
            }

            return false;
        }

        /// <summary>
        /// Calculate the CRC-32 hash of the strong named file
        /// </summary>
        /// <returns>Hash value of the strong named file</returns>
        public uint CalculateCrc32(string fullFileName)
        {
            return Crc32.CalculateCrc32(fullFileName);
        }

        /// <summary>
        /// Gets the method config opts.
        /// Parse the appsettings.json file and gets the service configuration options
        /// </summary>
        public MethodConfigOpts GetMethodConfigOpts()
        {
            // Cached after the first call; later changes to the settings are not picked up while
            // this shared instance lives.
            return _methodConfigOpts ?? (_methodConfigOpts = MethodConfigOpts.Create(_logger));
        }

        /// <summary>
        /// Loads the template method metadata stored in the specified method configuration file
        /// </summary>
        /// <param name="methodConfigFullName">The full file name of the method configuration file</param>
        /// <returns>The template method metadata</returns>
        public TemplateMethodMetadata[] LoadTemplateMethodMetadata(string methodConfigFullName)
        {
            // Read file contents and the deserialize into a collection of template methods
            try
            {
                if (Utilities.TryValidFileExists(methodConfigFullName))
                {
                    var serializedOutput = File.ReadAllText(methodConfigFullName);
                    // Returns whatever Deserialize yields, which callers should not assume is
                    // non-null.
                    return Utilities.Deserialize<TemplateMethodMetadata[]>(serializedOutput);
                }

                _logger?.LogInformation(
                    "MethodConfigurationProvider: " + methodConfigFullName + " does not exist");
            }
            catch (Exception e)
            {
               _logger?.LogError(e, nameof(MethodConfigurationProvider));
            }

            // Missing files and read or parse errors both give an empty array, so callers cannot
            // tell them apart; LastErrorMessage is not set on this path.
            return new TemplateMethodMetadata[] {};
        }

        /// <summary>
        /// Save the combined metadata of the MS and LC template methods to the method configuration file
        /// </summary>
        public bool SaveCombinedMetadata(TemplateMethodMetadata msMetadata, TemplateMethodMetadata lcMetadata, string templateMethodFullName, string methodConfigFullName, bool copyTemplateMethodToMethodConfigFolder, bool overwrite)
        {
            var result = false;
            try
            {
                // templateMethodFullName is not checked here; CombineMethodMetadata uses it for
                // the CRC and the saved name.
                if (msMetadata == null || lcMetadata == null || string.IsNullOrWhiteSpace(methodConfigFullName))
                {
                    return false;
                }

                // Combine the MS and LC method metadata
                var combinedMetadata = CombineMethodMetadata(msMetadata, lcMetadata, templateMethodFullName);
                
                result = SaveTemplateMethodMetadata(methodConfigFullName, combinedMetadata, copyTemplateMethodToMethodConfigFolder, overwrite);
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message;
                _logger?.LogError(e, nameof(MethodConfigurationProvider));
            }

            return result;
        }

        /// <summary>
        /// Matches LC member method names with MS member method names using the member method duration times.
        /// </summary>
        public IEnumerable<MatchedLcMsMethodMetadata> FindDurationMatch(IEnumerable<TemplateMethodMetadata> msSource, IEnumerable<TemplateMethodMetadata> lcSource, string methodRun)
        {
            // The MS/GC run is only allowed to have one member method per duration time.
            // Therefore, only return the member methods with the largest version among methods that have the same duration time
            var msDict = FindDistinctTemplateMethod(msSource, TemplateMethodType.Ms, methodRun);
            var lcDict = FindDistinctTemplateMethod(lcSource, TemplateMethodType.Lc, methodRun);
            // Durations are double keys compared exactly, so 10.0 and 10.000001 never match; only
            // durations present on both sides yield a pair.
            var commonDurations = msDict.Keys.Where(duration => lcDict.ContainsKey(duration));
            foreach (var duration in commonDurations)
            {
                // Lazily yielded, so the sources are read and versions parsed only when the caller
                // enumerates the result.
                yield return new MatchedLcMsMethodMetadata()
                {
                    Duration = duration,
                    LcMethodMetadata = new MethodMetadataInfo() { Version = lcDict[duration].Version, MethodMetadata = lcDict[duration].Metadata },
                    MsMethodMetadata = new MethodMetadataInfo() { Version = msDict[duration].Version, MethodMetadata = msDict[duration].Metadata }
                };
            }
        }
        
        /// <summary>
        /// Matches LC member method names with MS member method names using the application mode, application type,
        /// method type and duration time of the member methods within the method run.
        /// </summary>
        public IEnumerable<MatchedLcMsMethodMetadata> FindTreeMatch(IEnumerable<TemplateMethodMetadata> msSource, IEnumerable<TemplateMethodMetadata> lcSource, string methodRun)
        {
            var msDict = FindDistinctTemplateMethodForMethodTree(msSource, TemplateMethodType.Ms, methodRun);
            var lcDict = FindDistinctTemplateMethodForMethodTree(lcSource, TemplateMethodType.Lc, methodRun);
            // A pair is produced only when both sides share mode, type, method kind and duration.
            var commonKeys = msDict.Keys.Where(msDictKey => lcDict.ContainsKey(msDictKey));
            foreach (var msDictKey in commonKeys)
            {
                yield return new MatchedLcMsMethodMetadata()
                {
                    Duration = lcDict[msDictKey].Metadata.MethodDurationTime,
                    LcMethodMetadata = new MethodMetadataInfo() { Version = lcDict[msDictKey].Version, MethodMetadata = lcDict[msDictKey].Metadata },
                    MsMethodMetadata = new MethodMetadataInfo() { Version = msDict[msDictKey].Version, MethodMetadata = msDict[msDictKey].Metadata }
                };
            }
        }
        
        /// <summary>
        /// Writes the items to the passed in method configuration full file name
        /// </summary>
        /// <param name="methodConfigFullName">The full file name of the method configuration file</param>
        /// <param name="items">The collection of items to output</param>
        /// <exception cref="ArgumentNullException">Thrown when the items input parameter is null</exception>
        public static void WriteToFile(string methodConfigFullName, List<TemplateMethodMetadata> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("Input parameter items cannot be NULL or Empty");
            }

            // File.CreateText truncates an existing file, so a failure during serialisation can
            // leave it empty.
            using (StreamWriter sw = File.CreateText(methodConfigFullName))
            {
                sw.Write(JsonConvert.SerializeObject(items));
            }
         }

        /// <summary>
        /// Save the method content of the specified template method
        /// </summary>
        private static bool SaveTemplateMethodMetadata(string methodConfigFullName, TemplateMethodMetadata methodMetadata, bool copyTemplateMethodToMethodConfigFolder, bool overwrite)
        {
            var methodMetadataList = new List<TemplateMethodMetadata>();
            bool methodConfigExists = Utilities.TryValidFileExists(methodConfigFullName);

            // Get the template method full name from the metadata
            var templateMethodFullName = methodMetadata.TemplateMethodFullName;

            // If copyTemplateMethodToMethodConfigFolder is set to true then copy the template method to the method configuration folder
            var methodConfigFolder = Path.GetDirectoryName(methodConfigFullName);
            // The copy is skipped silently when the template file is missing, yet the metadata is
            // still saved.
            if (copyTemplateMethodToMethodConfigFolder && methodConfigFolder != null && !string.IsNullOrWhiteSpace(templateMethodFullName) && File.Exists(templateMethodFullName))
            {
                var fileName = Path.GetFileName(methodMetadata.TemplateMethodFullName) ?? string.Empty;
                var newMethodFullFileName = Path.Combine(methodConfigFolder, fileName);
                // Copying happens before the list is written, so if the copy throws because the
                // target exists and overwrite is false, the configuration file is left unchanged.
                File.Copy(templateMethodFullName, newMethodFullFileName, overwrite);
            }
            
            if (!methodConfigExists)
            {
                // Create new list of metadata
                methodMetadataList = new List<TemplateMethodMetadata> { methodMetadata };
            }
            else
            {
                // Read file contents and the deserialize into a collection of metadata
                var serializedOutput = File.ReadAllText(methodConfigFullName);
                // The whole file is read and rewritten on each save; nothing guards concurrent
                // writers, so two saves at once can lose one entry.
                methodMetadataList = Utilities.Deserialize<List<TemplateMethodMetadata>>(serializedOutput);

                // Find matching method name, however exclude the extension so that replay method files which have the same file name do not
                // get overwritten
                bool methodExists = false;
                foreach (TemplateMethodMetadata templateMethodMetadata in methodMetadataList)
                {
                    // Comparing names without extension, case-insensitively, means "A.meth" and
                    // "a.other" count as the same entry, so a save updates it in place instead of
                    // adding a second.
                    if (string.Compare(Path.GetFileNameWithoutExtension(templateMethodMetadata.TemplateMethodFullName),
                            Path.GetFileNameWithoutExtension(methodMetadata.TemplateMethodFullName),
                            StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Update existing representation of the method metadata
                        methodExists = true;
                        // Copies the new values into the existing list element, keeping its
                        // position in the file; only the first match is updated.
                        templateMethodMetadata.Copy(methodMetadata);
                        break;
                    }
                }

                // Add new method metadata
                if (!methodExists)
                {
                    methodMetadataList.Add(methodMetadata);
                }
            }

            // Always writes the full list back, replacing the file contents.
            WriteToFile(methodConfigFullName, methodMetadataList);
            return true;
        }
        
        /// <summary>
        /// Finds the template method type metadata distinct collections where the method run matches and the template
        /// version is the highest
        /// </summary>
        private Dictionary<double, (Version Version, TemplateMethodMetadata Metadata)> FindDistinctTemplateMethod(IEnumerable<TemplateMethodMetadata> source, TemplateMethodType methodType, string methodRun)
        {
            // The MS/GC run is only allowed to have one member method per duration time.
            // Therefore, only return the member methods with the largest version among methods that have the same duration time
            var metadataDict = new Dictionary<double, (Version Version, TemplateMethodMetadata Metadata)>();
            foreach (var item in source)
            {
                // Only match when the method runs are identical e.g. methodRun = C18_100MMTruncated
                if (string.Compare(item.MethodRun, methodRun, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                // Extract the relevant properties
                var duration = item.MethodDurationTime;
                // Stays 0.0 only for method kinds other than Ms and Lc, so such entries all tie
                // and the first one seen for a key is kept.
                var version = new Version("0.0");
                switch (methodType)
                {
                    case TemplateMethodType.Ms:
                        // new Version throws on a null or malformed version string, so one bad
                        // entry aborts the whole match; the exception is not caught here.
                        version = new Version(item.MsTemplateMethodFileVersion);
                        break;
                    
                    case TemplateMethodType.Lc:
                        version = new Version(item.LcTemplateMethodFileVersion);
                        break;
                }

                // Add to the dictionary when not found 
                if (!metadataDict.ContainsKey(duration))
                {
                    metadataDict[duration] = (Version: version, Metadata: item);
                    continue;
                }

                // Only replace the existing member method metadata with this one when its version is greater than the existing one
                if (version.CompareTo(metadataDict[duration].Version) > 0)
                {
                    metadataDict[duration] = (Version: version, Metadata: item);
                }
            }

            return metadataDict;
        }
        
        /// <summary>
        /// Finds the template method type metadata distinct collections where the method run matches and the template
        /// version is the highest
        /// </summary>
        private Dictionary<string, (Version Version, TemplateMethodMetadata Metadata)> FindDistinctTemplateMethodForMethodTree(IEnumerable<TemplateMethodMetadata> source, TemplateMethodType methodType, string methodRun)
        {
            // Only return the member methods with the largest version among methods that have the same
            // application mode, application type, method type and duration time
            var metadataDict = new Dictionary<string, (Version Version, TemplateMethodMetadata Metadata)>();
            foreach (var item in source)
            {
                // Only match when the method runs are identical e.g. methodRun = C18_100MMTruncated
                if (string.Compare(item.MethodRun, methodRun, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                // Extract the relevant properties
                var treeKey = (item.ApplicationMode + item.ApplicationType + item.MethodType + item.MethodDurationTime.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToLowerInvariant();
                var version = new Version("0.0");
                switch (methodType)
                {
                    case TemplateMethodType.Ms:
                        version = new Version(item.MsTemplateMethodFileVersion);
                        break;

                    case TemplateMethodType.Lc:
                        version = new Version(item.LcTemplateMethodFileVersion);
                        break;
                }

                // Add to the dictionary when not found 
                if (!metadataDict.ContainsKey(treeKey))
                {
                    metadataDict[treeKey] = (Version: version, Metadata: item);
                    continue;
                }

                // Only replace the existing member method metadata with this one when its version is greater than the existing one
                if (version.CompareTo(metadataDict[treeKey].Version) > 0)
                {
                    metadataDict[treeKey] = (Version: version, Metadata: item);
                }
            }

            return metadataDict;
        }

        /// <summary>
        /// Returns the combined metadata from the LC and MS methods
        /// </summary>
        private TemplateMethodMetadata CombineMethodMetadata(TemplateMethodMetadata msMetadata, TemplateMethodMetadata lcMetadata, string templateMethodFullName)
        {
            try
            {
                // Create an empty method metadata object which will used to combine, copy and update from the matched LC and MS 
                // Method metadata e.g. LCMS
                var combinedMetadata = new TemplateMethodMetadata();
                // Starts from the MS entry and then overrides the LC-side fields, so any field not
                // listed here keeps its MS value.
                combinedMetadata.Copy(msMetadata);
                combinedMetadata.InstMethodType = TemplateMethodType.LcMs.ToString();
                combinedMetadata.MethodRun = lcMetadata.MethodRun;
                combinedMetadata.LcTemplateMethodFileVersion = lcMetadata.LcTemplateMethodFileVersion;
                combinedMetadata.LcDriverId = lcMetadata.LcDriverId;
                combinedMetadata.LcType = lcMetadata.LcType;
                combinedMetadata.LcInjectionWorkflow = lcMetadata.LcInjectionWorkflow;
                combinedMetadata.LcFlowRegime = lcMetadata.LcFlowRegime;
                // The CRC is taken from the combined template file, not from either source method.
                combinedMetadata.CRC = Crc32.CalculateCrc32(templateMethodFullName).ToString();
                combinedMetadata.TemplateMethodFullName = templateMethodFullName;
                combinedMetadata.ApplicationType = lcMetadata.ApplicationType ?? string.Empty;
                combinedMetadata.ApplicationMode = lcMetadata.ApplicationMode ?? string.Empty;
                combinedMetadata.MethodType = lcMetadata.MethodType ?? string.Empty;
                // LC description comes first; with both empty the result is a single space.
                combinedMetadata.Description = (lcMetadata.Description ?? string.Empty) + " " + (msMetadata.Description ?? string.Empty);

                // Return the combined metadata
                return combinedMetadata;
            }
            catch (Exception e)
            {
                // Rethrown so that SaveCombinedMetadata records the error, saves nothing and
                // reports failure.
                _logger?.LogError(e, nameof(MethodConfigurationProvider));
                throw;
            }
        }
    }
}
