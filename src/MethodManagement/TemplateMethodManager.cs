/*
 * Deploys downloaded LC and MS template method files into the Gateshead template folders and keeps
 * the LC and MS metadata files in step with them. Initialize loads both metadata files into
 * in-memory caches and fixes the session download folder. UpdateDownloadMetadata and
 * UpdateUnpackedMetadata then put changed entries into those caches and queue each existing .meth
 * file in TransferFiles. CommitUpdate moves the queued files, renaming the file at each
 * destination to an .Old name first, then rewrites both metadata files from the caches and deletes
 * the method archives. A failed move puts the moved files back, and a failed metadata write
 * restores the archived metadata files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Contracts.Constants;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Brimerel.Xcalibur.Service.Utilities;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManagement
{
    /// <summary>
    /// Holds per-session state between calls: the two caches, the download folder and the transfer
    /// queue. Initialize must run before updates and CommitUpdate, and a second non-resume
    /// Initialize discards the first session's queue.
    /// </summary>
    public class TemplateMethodManager : ITemplateMethodManager
    {
        /// <summary>
        /// Suffix added to a whole file name for archive copies. A template "A.meth" is kept as
        /// "A.meth.Old", and each metadata file is kept as its own name plus ".Old".
        /// </summary>
        private const string ArchiveFileExtension = ".Old";
        private const string MethodDeployAuditMessage = "Instrument method deployed";

        private readonly IGhCardsInfo _cardsInfo;
        private readonly ILogger _logger;
        private readonly MethodConfigurationProvider _methodConfigurationProvider;
        private readonly InstrumentMethodProvider _instrumentMethodProvider;

        
        /// <summary>
        /// Working copy of the MS metadata file. Initialize loads it, UpdateCachedMetadata changes
        /// it in place and UpdateMetadataFiles writes it out whole. It stays null until a
        /// non-resume Initialize.
        /// </summary>
        private List<TemplateMethodMetadata> _cachedMsMethodMetadata;
        /// <summary>
        /// Same role for LC metadata. UpdateDownloadMetadata routes entries of method type "LC"
        /// here and "MS" to the MS cache.
        /// </summary>
        private List<TemplateMethodMetadata> _cachedLcMethodMetadata;

        /// <summary>
        /// Cancellation source of the session, replaced on every Initialize including resume.
        /// FoundMatchedMetadata checks it between entries, and CommitUpdate checks it before any
        /// file is moved.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Session folder holding downloaded .meth files, built as base folder plus session id. It
        /// stays empty until a non-resume Initialize, so earlier updates resolve file names against
        /// the working directory.
        /// </summary>
        private string _downloadFolderFullPath;
        private readonly IAuditTrailManager _auditTrailManager;

        [ImportingConstructor]
        public TemplateMethodManager(ILoggerFactory loggerFactory, IGhCardsInfo cardsInfo, IAuditTrailManager auditTrailManager)
        {
            // The logger is null when no factory is given, hence the null-conditional logging
            // calls.
            _logger = loggerFactory?.CreateLogger(typeof(TemplateMethodManager).Namespace);
            _cardsInfo = cardsInfo;
            TransferFiles = new List<TransferFile>();
            // Folder info and the metadata provider both come from this one
            // InstrumentMethodProvider, so pairing, loading and file moves work on the same set of
            // paths.
            _instrumentMethodProvider = new InstrumentMethodProvider(loggerFactory, auditTrailManager);
            GatesheadFoldersInfo = _instrumentMethodProvider.GhFolders;
            _methodConfigurationProvider = _instrumentMethodProvider.MethodConfigProvider;
            _downloadFolderFullPath = string.Empty;
            _auditTrailManager = auditTrailManager;
        }

        /// <summary>
        /// Queue of method files waiting to be deployed. UpdateCachedMetadata fills it, move,
        /// rollback and cleanup walk it in order, and FinalCleanup or a non-resume Initialize
        /// clears it.
        /// </summary>
        internal List<TransferFile> TransferFiles { get; }

        internal GatesheadFolders GatesheadFoldersInfo { get; }

        /// <summary>
        /// On resume only the cancellation source is replaced. Caches, download folder and queued
        /// files from the interrupted session are kept, so resuming relies on this instance still
        /// holding them.
        /// </summary>
        public void Initialize(bool isResume, string baseDownloadFolderFullPath, string sessionId, CancellationTokenSource cts)
        {
            _cts = cts;
            _logger?.LogInformation($"TemplateMethodManager.Initialize: [{isResume}] [{baseDownloadFolderFullPath}] [{sessionId}] ");
            if (isResume)
            {
                return;
            }

            TransferFiles.Clear();
            // Example: base "D:\Downloads" and session "s42" give "D:\Downloads\s42", the same
            // folder CreateDestinationFolder creates for these arguments.
            _downloadFolderFullPath = Path.Combine(baseDownloadFolderFullPath, sessionId);

            //cached the current template metadata
            _cachedLcMethodMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(GatesheadFoldersInfo?.LcConfigFileName).ToList();
            // The caches start from the metadata files on disk. A commit therefore writes back
            // every existing entry plus the entries changed during the session.
            _cachedMsMethodMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(GatesheadFoldersInfo?.MsConfigFileName).ToList();
            _logger?.LogInformation("TemplateMethodManager.Initialize: cached the current template metadata.");
        }

        /// <summary>
        /// Adds one downloaded entry to the matching cache unless an identical local entry already
        /// exists. In that case the file is neither queued nor moved.
        /// </summary>
        public void UpdateDownloadMetadata(InstrumentMethodMetadata downloadMetadata)
        {
            try
            {
                // The method type is upper-cased, so "lc" and "Lc" both take the LC branch. Null
                // metadata and blank or other types are ignored.
                var methodType = downloadMetadata?.InstMethodType?.ToUpper() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(methodType))
                {
                    switch (methodType)
                    {
                        case "LC":
                            // Passing the session's cancellation source lets a long cache scan
                            // stop as soon as cancellation is requested.
                            if (!FoundMatchedMetadata(_cachedLcMethodMetadata, downloadMetadata, TemplateMethodType.Lc, _cts))
                            {
                                UpdateCachedMetadata(_cachedLcMethodMetadata, downloadMetadata, TemplateMethodType.Lc);
                            }

                            break;
                        case "MS":
                            if (!FoundMatchedMetadata(_cachedMsMethodMetadata, downloadMetadata, TemplateMethodType.Ms, _cts))
                            {
                                UpdateCachedMetadata(_cachedMsMethodMetadata, downloadMetadata, TemplateMethodType.Ms);
                            }

                            break;
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged as a warning and not rethrown, so the caller sees a
                // normal return and the entry stays out of the cache. Every other error is logged
                // and rethrown.
                _logger?.LogWarning($"MethodManagement.Update - {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger?.LogError($"MethodManagement.Update - {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Deploys the queued files and then the metadata, in two phases with their own rollback.
        /// When cancellation has been requested nothing happens at all, and the queue is left as it
        /// is.
        /// </summary>
        public void CommitUpdate()
        {
            _logger?.LogInformation($"TemplateMethodManager.CommitUpdate");
            // A null source counts as not cancelled.
            if (_cts == null || !_cts.IsCancellationRequested)
            {
         
                //move files from download folder to the official folders
                try
                {
                    // Files move before metadata is written, so a failed move leaves the metadata
                    // files untouched and only the moved files need undoing.
                    MoveMethodFiles();
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"TemplateMethodManager.CommitUpdate - copy failure {ex.Message}");
                    //roll back the moved method files
                    RollbackMovedMethodFiles();
                    throw;
                }

                try
                {
                    // With an empty queue the metadata files are not rewritten, so cache entries
                    // without files never reach disk.
                    if (TransferFiles.Count > 0)
                    {
                        UpdateMetadataFiles();
                    }

                    // Cleanup runs only after the metadata files are written, so method archives
                    // are deleted only once both phases have succeeded.
                    FinalCleanup();
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"TemplateMethodManager.CommitUpdate - update template metadata files failed {ex.Message}");
                    // Only metadata is restored here. Method files moved in the first phase stay
                    // in the template folders, and their .Old archives may remain beside them.
                    RollbackUpdatedMetadataFiles();
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates the base folder when it is absent, then the session folder under it, and returns
        /// the session path. CreateDirectory does nothing for an existing folder, so repeated calls
        /// with one session id succeed. Any failure is logged and rethrown.
        /// </summary>
        public string CreateDestinationFolder(string baseDownloadFolderFullPath, string sessionId)
        {
            if (!Directory.Exists(baseDownloadFolderFullPath))
            {
                try
                {
                    Directory.CreateDirectory(baseDownloadFolderFullPath);
                }
                catch (Exception ex)
                {
                    _logger?.LogError($"MethodDownloadSession.CleanDestinationFolder - create base folder - {ex.Message}");
                    throw;
                }
            }

            string retVal;
            try
            {
                retVal = Path.Combine(baseDownloadFolderFullPath, sessionId);
                Directory.CreateDirectory(retVal);
            }
            catch (Exception ex)
            {
                _logger?.LogError($"{nameof(TemplateMethodManager)}.CleanDestinationFolder - create session folder - {ex.Message}");
                throw;
            }

            return retVal;
        }

        public void DeleteDestinationFolder(string destFolder)
        {
            // Deletion is handed to the folder info object; when that is null, the call does
            // nothing.
            GatesheadFoldersInfo?.DeleteDestinationFolder(destFolder);
        }

        /// <summary>
        /// Returns the whole megabytes free on the drive that holds the given path, rounded down by
        /// integer division.
        /// </summary>
        public long AvailableFreeSpace(string baseDownloadFolderFullPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(baseDownloadFolderFullPath))
                {
                    // Thrown inside the try, so the catch below logs it before it reaches the
                    // caller.
                    throw new ArgumentNullException(nameof(baseDownloadFolderFullPath));
                }

                var pathRoot = Path.GetPathRoot(baseDownloadFolderFullPath);
                var driveInfo = new DriveInfo(pathRoot);
                const long bytesPerMegabyte = 1024 * 1024;

                // Example: 5,368,709,120 free bytes divided by 1,048,576 gives 5120, while
                // 1,048,575 bytes gives 0.
                return driveInfo.AvailableFreeSpace / bytesPerMegabyte;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Finds downloaded entries that differ from the metadata on disk. It then asks the
        /// instrument method provider to pair LC with MS entries and returns each pair under the
        /// provider's key.
        /// </summary>
        public Dictionary<string, GhMatchedMethodTemplate> PairingDownloadedMethodMetadata(InstrumentMethodMetadata[] downloadMethodMetaDataList)
        {
            // Without a full Gateshead configuration, no pairing is tried and an empty dictionary
            // comes back.
            GatesheadConfigurationResponse ghConfig = _cardsInfo.GetGhConfiguration(true);
            if (ghConfig == null || !ghConfig.IsFullGatesheadConfiguration)
            {
                return new Dictionary<string, GhMatchedMethodTemplate>();
            }

            // Read fresh from disk, not from the session caches, so entries cached by
            // UpdateDownloadMetadata but not yet committed still count as new here.
            var lcMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(GatesheadFoldersInfo?.LcConfigFileName).ToList();
            var msMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(GatesheadFoldersInfo?.MsConfigFileName).ToList();

            var lcDownloadedMetaDataByCardModel = new Dictionary<string, List<TemplateMethodMetadata>>();
            var msDownloadedMetaDataByCardModel = new Dictionary<string, List<TemplateMethodMetadata>>();

            // Example: an LC and an MS entry with card model "X1" that both differ from disk each
            // end up as a one-item list under "X1" in their own dictionary. Matching entries and
            // entries without a card model are left out.
            foreach (var downloadMetadata in downloadMethodMetaDataList)
            {
                var methodType = downloadMetadata?.InstMethodType?.ToUpper() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(methodType))
                {
                    continue;
                }
                switch (methodType)
                {
                    case "LC":
                        GroupMetadataByCardModel(lcMetadata, downloadMetadata, lcDownloadedMetaDataByCardModel, TemplateMethodType.Lc);
                        break;
                    case "MS":
                        GroupMetadataByCardModel(msMetadata, downloadMetadata, msDownloadedMetaDataByCardModel, TemplateMethodType.Ms);
                        break;
                }
            }

            var pairedMetadataCollection = _instrumentMethodProvider.PairingTemplateMethodMetadata(lcDownloadedMetaDataByCardModel,
                msDownloadedMetaDataByCardModel, ghConfig);

            var retVal = new Dictionary<string, GhMatchedMethodTemplate>();
            foreach (var item in pairedMetadataCollection)
            {
                // Tuple members are turned back into InstrumentMethodMetadata, so the returned
                // template names lose the ".meth" suffix added during grouping.
                var lcItem = ConvertToInstrumentMethodMetadata(item.Value.lcMetadata);
                var msItem = ConvertToInstrumentMethodMetadata(item.Value.msMetadata);

                retVal[item.Key] = new GhMatchedMethodTemplate(lcItem, msItem);
            }

            return retVal;
        }

        /// <summary>
        /// Queues both halves of a pair without the identity check that UpdateDownloadMetadata
        /// does. They replace any cache entry of the same name as long as their files exist in the
        /// download folder.
        /// </summary>
        public void UpdateUnpackedMetadata(GhMatchedMethodTemplate pairedMetadata)
        {
            UpdateCachedMetadata(_cachedLcMethodMetadata, pairedMetadata.Lc, TemplateMethodType.Lc);
            UpdateCachedMetadata(_cachedMsMethodMetadata, pairedMetadata.Ms, TemplateMethodType.Ms);
        }

        /// <summary>
        /// Load the unpacked metadata instances
        /// </summary>
        public List<InstrumentMethodMetadata> GetUnpackedInstrumentMethodMetadata(string extractPath)
        {
            var retCollection = new List<InstrumentMethodMetadata>();

            // Both config file names are joined to the extract path, so the unpacked package must
            // hold the LC and MS files under the names the folder info gives.
            var lcMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(Path.Combine(extractPath, GatesheadFoldersInfo.GhLcMethodsConfigJson));
            var msMetadata = _methodConfigurationProvider.LoadTemplateMethodMetadata(Path.Combine(extractPath, GatesheadFoldersInfo.GhMsMethodsConfigJson));

            // A package is used only when both files yield entries. If one side is empty, the
            // result is empty even when the other side has entries.
            if (lcMetadata.Length == 0 || msMetadata.Length == 0)
            {
                return retCollection;
            }

            // LC entries come first in the result, then MS entries, each in file order.
            foreach (var item in lcMetadata)
            {
                retCollection.Add(ConvertToInstrumentMethodMetadata(item));
            }

            foreach (var item in msMetadata)
            {
                retCollection.Add(ConvertToInstrumentMethodMetadata(item));
            }

            return retCollection;
        }

        /// <summary>
        /// Adds the download to its card-model bucket only when no local entry matches it and it
        /// names a card model. The bucket list is created on first use.
        /// </summary>
        private void GroupMetadataByCardModel(List<TemplateMethodMetadata> localMethodMetadata, InstrumentMethodMetadata downloadMetadata,
            Dictionary<string, List<TemplateMethodMetadata>> metadataDict, TemplateMethodType methodType)
        {
            // No cancellation source is passed, so this scan cannot be stopped midway.
            var foundLocalMetadata = FoundMatchedMetadata(localMethodMetadata, downloadMetadata, methodType);
            if (!foundLocalMetadata && !string.IsNullOrWhiteSpace(downloadMetadata.CardModel))
            {
                if (metadataDict.TryGetValue(downloadMetadata.CardModel, out var matchedMetadata))
                {
                    matchedMetadata.Add(ConvertToTemplateMethodMetadata(downloadMetadata));
                }
                else
                {
                    metadataDict[downloadMetadata.CardModel] = new List<TemplateMethodMetadata> { ConvertToTemplateMethodMetadata(downloadMetadata) };
                }
            }
        }

        /// <summary>
        /// Turns a downloaded entry into a cache entry and queues its file, but only when the file
        /// name stays inside the download folder and the file exists. Rejected entries are logged
        /// and leave the cache and queue unchanged.
        /// </summary>
        private void UpdateCachedMetadata(List<TemplateMethodMetadata> cachedMetadata, InstrumentMethodMetadata downloadMetadata, TemplateMethodType methodType)
        {
            var newMetadata = ConvertToTemplateMethodMetadata(downloadMetadata);
            // TemplateMethodFullName already carries ".meth", so "Gradient60" is looked up as
            // "Gradient60.meth" in the session folder.
            var downloadedFileFullPath = Path.Combine(_downloadFolderFullPath, newMetadata.TemplateMethodFullName);

            // Example: with session folder "D:\dl\s1", a name of "..\x" resolves to
            // "D:\dl\x.meth". That is outside the folder, so the entry is rejected.
            if (!IsPathInsideFolder(_downloadFolderFullPath, downloadedFileFullPath))
            {
                _logger?.LogError($"Invalid downloaded method file name: {newMetadata.TemplateMethodFullName}");
                return;
            }

            // Metadata is cached only when its .meth file is really in the download folder. This
            // keeps the metadata files written at commit consistent with the files that get moved.
            // The new entry replaces any entry of the same file name, as Save matches them.
            if (File.Exists(downloadedFileFullPath))
            {
                cachedMetadata.RemoveAll(item => string.Compare(Path.GetFileNameWithoutExtension(item.TemplateMethodFullName),
                    Path.GetFileNameWithoutExtension(newMetadata.TemplateMethodFullName), StringComparison.OrdinalIgnoreCase) == 0);
                cachedMetadata.Add(newMetadata);
                // The queue is not deduplicated. A second entry with the same name adds another
                // TransferFile, which MoveMethodFiles skips because the downloaded file has
                // already gone.
                TransferFiles.Add(new TransferFile() { DownloadedFileFullPath = downloadedFileFullPath, FileName = newMetadata.TemplateMethodFullName, MethodType = methodType });
            }
            else
            {
                _logger?.LogError($"Missing downloaded method file: {downloadedFileFullPath}");
            }
        }

        /// <summary>
        /// Copies every field into the on-disk metadata form, turning null strings into empty
        /// strings and missing file versions into "0.0". The method name gains ".meth" and becomes
        /// a file name.
        /// </summary>
        private TemplateMethodMetadata ConvertToTemplateMethodMetadata(InstrumentMethodMetadata source)
        {
            return new TemplateMethodMetadata
            {
                AssetId = source.AssetId,
                TemplateMethodFullName = source.TemplateMethodName + ".meth",
                Description = source.Description ?? string.Empty,
                MethodDurationTime = source.MethodDurationTime,
                CRC = source.Crc,
                InstMethodType = source.InstMethodType ?? string.Empty,
                MethodRun = source.MethodRun ?? string.Empty,
                CardModel = source.CardModel ?? string.Empty,
                CardType = source.CardType ?? string.Empty,
                MsTemplateMethodFileVersion = source.MsTemplateMethodFileVersion ?? "0.0",
                MsFamily = source.MsFamily ?? string.Empty,
                MsModel = source.MsModel ?? string.Empty,
                ColumnLength = source.ColumnLength ?? string.Empty,
                ColumnDiameter = source.ColumnDiameter ?? string.Empty,
                ApplicationType = source.ApplicationType ?? string.Empty,
                ApplicationMode = source.ApplicationMode ?? string.Empty,
                MethodType = source.MethodType ?? string.Empty,
                IsFaimsConfigured = source.IsFaimsConfigured,
                LcTemplateMethodFileVersion = source.LcTemplateMethodFileVersion ?? "0.0",
                LcDriverId = source.LcDriverId ?? string.Empty,
                LcFlowRegime = source.LcFlowRegime ?? string.Empty,
                LcType = source.LcType ?? string.Empty,
                LcInjectionWorkflow = source.LcInjectionWorkflow ?? string.Empty,
                DisplayName = source.DisplayName ?? string.Empty
            };
        }

        private InstrumentMethodMetadata ConvertToInstrumentMethodMetadata(TemplateMethodMetadata source)
        {
            // Strips the extension to recover the method name, so "Gradient60.meth" becomes
            // "Gradient60"; a null full name gives an empty name.
            var templateMethodName = Path.GetFileNameWithoutExtension(source.TemplateMethodFullName) ?? string.Empty;
            // The constructor receives only the name, with nulls and defaults for the rest; the
            // initializer then sets the remaining fields.
            return new InstrumentMethodMetadata(null, null, null, null, templateMethodName, null, null, null, null, null, null, null, null,
                0d, null, null, null, false, null, null, null, null, null, null, false, default(DateTime), default(DateTime))
            {
                AssetId = source.AssetId,
                Description = source.Description ?? string.Empty,
                MethodDurationTime = source.MethodDurationTime,
                Crc = source.CRC,
                InstMethodType = source.InstMethodType ?? string.Empty,
                MethodRun = source.MethodRun ?? string.Empty,
                CardModel = source.CardModel ?? string.Empty,
                CardType = source.CardType ?? string.Empty,
                ColumnLength = source.ColumnLength ?? string.Empty,
                ColumnDiameter = source.ColumnDiameter ?? string.Empty,
                ApplicationType = source.ApplicationType ?? string.Empty,
                ApplicationMode = source.ApplicationMode ?? string.Empty,
                MethodType = source.MethodType ?? string.Empty,
                MsTemplateMethodFileVersion = source.MsTemplateMethodFileVersion ?? "0.0",
                MsFamily = source.MsFamily ?? string.Empty,
                MsModel = source.MsModel ?? string.Empty,
                IsFaimsConfigured = source.IsFaimsConfigured,
                LcTemplateMethodFileVersion = source.LcTemplateMethodFileVersion ?? "0.0",
                LcDriverId = source.LcDriverId ?? string.Empty,
                LcFlowRegime = source.LcFlowRegime ?? string.Empty,
                LcType = source.LcType ?? string.Empty,
                LcInjectionWorkflow = source.LcInjectionWorkflow ?? string.Empty,
                DisplayName = source.DisplayName ?? string.Empty
            };
        }

        /// <summary>
        /// Returns true at the first local entry whose shared fields and type-specific fields all
        /// equal the download's, and false for an empty list. A cancellation request ends the scan
        /// with OperationCanceledException.
        /// </summary>
        private bool FoundMatchedMetadata(List<TemplateMethodMetadata> localMetadata, InstrumentMethodMetadata downloadMetadata, TemplateMethodType methodType, CancellationTokenSource cts = null)
        {
            var retVal = false;
            // Null download fields become empty strings, but local fields are compared as stored.
            // string.Compare orders null before any string, so a null local field never equals an
            // empty download field.
            foreach (var localItem in localMetadata)
            {
                if (cts != null && cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cts.Token);
                }
                // Names are compared without extension and, like most text fields,
                // case-insensitively. Only the CRC is compared ordinally, so "ab12" and "AB12"
                // differ. The duration test holds only for exact equality, so 12.0 against
                // 12.0000001 counts as a difference.
                var instMethodMatch = string.Compare(downloadMetadata.TemplateMethodName ?? string.Empty, Path.GetFileNameWithoutExtension(localItem.TemplateMethodFullName), StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.Description ?? string.Empty, localItem.Description, StringComparison.OrdinalIgnoreCase) == 0 &&
                    Math.Abs(downloadMetadata.MethodDurationTime - localItem.MethodDurationTime) < double.Epsilon &&
                    string.Compare(downloadMetadata.ApplicationMode ?? string.Empty, localItem.ApplicationMode, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.ApplicationType ?? string.Empty, localItem.ApplicationType, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.MethodType ?? string.Empty, localItem.MethodType, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.Crc, localItem.CRC, StringComparison.Ordinal) == 0 &&
                    string.Compare(downloadMetadata.InstMethodType ?? string.Empty, localItem.InstMethodType, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.MethodRun ?? string.Empty, localItem.MethodRun, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.CardModel ?? string.Empty, localItem.CardModel, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.CardType ?? string.Empty, localItem.CardType, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.DisplayName ?? string.Empty, localItem.DisplayName, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.ColumnLength ?? string.Empty, localItem.ColumnLength, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(downloadMetadata.ColumnDiameter ?? string.Empty, localItem.ColumnDiameter, StringComparison.OrdinalIgnoreCase) == 0;

                bool lcMethodMatch;
                // LC-only fields are checked for LC and LcMs types, and MS-only fields for MS and
                // LcMs. The unchecked side counts as matching, so an MS entry never fails on LC
                // fields.
                if (methodType == TemplateMethodType.Lc || methodType == TemplateMethodType.LcMs)
                {
                    lcMethodMatch = string.Compare(downloadMetadata.LcTemplateMethodFileVersion ?? string.Empty, localItem.LcTemplateMethodFileVersion, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(downloadMetadata.LcDriverId ?? string.Empty, localItem.LcDriverId, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(downloadMetadata.LcFlowRegime ?? string.Empty, localItem.LcFlowRegime, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(downloadMetadata.LcType ?? string.Empty, localItem.LcType, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(downloadMetadata.LcInjectionWorkflow ?? string.Empty, localItem.LcInjectionWorkflow, StringComparison.OrdinalIgnoreCase) == 0;
                }
                else
                {
                    lcMethodMatch = true;
                }

                bool msMethodMatch;
                if (methodType == TemplateMethodType.Ms || methodType == TemplateMethodType.LcMs)
                {
                    msMethodMatch = string.Compare(downloadMetadata.MsTemplateMethodFileVersion ?? string.Empty, localItem.MsTemplateMethodFileVersion, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(downloadMetadata.MsFamily ?? string.Empty, localItem.MsFamily, StringComparison.OrdinalIgnoreCase) == 0 &&
                        string.Compare(downloadMetadata.MsModel ?? string.Empty, localItem.MsModel, StringComparison.OrdinalIgnoreCase) == 0 &&
                        downloadMetadata.IsFaimsConfigured == localItem.IsFaimsConfigured;
                }
                else
                {
                    msMethodMatch = true;
                }

                // All three results must hold, and the loop stops at the first full match.
                if (instMethodMatch && msMethodMatch && lcMethodMatch)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies both metadata files to ".Old" before overwriting them; these are the copies
        /// RollbackUpdatedMetadataFiles restores from. Each file is then written whole from its
        /// cache.
        /// </summary>
        private void UpdateMetadataFiles()
        {
            //archive the current metadata files
            GatesheadFoldersInfo.CopyFile(GatesheadFoldersInfo.LcConfigFileName, GatesheadFoldersInfo.LcConfigFileName + ArchiveFileExtension);
            GatesheadFoldersInfo.CopyFile(GatesheadFoldersInfo.MsConfigFileName, GatesheadFoldersInfo.MsConfigFileName + ArchiveFileExtension);
            // Both files are rewritten even when only one method type had queued files.
            MethodConfigurationProvider.WriteToFile(GatesheadFoldersInfo.LcConfigFileName, _cachedLcMethodMetadata);
            MethodConfigurationProvider.WriteToFile(GatesheadFoldersInfo.MsConfigFileName, _cachedMsMethodMetadata);
        }

        /// <summary>
        /// Moves queued files one by one in queue order. An entry is skipped when its type has no
        /// template folder, its name leaves the folder, or its downloaded file no longer exists.
        /// </summary>
        private void MoveMethodFiles()
        {
            foreach (var file in TransferFiles)
            {
                var dest = GetMethodFullPath(file);
                if (!string.IsNullOrWhiteSpace(dest) && File.Exists(file.DownloadedFileFullPath))
                {
                    // The file at the destination is renamed to ".Old" first, so File.Move does
                    // not meet an existing file and the old version can be put back.
                    GatesheadFoldersInfo.RenameFile(dest, dest + ArchiveFileExtension);
                    try
                    {
                        File.Move(file.DownloadedFileFullPath, dest);
                    }
                    catch
                    {
                        // Rollback skips this unflagged file, so its archived original is
                        // renamed back here and the live template stays in place.
                        GatesheadFoldersInfo.RenameFile(dest + ArchiveFileExtension, dest);
                        throw;
                    }

                    // Set only after a successful move, so rollback and cleanup never act on a
                    // file that is still in the download folder.
                    file.IsMoved = true;

                    //add auditing message when instrument method file moves from Download to Template folder
                    MoveMethodFileAuditing(dest);
                }
            }
        }

        /// <summary>
        /// Writes the audit event and file tracking records for a deployed method file
        /// </summary>
        private void MoveMethodFileAuditing(string dest)
        {
            // The fixed deploy message is what goes into the user-name argument of the audit
            // event.
            // The audit writes are not awaited, so a failure is only logged and never blocks or
            // undoes the deployment.
            AsyncUtilities.FireAndForget(_auditTrailManager.LogEventRecordAndCommit(MethodDeployAuditMessage, string.Empty, string.Empty),
                ex => _logger.LogError(ex, ErrorMessageContainer.ErrorMessageDictionary[200]));
            // Records the deployed destination path with a Created status, one record per moved
            // file.
            AsyncUtilities.FireAndForget(_auditTrailManager.LogFileTrackingAndCommit(dest, FileTrackingStatus.Created, ""),
                 ex => _logger.LogError(ex, ErrorMessageContainer.ErrorMessageDictionary[200]));
        }

        /// <summary>
        /// Maps a queued file to its template folder by type. LcMs and any other type give an empty
        /// string, which callers treat as "skip".
        /// </summary>
        private string GetMethodFullPath(TransferFile file)
        {
            string baseFolder;
            switch (file.MethodType)
            {
                case TemplateMethodType.Lc:
                    baseFolder = GatesheadFoldersInfo.LcTemplateMethodsPath;
                    break;

                case TemplateMethodType.Ms:
                    baseFolder = GatesheadFoldersInfo.MsTemplateMethodsPath;
                    break;

                default:
                    return string.Empty;
            }

            var fullPath = Path.Combine(baseFolder, file.FileName);
            // Returns empty for names that resolve outside the template folder, so such a file is
            // never moved, rolled back or cleaned up.
            if (!IsPathInsideFolder(baseFolder, fullPath))
            {
                _logger?.LogError($"Invalid template method file name: {file.FileName}");
                return string.Empty;
            }

            return fullPath;
        }

        /// <summary>
        /// Both paths are made absolute before comparison, and a blank base folder means the
        /// current directory.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string fullPath)
        {
            // Trailing separators are trimmed and exactly one is added, so "D:\t" and "D:\t\" both
            // become "D:\t\", and "D:\t2\a.meth" is not taken as inside "D:\t".
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The prefix test ignores case, so "D:\T\a.meth" counts as inside "D:\t".
            return Path.GetFullPath(fullPath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Undoes moves in queue order. Each flagged file goes back to its download path, and its
        /// ".Old" archive is renamed back to the template name.
        /// </summary>
        private void RollbackMovedMethodFiles()
        {
            foreach (var item in TransferFiles)
            {
                if (item != null && item.IsMoved)
                {
                    var destFileFullPath = GetMethodFullPath(item);
                    if (!string.IsNullOrWhiteSpace(destFileFullPath) && File.Exists(destFileFullPath))
                    {
                        // The file is moved out before the archive is renamed back, because the
                        // archive takes over the same name.
                        File.Move(destFileFullPath, item.DownloadedFileFullPath);
                        item.IsMoved = false;
                        GatesheadFoldersInfo.RenameFile(destFileFullPath + ArchiveFileExtension, destFileFullPath);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites both live metadata files with the ".Old" copies made by the last
        /// UpdateMetadataFiles.
        /// </summary>
        internal void RollbackUpdatedMetadataFiles()
        {
            GatesheadFoldersInfo.CopyFile(GatesheadFoldersInfo.LcConfigFileName + ArchiveFileExtension, GatesheadFoldersInfo.LcConfigFileName);
            GatesheadFoldersInfo.CopyFile(GatesheadFoldersInfo.MsConfigFileName + ArchiveFileExtension, GatesheadFoldersInfo.MsConfigFileName);
        }

        /// <summary>
        /// Runs after a successful commit. It deletes the ".Old" archive of each moved file and
        /// empties the queue, leaving the metadata archives on disk.
        /// </summary>
        private void FinalCleanup()
        {
            foreach (var item in TransferFiles)
            {
                if (item.IsMoved)
                {
                    // The path is computed the same way as in MoveMethodFiles, so this archive
                    // name matches the one renamed there.
                    var archiveFile = GetMethodFullPath(item) + ArchiveFileExtension;
                    GatesheadFoldersInfo.DeleteFile(archiveFile);
                }
            }
            TransferFiles.Clear();
        }

        /// <summary>
        /// monitoring info for each transfered method file (item) from download folder to method folder
        /// </summary>
        internal class TransferFile
        {
            /// <summary>
            /// Template file name with ".meth", joined to the type's template folder to form the
            /// destination.
            /// </summary>
            public string FileName { get; set; }
            /// <summary>
            /// Where the file waits in the session folder, and where rollback puts it back.
            /// </summary>
            public string DownloadedFileFullPath { get; set; }
            public TemplateMethodType MethodType { get; set; }
            /// <summary>
            /// True only between a successful move and the rollback or cleanup that follows.
            /// </summary>
            public bool IsMoved { get; set; }
        }
    }
}
