/*
 * Reads instrument method files through a reader factory, writes chosen device methods from them
 * into separate single-device files, and merges single-device files into one multi-device file
 * that is marked read-only once saved. It also pairs downloaded LC and MS template metadata by
 * cart type, builds a method tree from the LC and MS config files, and produces default methods by
 * combining matched template files, copying the result into the default methods folder and writing
 * an audit entry. GetMethodTree stores its matched configs and a cache of combined file paths in
 * the shared _methodTreeResults, and GetDefaultMethodForMethodTreeResponse reads them back. Most
 * public methods catch exceptions, put the message into LastErrorMessage, log it and return false
 * or an empty response object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models.Experiment.Capabilities;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.Interfaces;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    using Utilities = Helpers.Utilities;

    /// <summary>
    /// Reads, splits and combines instrument method files and prepares the default method tree
    /// </summary>
    /// <remarks>
    /// The intrument method contains a text based top level MethodFile and multiple instrument device
    /// methods stored as IDeviceMethods.  Each intrument device method contains a device method text
    /// header that is associated with each device method as well as multiple named binary streams.
    /// </remarks>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IInstrumentMethodProvider))]
    public sealed class InstrumentMethodProvider : IInstrumentMethodProvider
    {
        /// <summary>
        /// Null when the constructor receives no logger factory, which is why every log call goes
        /// through the null-conditional operator.
        /// </summary>
        private readonly ILogger _logger;
        private readonly GatesheadFolders _gatesheadFolders;
        /// <summary>
        /// Fetched once in the constructor and reused by the MS and LC metadata matching in both
        /// PairingTemplateMethodMetadata and GetMethodTree for the lifetime of this instance.
        /// </summary>
        private readonly MethodConfigOpts _methodConfigOpts;
        private readonly MethodConfigurationProvider _methodConfigurationProvider;
        private readonly MethodSearchResults _methodSearchResults;
        /// <summary>
        /// Shared state between the tree and default-method steps: PrepareMethodTreeResponse
        /// replaces its content, and GetDefaultMethodForMethodTreeResponse reads it and adds cache
        /// entries. Because the export uses CreationPolicy.NonShared, each importer gets its own
        /// instance and so its own stored tree results.
        /// </summary>
        private readonly MethodTreeResults _methodTreeResults;
        private readonly IAuditTrailManager _auditTrailManager;

        /// <summary>
        /// A null loggerFactory gives a null _logger and is also passed on to
        /// MethodConfigurationProvider. The config options are requested last because they come
        /// from the provider created on the line before.
        /// </summary>
        [ImportingConstructor]
        public InstrumentMethodProvider(ILoggerFactory loggerFactory, IAuditTrailManager auditTrailManager)
        {
            LastErrorMessage = string.Empty;
            _logger = loggerFactory?.CreateLogger(typeof(InstrumentMethodProvider).Namespace);
            _auditTrailManager = auditTrailManager;
            _gatesheadFolders = new GatesheadFolders(_logger);
            _methodConfigurationProvider = new MethodConfigurationProvider(loggerFactory);
            _methodSearchResults = new MethodSearchResults();
            _methodTreeResults = new MethodTreeResults();
            _methodConfigOpts = _methodConfigurationProvider.GetMethodConfigOpts();
        }

        internal GatesheadFolders GhFolders => _gatesheadFolders;

        internal MethodConfigurationProvider MethodConfigProvider => _methodConfigurationProvider;

        /// <summary>
        /// Last error message
        /// </summary>
        public string LastErrorMessage { get; private set; }

        /// <summary>
        /// Get instrument method file specific infomration
        /// </summary>
        /// <param name="fullFileName">The instrument method full file name</param>
        /// <param name="includeMethodTextData">The method text data flag</param>
        /// <returns>
        /// <br>On success, returns an object containing method related information</br>
        /// <br>On failure, returns an object containing error information</br>
        /// </returns>
        public MethodFileInfo GetMethodFileInfo(string fullFileName, bool includeMethodTextData = false)
        {
            try
            {
                var methodReader = OpenMethodFile(fullFileName);
                // OpenMethodFile returns null when opening throws, and a returned reader can still
                // report not open or an error, so all three conditions gate the success path.
                if (methodReader != null && methodReader.IsOpen && !methodReader.IsError)
                {
                    var methodFileInfo = new MethodFileInfo
                        {FullMethodFileName = fullFileName, IsOpen = methodReader.IsOpen, IsError = methodReader.IsError, ErrorMessage = methodReader.FileError.ErrorMessage};

                    var deviceMethods = GetAllDevices(methodReader);
                    foreach (var deviceMethod in deviceMethods)
                    {
                        methodFileInfo.Devices.Add(new DeviceItemBase
                        {
                            DeviceName = deviceMethod.Key,
                            DeviceMethodTextData = includeMethodTextData ? deviceMethod.Value.MethodText ?? string.Empty : string.Empty
                        });
                    }

                    return methodFileInfo;
                }

                // LogError sets LastErrorMessage to this text, so the error object returned below
                // carries it; the reader's own error message is preferred when one exists.
                LogError(_logger, "InstrumentMethodProvider.GetMethodFileInfo " + (methodReader?.FileError?.ErrorMessage ?? "Failed to get an instrument method file information"));
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            // Reached on both the reader-failure path and after an exception, with
            // LastErrorMessage holding whichever message was recorded last.
            return new MethodFileInfo {FullMethodFileName = fullFileName, IsError = true, ErrorMessage = LastErrorMessage};
        }


        /// <summary>
        /// Writes each requested device method of one input file into its own output file. Requests
        /// are handled in list order and the method stops at the first failed save, so output files
        /// written before that point stay on disk. A missing request, file name or device name
        /// raises an exception that is caught and turned into false with LastErrorMessage set.
        /// </summary>
        public bool SplitMethod(SplitMethodRequest splitRequest, bool overwrite = false)
        {
            try
            {
                Utilities.ValidFileExists(splitRequest.InputMethodFullFileName);

                var splittingMethods = splitRequest.SplitMethods;
                // An empty request list counts as an error, not as a successful split that does
                // nothing.
                if (splittingMethods == null || splittingMethods.Count == 0)
                {
                    throw new ArgumentException("Missing specified device method information");
                }

                var methodReader = OpenMethodFile(splitRequest.InputMethodFullFileName);
                if (methodReader == null || !methodReader.IsOpen || methodReader.IsError)
                {
                    LogError(_logger, "InstrumentMethodProvider.SplitMethod - " + (methodReader?.FileError?.ErrorMessage ?? "Failed to open an instrument method file"));
                    return false;
                }

                var inputDeviceMethods = methodReader.Devices;

                foreach (var splittingMethod in splittingMethods)
                {
                    if (string.IsNullOrWhiteSpace(splittingMethod.SplitMethodFullFileName))
                    {
                        throw new ArgumentException("Missing the output split method file name");
                    }

                    if (string.IsNullOrWhiteSpace(splittingMethod.DeviceName))
                    {
                        throw new ArgumentException("Missing device name");
                    }


                    var foundOne = false;
                    IInstrumentMethodDataAccess deviceMethod = null;

                    // Device names are matched case-insensitively with invariant culture, so a
                    // request for "ms" finds a device keyed "MS"; the first match wins.
                    foreach (var inputDeviceMethod in inputDeviceMethods)
                    {
                        if (string.Compare(splittingMethod.DeviceName, inputDeviceMethod.Key, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            foundOne = true;
                            deviceMethod = inputDeviceMethod.Value;
                            break;
                        }
                    }

                    if (!foundOne)
                    {
                        throw new ArgumentException("The specified device name [" + splittingMethod.DeviceName + "] doesn't exist");
                    }

                    // The single-device Save overload wraps the device in a one-entry dictionary
                    // and returns false with LastErrorMessage set on failure.
                    if (!Save(splittingMethod.SplitMethodFullFileName, deviceMethod, splittingMethod.DeviceName, overwrite))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return false;
        }

        /// <summary>
        /// Merges two or more single-device method files into one output file holding all their
        /// devices. Example: inputs A (device "LC") and B (device "MS") give a dictionary of two
        /// entries that is saved to OutputMethodFullFileName, overwriting only when overwrite is
        /// true.
        /// </summary>
        public bool CombineMethods(CombineMethodsRequest combineRequest, bool overwrite = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(combineRequest.OutputMethodFullFileName))
                {
                    throw new ArgumentException("The output method file name cannot be NULL or Empty");
                }

                var combineMethodFullFileNames = combineRequest.CombineMethodFullFileNames;
                if (combineMethodFullFileNames == null || combineMethodFullFileNames.Count < 2)
                {
                    throw new ArgumentException("The list cannot be NULL or less than 2 combine method file names");
                }

                var inputDeviceMethods = new Dictionary<string, IInstrumentMethodDataAccess>();
                foreach (var combineMethodFullFileName in combineMethodFullFileNames)
                {
                    Utilities.ValidFileExists(combineMethodFullFileName);

                    var methodReader = OpenMethodFile(combineMethodFullFileName);
                    var deviceMethods = methodReader?.Devices;
                    var deviceMethodCounts = deviceMethods?.Count ?? 0;
                    // A file that could not be opened yields a null reader, so its count falls
                    // back to 0 and it is reported as containing zero devices.
                    if (deviceMethods == null || deviceMethodCounts != 1)
                    {
                        // Builds the count text for the message, e.g. a file with 3 devices
                        // produces "contains 3 devices" and one with none produces "contains zero
                        // device".
                        var deviceAmount = "contains " + (deviceMethodCounts == 0 ? "zero device" : $"{deviceMethodCounts} devices");
                        throw new ArgumentException($"The input method file [{combineMethodFullFileName}] should contain only one configured device method, {deviceAmount}");
                    }

                    var singleDeviceMethod = deviceMethods.FirstOrDefault();
                    // Dictionary.Add throws on a repeated key with the default ordinal comparer,
                    // so two inputs holding a device of exactly the same name fail the whole
                    // combine through the catch below.
                    inputDeviceMethods.Add(singleDeviceMethod.Key, singleDeviceMethod.Value);
                }

                // The multi-device Save overload itself demands at least two devices, which the
                // two-file minimum and the one-device-per-file rule above already guarantee when
                // no names repeat.
                return Save(combineRequest.OutputMethodFullFileName, inputDeviceMethods, overwrite);
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return false;
        }
        
        /// <summary>
        /// For every cart type present in both download dictionaries, keeps the MS and LC metadata
        /// compatible with the configured modules, pairs them by duration and keys each pair by its
        /// generated default method name. Cart types found only in the MS dictionary are not
        /// visited because the loop walks the LC keys. The module info copies are built before the
        /// try block, so a null config or module info throws to the caller instead of giving an
        /// empty result.
        /// </summary>
        public Dictionary<string, (TemplateMethodMetadata lcMetadata, TemplateMethodMetadata msMetadata)> PairingTemplateMethodMetadata(Dictionary<string, List<TemplateMethodMetadata>> downloadLcMetadata, Dictionary<string, List<TemplateMethodMetadata>> downloadMsMetadata, GatesheadConfigurationResponse gatesheadConfig)
        {
            // create device info
            var lcModuleInfo = new LcModuleInfo
            {
                FamilyName = gatesheadConfig.AsModuleInfo.FamilyName,
                ModelName = gatesheadConfig.AsModuleInfo.ModelName,
                LcModel = gatesheadConfig.AsModuleInfo.LcModel,
                DriverVersion = gatesheadConfig.AsModuleInfo.DriverVersion,
                FlowRegime = gatesheadConfig.AsModuleInfo.FlowRegime,
                LcType = gatesheadConfig.AsModuleInfo.LcType,
                InjectionWorkflow = gatesheadConfig.AsModuleInfo.InjectionWorkflow
            };
            // The MS module info carries only family, model and driver version, while the LC copy
            // above also carries LC-specific fields used by the LC matching and by the name
            // abbreviation.
            var msModuleInfo = new ModuleInfo
            {
                FamilyName = gatesheadConfig.MsModuleInfo.FamilyName,
                ModelName = gatesheadConfig.MsModuleInfo.ModelName,
                DriverVersion = gatesheadConfig.MsModuleInfo.DriverVersion
            };
            // pairing each shared MS from download's MS/LC pair
            var pairedMetadata = new Dictionary<string, (TemplateMethodMetadata lcMetadata, TemplateMethodMetadata msMetadata)>();
            // Tandem LC/MS mode is chosen only when the configuration says the LC supports it; the
            // mode string later drives duration matching.
            var runMode = gatesheadConfig.CanLcSupportTandemMode ? GhInfoCapability.GhRunMode.TandemLcMs : GhInfoCapability.GhRunMode.Single;
            try
            {
                // Pairing runs only when this folder check returns true; otherwise the method logs
                // and returns the still-empty dictionary.
                if (_gatesheadFolders.CheckGatesheadTemplateFoldersIfNotExist())
                {
                    foreach (var lcMetadataPair in downloadLcMetadata)
                    {
                        var cartType = lcMetadataPair.Key;

                        // A cart type with LC metadata but no MS entry has nothing to pair with
                        // and is skipped.
                        if (!downloadMsMetadata.TryGetValue(cartType, out var msMethodMetadata))
                        {
                            continue;
                        }

                        var lcMethodMetadata = lcMetadataPair.Value;

                        // Null or empty metadata lists on either side also skip the cart type
                        // rather than failing.
                        if (msMethodMetadata == null || msMethodMetadata.Count <= 0 || lcMethodMetadata == null || lcMethodMetadata.Count <= 0)
                            continue;

                        // match MS metadata
                        var matchedMsMetadata = _methodConfigOpts.GetMatchMsMetadata(msMethodMetadata, cartType, msModuleInfo);
                        if (!matchedMsMetadata.Any())
                        {
                            continue;
                        }

                        // match LC metadata
                        var matchedLcMetadata = _methodConfigOpts.GetMatchLcMetadata(lcMethodMetadata, cartType, lcModuleInfo);
                        if (!matchedLcMetadata.Any())
                        {
                            continue;
                        }

                        // The selection carries the cart type, run mode and both module infos that
                        // GetPairedMetadata needs for matching and for building method names.
                        var selectMode = new ModeSelection(cartType, runMode, msModuleInfo, lcModuleInfo);
                        GetPairedMetadata(matchedMsMetadata, matchedLcMetadata, selectMode, pairedMetadata);
                    }
                }
                else
                {
                    _logger?.LogInformation("PairingDownloadedMethodMetadata: Missing ModeSelection data");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends pairing early; pairs collected before the failure are still
                // returned.
                _logger?.LogError(ex, "PairingDownloadedMethodMetadata");
            }

            return pairedMetadata;
        }

        /// <summary>
        /// Asks the configuration provider for duration-matched MS/LC pairs and stores each under
        /// the default method name made from the LC abbreviation, duration, MS version and LC
        /// version. Assignment through the indexer means a later match that produces the same name
        /// replaces the earlier one, so the dictionary holds one pair per name.
        /// </summary>
        private void GetPairedMetadata(IEnumerable<TemplateMethodMetadata> msMethodMetadata, IEnumerable<TemplateMethodMetadata> lcMethodMetadata, ModeSelection modeSelection,
            Dictionary<string, (TemplateMethodMetadata lcMetadata, TemplateMethodMetadata msMetadata)> pairedMetadata)
        {
            var matchedMetadataArray = _methodConfigurationProvider.FindDurationMatch(msMethodMetadata, lcMethodMetadata, modeSelection.RunMode.ToString()).ToArray();


            foreach (var currentMatchedMetadata in matchedMetadataArray)
            {
                var methodName = modeSelection.CreateDefaultMethodName(modeSelection.LcModuleInfo.ConvertToAbbreviation(), currentMatchedMetadata.Duration,
                    currentMatchedMetadata.MsMethodMetadata.Version, currentMatchedMetadata.LcMethodMetadata.Version);

                pairedMetadata[methodName] = (currentMatchedMetadata.LcMethodMetadata.MethodMetadata, currentMatchedMetadata.MsMethodMetadata.MethodMetadata);
            }
        }

        /// <summary>
        /// Produces the default method for one tree selection: it finds the stored config matching
        /// the selection, serves a cached combined file when possible, otherwise combines the MS
        /// and LC template files, records the combined metadata, copies the result into the default
        /// methods folder and caches its path. Any failure gives an empty DefaultMethodResponse.
        /// </summary>
        public DefaultMethodResponse GetDefaultMethodForMethodTreeResponse(DefaultMethodSelection userSelections)
        {
            var methodTreeResults = _methodTreeResults.GetMethodTreeAndFileNameResults(userSelections);
            // All three selection strings are required and MethodLength must be positive; stored
            // tree results must also exist, which needs an earlier GetMethodTree call on this
            // instance.
            if (userSelections == null || userSelections.MethodLength <= 0 || string.IsNullOrWhiteSpace(userSelections.ApplicationMode) || string.IsNullOrWhiteSpace(userSelections.ApplicationType) || string.IsNullOrWhiteSpace(userSelections.MethodType) || methodTreeResults == null)
                return new DefaultMethodResponse();

            try
            {
                // Find matched method length config
                var matchedConfig = new MatchedLcMsMethodMetadata();
                // The first config whose LC application mode, application type and method type
                // equal the selection (ordinal, case-sensitive) and whose duration differs by less
                // than double.Epsilon is taken, so durations must be exactly equal: 60 matches 60,
                // 60.5 does not.
                foreach (var currentConfig in methodTreeResults.MatchedMethodConfig)
                {
                    if (userSelections.ApplicationMode == currentConfig.LcMethodMetadata.MethodMetadata.ApplicationMode &&
                        userSelections.ApplicationType == currentConfig.LcMethodMetadata.MethodMetadata.ApplicationType &&
                        userSelections.MethodType == currentConfig.LcMethodMetadata.MethodMetadata.MethodType &&
                        Math.Abs(currentConfig.Duration - userSelections.MethodLength) < double.Epsilon)
                    {
                        matchedConfig = currentConfig;
                        break;
                    }
                }

                var msMethodMetadata = matchedConfig.MsMethodMetadata.MethodMetadata;
                var lcMethodMetadata = matchedConfig.LcMethodMetadata.MethodMetadata;

                /* Check existing defaul method cache */
                var outputMethodFileName = methodTreeResults.UserModeSelection.CreateDefaultMethodName(methodTreeResults.UserModeSelection.LcModuleInfo.ConvertToAbbreviation(),
                    matchedConfig.Duration, matchedConfig.MsMethodMetadata.Version, matchedConfig.LcMethodMetadata.Version);

                // The key joins the three names and the invariant-culture duration without
                // separators, e.g. "A", "B", "C" and 7.5 give "ABC7.5"; PrepareMethodTreeResponse
                // builds keys the same way, so lookups here meet its entries.
                var cacheKey = lcMethodMetadata.ApplicationMode + lcMethodMetadata.ApplicationType + lcMethodMetadata.MethodType + matchedConfig.Duration.ToString(CultureInfo.InvariantCulture);
                // On a cache hit the already combined file is only copied to the default folder
                // again, skipping the combine and metadata save.
                if (GetDefaultMethodCache(userSelections, outputMethodFileName, cacheKey, methodTreeResults, out var defaultMethodCacheResponse)) return defaultMethodCacheResponse;

                /* Combine method */
                var combineRequest = new CombineMethodsRequest
                {
                    OutputMethodFullFileName = Path.Combine(_gatesheadFolders.LcMsTemplateMethodsPath, outputMethodFileName),
                    CombineMethodFullFileNames = new List<string>
                    {
                        Path.Combine(_gatesheadFolders.MsTemplateMethodsPath, Path.GetFileName(msMethodMetadata.TemplateMethodFullName) ?? string.Empty),
                        Path.Combine(_gatesheadFolders.LcTemplateMethodsPath, Path.GetFileName(lcMethodMetadata.TemplateMethodFullName) ?? string.Empty)
                    }
                };

                // MS and LC default methods match and only combine if it returns valid file name
                if (!CombineMethods(combineRequest, true))
                    return new DefaultMethodResponse();

                // The combined method's metadata, including its checksum, is recorded in the LC/MS
                // config so that later tamper checks can compare against it; a failure here
                // returns an empty response even though the combined file was already written.
                // That file already sits beside the LC/MS config, so it is not copied there.
                if (!_methodConfigurationProvider.SaveCombinedMetadata(msMethodMetadata, lcMethodMetadata,
                        combineRequest.OutputMethodFullFileName, _gatesheadFolders.LcMsConfigFileName, false, true))
                    return new DefaultMethodResponse();

                // Copies the combined file into the default methods folder; an existing default
                // file there is replaced only when OverwriteDefaultMethod is set.
                var defaultMethodResponse = CreateDefaultMethodResponse(combineRequest.OutputMethodFullFileName, userSelections.IsForInstSetup, userSelections.OverwriteDefaultMethod);

                // The cache is updated under the composite key built above, so a later request for
                // the same default method is served from it.
                methodTreeResults.AddMatchedDefaultMethod(cacheKey, combineRequest.OutputMethodFullFileName);

                return defaultMethodResponse;
            }
            catch (Exception exp)
            {
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return new DefaultMethodResponse();
        }

        /// <summary>
        /// Returns the paths of given default method files whose current CRC differs from the
        /// checksum recorded in the LC/MS config. Entries that are blank, lie outside the default
        /// methods folder, do not exist or have no recorded metadata are skipped and so are not
        /// reported as modified. There is no try block, so exceptions from loading the config or
        /// computing a checksum reach the caller.
        /// </summary>
        public DefaultMethodValidationResponse ValidateDefaultMethod(string[] defaultInstrumentMethods)
        {
            // no default methods, there is nothing left to do, return a validated modified defaultInstrumentMethods response
            if (defaultInstrumentMethods == null || defaultInstrumentMethods.Length == 0) return new DefaultMethodValidationResponse();

            // Collects only files found to differ; an input with nothing modified yields an empty
            // array.
            var modifiedMethods = new List<string>();
            var methodsTemplateMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(_gatesheadFolders.LcMsConfigFileName);  // load LC and MS combined config

            // go through all default methods, match each method
            var ghDefaultMethodsFolder = _gatesheadFolders.GhDefaultMethodsFolder.ToLower();
            foreach (var defaultMethodFileFullName in defaultInstrumentMethods)
            {
                // The folder test is a lower-cased substring check, so any path containing the
                // default methods folder text passes regardless of case.
                if (string.IsNullOrWhiteSpace(defaultMethodFileFullName) ||
                    !defaultMethodFileFullName.ToLower().Contains(ghDefaultMethodsFolder) ||
                    !File.Exists(defaultMethodFileFullName)) continue;

                // find matched method
                var methodName = Path.GetFileNameWithoutExtension(defaultMethodFileFullName);
                // Recorded entries are matched by file name without extension, ignoring case.
                var templateMethodMetadata = methodsTemplateMetadata.FirstOrDefault(m => string.Compare(methodName, Path.GetFileNameWithoutExtension(m.TemplateMethodFullName), StringComparison.OrdinalIgnoreCase) == 0);
                if (templateMethodMetadata == null) continue;

                // calculating the checksum
                var crcChecksum = Crc32.CalculateCrc32(defaultMethodFileFullName);
                // The recorded CRC is a string and is compared ordinally with the computed value's
                // ToString(); equal text means the file is unchanged and is left out.
                if (string.Compare(templateMethodMetadata.CRC, crcChecksum.ToString(), StringComparison.Ordinal) == 0) continue;

                modifiedMethods.Add(defaultMethodFileFullName);
            }

            return new DefaultMethodValidationResponse { ModifiedDefaultInstrumentMethods = modifiedMethods.ToArray() };
        }

        /// <summary>
        /// Wraps the copy step into a response. The returned file name points into the default
        /// methods folder and is blanked only when the copy reports UnknownError; when an existing
        /// file is kept because overwriting is off, the status is NoError and the name is returned.
        /// </summary>
        private DefaultMethodResponse CreateDefaultMethodResponse(string defaultMethodFullFileName, bool isForInstSetup, bool overwriteDefaultMethod)
        {
            // Copy methods from LCMS template methods to GH Default Methods
            var defaultMethod = Path.GetFileName(defaultMethodFullFileName) ?? string.Empty;
            var defaultMethodDeployedStatus = CopyDefaultMethodToGhMethodFolder(defaultMethodFullFileName, defaultMethod, isForInstSetup, overwriteDefaultMethod);
            var fullMethodFileName = Path.Combine(_gatesheadFolders.GhDefaultMethodsFolder, defaultMethod);

            if (defaultMethodDeployedStatus == MethodDeployErrorIds.UnknownError)
            {
                fullMethodFileName = string.Empty;
            }

            // ErrorId carries the deploy status enum cast to ushort, so callers see NoError or
            // UnknownError as numbers.
            return new DefaultMethodResponse
            {
                DefaultMethodFileName = fullMethodFileName,
                ErrorId = (ushort)defaultMethodDeployedStatus
            };
        }

        /// <summary>
        /// Reports a cache hit only when the selection equals the stored mode selection, the cached
        /// path for the key is non-empty and its file name equals the expected output name ignoring
        /// case. PrepareMethodTreeResponse stores an empty path when no combined record existed,
        /// which counts as a miss here and forces a fresh combine.
        /// </summary>
        private bool GetDefaultMethodCache(DefaultMethodSelection userSelections, string outputMethodFileName, string key, MethodTreeAndFileNameResults methodResults, out DefaultMethodResponse defaultMethodResponse)
        {
            defaultMethodResponse = null;
            if (!userSelections.IsSameModeSelection(methodResults.UserModeSelection)) return false;
            var matchCachedDefaultMethodFile = methodResults.GetMatchedDefaultMethod(key);

            // custom name does not match cache filename return
            if (string.IsNullOrWhiteSpace(matchCachedDefaultMethodFile) || string.Compare(Path.GetFileName(matchCachedDefaultMethodFile), outputMethodFileName, StringComparison.OrdinalIgnoreCase) != 0) return false;

            // cache hit not need to combine again
            defaultMethodResponse = CreateDefaultMethodResponse(matchCachedDefaultMethodFile, userSelections.IsForInstSetup, userSelections.OverwriteDefaultMethod);
            // The out response is set only on a hit; on a miss it stays null and the caller goes
            // on to combine.
            return true;
        }

        /// <summary>
        /// Builds the tree application mode → application type → method type → method length from
        /// the tree matches, flags default files whose CRC no longer matches the recorded one, and
        /// stores the matches with a per-selection cache of combined file paths in
        /// _methodTreeResults, replacing what was stored before.
        /// </summary>
        private MethodTreeResponse PrepareMethodTreeResponse(ModeSelection userSelections, IEnumerable<TemplateMethodMetadata> msMethodMetadata, IEnumerable<TemplateMethodMetadata> lcMethodMetadata)
        {
            var methodsTemplateMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(_gatesheadFolders.LcMsConfigFileName);  // load LC and MS combined config
            var matchedMetadataArray = _methodConfigurationProvider.FindTreeMatch(msMethodMetadata, lcMethodMetadata, userSelections.RunMode.ToString()).ToArray();
            var methodTreeResult = new MethodTreeResponse();
            var methodResults = new MethodTreeAndFileNameResults(userSelections, matchedMetadataArray);

            var methodLengthRoot = new Dictionary<string, MethodTreeNode>();

            foreach (var currentMatchedMetadata in matchedMetadataArray)
            {
                var isDefaultFileTempered = false;
                var defaultMethodName = userSelections.CreateDefaultMethodName(userSelections.LcModuleInfo.ConvertToAbbreviation(), currentMatchedMetadata.Duration,
                    currentMatchedMetadata.MsMethodMetadata.Version,
                    currentMatchedMetadata.LcMethodMetadata.Version);
                // The combined record is looked up by full file name including extension, unlike
                // ValidateDefaultMethod, which compares names without extension.
                var templateMethodMetadata = methodsTemplateMetadata.FirstOrDefault(cb => string.Compare(Path.GetFileName(cb.TemplateMethodFullName), defaultMethodName, StringComparison.OrdinalIgnoreCase) == 0);
                var existsInGhDefaultMethodFolder = false;
                if (templateMethodMetadata != null)
                {
                    // Check existing hash CRC
                    var checkSumFileName = Path.Combine(_gatesheadFolders.GhDefaultMethodsFolder, defaultMethodName);
                    existsInGhDefaultMethodFolder = File.Exists(checkSumFileName);
                    if (existsInGhDefaultMethodFolder)
                    {
                        // The tamper check runs only when a record exists and the default file is
                        // present; a missing file leaves both flags false.
                        isDefaultFileTempered = !(string.Compare(Crc32.CalculateCrc32(checkSumFileName).ToString(), templateMethodMetadata.CRC, StringComparison.Ordinal) == 0);
                    }
                }

                // The leaf node is named by the invariant-culture duration, e.g. 30 becomes "30".
                var methodLengthNode = new MethodTreeMethodLengthNode
                {
                    DefaultMethodFolder = _gatesheadFolders.GhDefaultMethodsFolder,
                    IsDefaultFileTempered = isDefaultFileTempered,
                    IsDefaultFileExistInGhDefaultMethodFolder = existsInGhDefaultMethodFolder,
                    Type = MethodTreeType.MethodLength, Name = currentMatchedMetadata.Duration.ToString(CultureInfo.InvariantCulture)
                };


                // Create MethodTree Node
                var currentAppMode = currentMatchedMetadata.LcMethodMetadata.MethodMetadata.ApplicationMode; // application mode
                var currentApplicationType = currentMatchedMetadata.LcMethodMetadata.MethodMetadata.ApplicationType;
                var currentMethodType = currentMatchedMetadata.LcMethodMetadata.MethodMetadata.MethodType;

                // Reuses existing nodes by exact name at each level and creates only the missing
                // ones. Example: a first match (Mode1, TypeA, M1) builds all three levels; a later
                // (Mode1, TypeA, M2) adds only an M2 node under TypeA; a repeat of (Mode1, TypeA,
                // M1) appends another length node under the existing M1 node.
                if (methodLengthRoot.ContainsKey(currentAppMode))
                {
                    var currentApplicationModeNode = methodLengthRoot[currentAppMode];
                    var currentApplicationTypeNode = currentApplicationModeNode.Children.FirstOrDefault(applicationModeChild => applicationModeChild.Name == currentApplicationType);
                    if (currentApplicationTypeNode != null)
                    {
                        var currentMethodTypeNode = currentApplicationTypeNode.Children.FirstOrDefault(applicationTypeChild => applicationTypeChild.Name == currentMethodType);

                        if (currentMethodTypeNode != null)
                        {
                            currentMethodTypeNode.Children.Add(methodLengthNode);
                        }
                        else
                        {
                            var newMethodTypeNode = new MethodTreeNode {Name = currentMethodType, Type = MethodTreeType.MethodType};
                            newMethodTypeNode.Children.Add(methodLengthNode);
                            currentApplicationTypeNode.Children.Add(newMethodTypeNode);
                        }
                    }
                    else
                    {
                        var newApplicationTypeNode = new MethodTreeNode {Name = currentApplicationType, Type = MethodTreeType.ApplicationType};
                        var newMethodTypeNode = new MethodTreeNode {Name = currentMethodType, Type = MethodTreeType.MethodType};
                        newMethodTypeNode.Children.Add(methodLengthNode);
                        newApplicationTypeNode.Children.Add(newMethodTypeNode);

                        currentApplicationModeNode.Children.Add(newApplicationTypeNode);
                    }
                }
                else
                {
                    var newAppModeNode = new MethodTreeNode {Name = currentAppMode, Type = MethodTreeType.ApplicationMode};
                    var newApplicationTypeNode = new MethodTreeNode {Name = currentApplicationType, Type = MethodTreeType.ApplicationType};
                    var newMethodTypeNode = new MethodTreeNode {Name = currentMethodType, Type = MethodTreeType.MethodType};
                    newMethodTypeNode.Children.Add(methodLengthNode);
                    newApplicationTypeNode.Children.Add(newMethodTypeNode);
                    newAppModeNode.Children.Add(newApplicationTypeNode);
                    methodLengthRoot[currentAppMode] = newAppModeNode;
                }

                // Create MethodTreeAndFileNameResults
                var cacheKey = currentMatchedMetadata.LcMethodMetadata.MethodMetadata.ApplicationMode + currentMatchedMetadata.LcMethodMetadata.MethodMetadata.ApplicationType + currentMatchedMetadata.LcMethodMetadata.MethodMetadata.MethodType +
                               currentMatchedMetadata.Duration.ToString(CultureInfo.InvariantCulture);

                // The cached path points to the combined file in the LC/MS template folder, not to
                // the default methods folder; an empty path marks that no combined record exists
                // yet.
                methodResults.AddMatchedDefaultMethod(cacheKey,
                    templateMethodMetadata != null ? Path.Combine(_gatesheadFolders.LcMsTemplateMethodsPath, defaultMethodName) : string.Empty);
            }

            // Stored before the response is filled, so the default-method step can use these
            // results even though only the tree is returned here.
            _methodTreeResults.SetMethodTreeAndFileNameResults(methodResults);

            // The root gets one entry per distinct application mode.
            foreach (var currentRootChildNode in methodLengthRoot.Values)
            {
                methodTreeResult.Root.Add(currentRootChildNode);
            }

            return methodTreeResult;
        }

        /// <summary>
        /// Copies a combined method into the default methods folder under the given name;
        /// sourceFileName holds that destination path. An existing file is left alone unless
        /// overwriting is requested. Any exception, including one from the audit call after the
        /// copy has finished, yields UnknownError.
        /// </summary>
        private MethodDeployErrorIds CopyDefaultMethodToGhMethodFolder(string source, string defaultMethodName, bool isForInstSetup, bool overwriteDefaultMethod)
        {
            var sourceFileName = Path.Combine(_gatesheadFolders.GhDefaultMethodsFolder, defaultMethodName);
            string actionForAuditTracking;
            try
            {
                var exist = File.Exists(sourceFileName);
                if (exist && !overwriteDefaultMethod)
                {
                    return MethodDeployErrorIds.NoError;
                }

                if (exist)
                {
                    // File.Copy with overwrite fails on a read-only destination, and the files
                    // written here are read-only copies of files SaveMethods marks read-only, so
                    // the attribute is cleared before replacing.
                    File.SetAttributes(sourceFileName, FileAttributes.Normal);
                }

                File.Copy(source, sourceFileName, true);

                // The audit text and tracking status distinguish a first creation from restoring
                // an existing file to the original default.
                actionForAuditTracking = !exist ? "The default GH method created automatically" : "The method is reverted to the original default method";
                _auditTrailManager?.LogFileTrackingAndCommit(sourceFileName, exist ? FileTrackingStatus.OverWrite : FileTrackingStatus.Create, actionForAuditTracking);
            }
            catch (Exception exp)
            {
                _logger?.LogError(exp, "Copy Default Method To GH Default Method Folder failed");
                return MethodDeployErrorIds.UnknownError;
            }

            return MethodDeployErrorIds.NoError;
        }

        /// <summary>
        /// Throws instead of returning null so callers inside a try block land in their catch with
        /// a clear message.
        /// </summary>
        private IReadOnlyDictionary<string, IInstrumentMethodDataAccess> GetAllDevices(IInstrumentMethodFileAccess methodFileAccessor)
        {
            if (methodFileAccessor == null)
            {
                throw new NullReferenceException("InstrumentMethodProvider.GetAllDevices - there's no method reader instance");
            }

            return methodFileAccessor.Devices;
        }

        /// <summary>
        /// Wraps one device method under its name into a one-entry dictionary so SplitMethod can
        /// write single-device files, which the multi-device overload below refuses.
        /// </summary>
        private bool Save(string fullFileName, IInstrumentMethodDataAccess deviceMethod, string deviceName, bool overwrite = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(deviceName))
                {
                    throw new ArgumentException("InstrumentMethodTools.Save - selected save device name cannot be NULL or Empty");
                }

                if (deviceMethod == null)
                {
                    throw new InvalidDataException("InstrumentMethodTools.Save - The device method cannot be NULL");
                }

                return SaveMethods(fullFileName, new Dictionary<string, IInstrumentMethodDataAccess> {{deviceName, deviceMethod}}, overwrite);
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return false;
        }

        /// <summary>
        /// Used by CombineMethods; rejects a null, empty or one-entry dictionary before writing, so
        /// the output always holds at least two devices.
        /// </summary>
        private bool Save(string fullFileName, IReadOnlyDictionary<string, IInstrumentMethodDataAccess> devices, bool overwrite)
        {
            try
            {
                if (devices == null || devices.Count == 0)
                {
                    throw new InvalidDataException("InstrumentMethodTools.Save - Device list cannot be NULL or Empty");
                }

                if (devices.Count < 2)
                {
                    throw new InvalidDataException("InstrumentMethodTools.Save - Expect more than one device");
                }

                return SaveMethods(fullFileName, devices, overwrite);
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return false;
        }


        /// <summary>
        /// Open the method file and read its content
        /// </summary>
        /// <param name="fullFileName">The method file name</param>
        /// <returns>
        /// <br>On success, returns a method reader instance</br>
        /// <br>On failure, returns null</br>
        /// </returns>
        private IInstrumentMethodFileAccess OpenMethodFile(string fullFileName)
        {
            // Any exception, including from the file check, becomes a null return with
            // LastErrorMessage set; a returned reader must still be checked for IsOpen and
            // IsError.
            try
            {
                Utilities.ValidFileExists(fullFileName);
                return InstrumentMethodReaderFactory.ReadFile(fullFileName);
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return null;
        }

        /// <summary>
        /// Save all input instrument device methods into instrument method file
        /// </summary>
        /// <param name="fullFileName">The output instrument method file name</param>
        /// <param name="devices">The input device methods data collection</param>
        /// <param name="overwrite">Determine the method file can be overwritten if it exists</param>
        /// <returns>
        /// <br>On success, returns true and the input device metohds were saved into an instrument methd file</br>
        /// <br>On failure, returns false</br>
        /// </returns>
        private bool SaveMethods(string fullFileName, IReadOnlyDictionary<string, IInstrumentMethodDataAccess> devices, bool overwrite)
        {
            // Checks whether an existing output may be replaced, creates the output folder, and
            // fills a new writer with one fresh device method per input. Each fresh method takes
            // the input's text and named streams, and the file is marked read-only after a
            // successful save. Writer or save failures return false with the writer's message in
            // LastErrorMessage.
            try
            {
                Utilities.CheckIsAllowedOverwriteIfFileExists(fullFileName, overwrite);
                _gatesheadFolders.CreateDirectoryIfNotExist(Path.GetDirectoryName(fullFileName));

                var outputMethodWriter = InstrumentMethodWriterFactory.CreateInstrumentMethodWriter();
                if (!outputMethodWriter.HasError)
                {
                    var outputDeviceMethods = outputMethodWriter.GetDevices();
                    foreach (var currentInputDevice in devices)
                    {
                        // The writer receives a fresh device method object per device rather than
                        // the reader's own object, with the input's content put into it.
                        var blankDeviceMethod = DeviceMethodFactory.CreateDeviceMethod(null);
                        var streamBytes = blankDeviceMethod.GetStreamBytes();

                        var deviceMethod = currentInputDevice.Value;
                        var deviceName = currentInputDevice.Key;

                        blankDeviceMethod.MethodText = deviceMethod.MethodText;
                        foreach (var deviceMethodStreamByte in deviceMethod.StreamBytes)
                        {
                            // The indexer is used so a stream name already present in the blank
                            // method is replaced by the input's bytes instead of throwing.
                            streamBytes[deviceMethodStreamByte.Key] = deviceMethodStreamByte.Value;
                        }

                        outputDeviceMethods.Add(deviceName, blankDeviceMethod);
                    }

                    if (outputMethodWriter.SaveAs(fullFileName))
                    {
                        // Marking the saved file read-only is why
                        // CopyDefaultMethodToGhMethodFolder clears the attribute before replacing
                        // a copy of it.
                        File.SetAttributes(fullFileName, FileAttributes.ReadOnly);
                        return true;
                    }

                    LogError(_logger, outputMethodWriter.ErrorMessage);
                }
                else
                {
                    LogError(_logger, "InstrumentMethodTools.Save - " + (outputMethodWriter.ErrorMessage ?? "Failed to create an instrument method writer"));
                }
            }
            catch (Exception exp)
            {
                LastErrorMessage = exp.Message;
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return false;
        }


        /// <summary>
        /// Steps run in order: template folder check, selection check, load and match MS metadata,
        /// load and match LC metadata, then build the tree; any step that finds nothing returns an
        /// empty response. NanoCartType is used as the cart type for both the MS and LC matching.
        /// </summary>
        public MethodTreeResponse GetMethodTree(ModeSelection userSelections)
        {
            try
            {
                if (!_gatesheadFolders.CheckGatesheadTemplateFoldersIfNotExist()) return new MethodTreeResponse();

                if (userSelections?.LcModuleInfo == null || userSelections.MsModuleInfo == null || string.IsNullOrWhiteSpace(userSelections.NanoCartType))
                {
                    // UI passing null or empty value for modesetting selection
                    _logger?.LogInformation("InstrumentMethodProvider: Missing ModeSelection data");
                    return new MethodTreeResponse();
                }

                var msMethodTemplateMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(_gatesheadFolders.MsConfigFileName);
                // A missing or empty MS config stops here before the LC config is read.
                if (msMethodTemplateMetadata == null || msMethodTemplateMetadata.Length == 0) return new MethodTreeResponse();

                var matchedMsMethodMetadata = _methodConfigOpts.GetMatchMsMetadata(msMethodTemplateMetadata, userSelections.NanoCartType, userSelections.MsModuleInfo);
                if (!matchedMsMethodMetadata.Any()) return new MethodTreeResponse();


                var lcMethodTemplateMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(_gatesheadFolders.LcConfigFileName);
                if (lcMethodTemplateMetadata == null || lcMethodTemplateMetadata.Length == 0) return new MethodTreeResponse();

                var matchedLcMethodMetadata = _methodConfigOpts.GetMatchLcMetadata(lcMethodTemplateMetadata, userSelections.NanoCartType, userSelections.LcModuleInfo);
                if (!matchedLcMethodMetadata.Any()) return new MethodTreeResponse();
                return PrepareMethodTreeResponse(userSelections, matchedMsMethodMetadata, matchedLcMethodMetadata);
            }
            catch (Exception exp)
            {
                _logger?.LogError(exp, nameof(InstrumentMethodProvider));
            }

            return new MethodTreeResponse();
        }

        /// <summary>
        /// Sets LastErrorMessage even when the logger is null, so callers can still read the
        /// failure reason.
        /// </summary>
        private void LogError(ILogger logger, string message)
        {
            LastErrorMessage = message;
            logger?.LogError(LastErrorMessage);
        }
    }
}
