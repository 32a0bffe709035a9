/*
 * Runs one method download session at a time through an agent service. StartDownloadSession turns
 * matched templates into a metadata list and starts DownloadTask in the background. DownloadTask
 * creates a staging folder, downloads the method files into it, passes the metadata to the
 * template manager, then marks the session Completed. All state sits in one SessionInfo, and
 * start, cancel, retry and status reads run under a one-slot semaphore. A failure sets Error but
 * keeps SubState and MetadataIndex, so RetryDownloadSession resumes from there. Progress, error,
 * cancel and completion go out as events through the injected subject.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Events;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodDownload;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models.Server;
using Brimerel.Xcalibur.Service.Utilities;
using Brimerel.Xcalibur.Service.Utilities.Net;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    /// <summary>
    /// Exported through MEF as IMethodDownloadSession; the importing constructor takes a logger
    /// factory, the event subject and an optional template manager.
    /// </summary>
    [Export(typeof(IMethodDownloadSession))]
    public sealed class MethodDownloadSession : IMethodDownloadSession
    {
        #region SessionInfo

        /// <summary>
        /// Mutable state of the single session, shared by the public methods and the background
        /// DownloadTask. SubState and MetadataIndex together mark where a retry resumes, and
        /// IsResume tells DownloadTask to honour them instead of starting over.
        /// </summary>
        internal class SessionInfo
        {
            public GhMethodDownloadSessionState State { get; set; }
            public string SessionId { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Replaced on each start and retry; DownloadMethods and ConsolidateDownloadMethods
            /// poll it between entries.
            /// </summary>
            public CancellationTokenSource CancelTokenSource { get; set; }
            public DateTime LastCompletedDateTime { get; set; }
            /// <summary>
            /// Holds two entries per matched template, its Lc then its Ms, so three templates give
            /// six entries; the progress step size is derived from its length.
            /// </summary>
            public InstrumentMethodMetadata[] MetadataList { get; set; }
            /// <summary>
            /// Index of the entry DownloadMethods is working on. After an exception it still points
            /// at the failed entry, so a retry downloads that entry again.
            /// </summary>
            public int MetadataIndex { get; set; }
            /// <summary>
            /// Phase DownloadTask last entered; it is kept on failure so a retry skips the phases
            /// already finished.
            /// </summary>
            public DownloadingSubState SubState { get; set; }
            /// <summary>
            /// Running percentage from 0 to 100, built up in equal steps by both phases.
            /// </summary>
            public double ProgressPercentage { get; set; }
            public bool IsResume { get; set; }
            /// <summary>
            /// Scenario switch read by DownloadMethods for each non-deleted entry. With -1 it fails
            /// once more than two files were counted, with 1 it fails on the first file, and with 2
            /// or more it waits that many seconds before each file.
            /// </summary>
            public int Demo { get; set; }
            /// <summary>
            /// Count of non-deleted entries reached by DownloadMethods; it is reset only on a fresh
            /// download, not on a retry.
            /// </summary>
            public int CompletedDownloadCount { get; set; }
        }

        /// <summary>
        /// Phases of DownloadTask in the order it runs them; the session stores the current one so
        /// a retry can resume.
        /// </summary>
        internal enum DownloadingSubState
        {
            CreateDestinationFolder = 0,
            DownloadingMethods = 2,
            UpdatingLocalTemplates = 3,
            Completed = 4
        }

        #endregion

        #region Constructor

        /// <summary>
        ///     Constructor
        /// </summary>
        [ImportingConstructor]
        public MethodDownloadSession(ILoggerFactory loggerFactory,
            ISubjectWrapper<GhMethodDownloadSessionEventArgsBase> methodDownloadSessionSubject,
            ITemplateMethodManager templateMethodManager = null)
        {
            // The logger is optional; every log call uses ?. so a null factory only silences
            // logging.
            _logger = loggerFactory?.CreateLogger(GetType().Namespace);
            // The route constants in the data members are resolved against this client's base
            // address.
            _restClient = new SimpleApiRestClient(AgentServiceAddress);
            // One slot, used as the lock around the state checks and transitions of the public
            // methods and around the task's final transitions.
            _semaphore = new SemaphoreSlim(1, 1);
            _sessionInfo = new SessionInfo
            {
                State = GhMethodDownloadSessionState.Idle,
                SessionId = string.Empty,
                Message = string.Empty,
                CancelTokenSource = null
            };
            _methodDownloadSessionSubject = methodDownloadSessionSubject;
            _templateMethodManager = templateMethodManager;
            _ghFolders = new GatesheadFolders(_logger);
        }

        #endregion
        #region Public Methods

        /// <summary>
        ///     Get current status of the Method Download Session
        /// </summary>
        public async Task<GhMethodDownloadSessionStatus> GetStatus()
        {
            // State, id and message are copied under the semaphore, so a caller never sees the id
            // of one session paired with the state of another.
            return await AsyncUtilities.CriticalSection(_semaphore, () => new GhMethodDownloadSessionStatus
            {
                State = _sessionInfo.State,
                SessionId = _sessionInfo.SessionId,
                Message = _sessionInfo.Message
            });
        }

        /// <summary>
        ///     Triggers the Method Download Session to start
        /// </summary>
        public async Task<string> StartDownloadSession(Dictionary<string, GhMatchedMethodTemplate> templatePairs)
        {
            // Checked before the semaphore is taken, so an empty request fails without touching
            // session state.
            if (templatePairs.Count == 0)
            {
                // Should never get here
                string message = ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_No_Template_List];
                _logger?.LogError(nameof(MethodDownloadSession) + "." + nameof(StartDownloadSession) + " - " + message);
                throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_No_Template_List, message);
            }

            return await AsyncUtilities.CriticalSection(_semaphore, () =>
            {
                // A session in Error must be retried or cancelled first, and a cancelling one
                // must end; only Idle or Completed states allow a fresh start.
                if (_sessionInfo.State == GhMethodDownloadSessionState.Error
                    || _sessionInfo.State == GhMethodDownloadSessionState.Downloading
                    || _sessionInfo.State == GhMethodDownloadSessionState.Cancelling)
                {
                    string message = string.Format("State {0} : {1}", _sessionInfo.State,
                        ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Cannot_Be_Started]);
                    _logger?.LogError(nameof(MethodDownloadSession) + "." + nameof(StartDownloadSession) + " - " + message);
                    throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Cannot_Be_Started, message);
                }

                // Assigns a new session id and token source before the task is launched, since
                // both DownloadTask and the returned value read them.
                SetStatusToDownloading();

                // Build metadata list from templates
                List<InstrumentMethodMetadata> list = new List<InstrumentMethodMetadata>();
                // Every template contributes both its Lc and its Ms metadata, so the list holds
                // twice as many entries as there are templates.
                foreach (GhMatchedMethodTemplate template in templatePairs.Values)
                {
                    list.Add(template.Lc);
                    list.Add(template.Ms);
                }

                _sessionInfo.MetadataList = list.ToArray();

                // Not awaited: the id is returned while the download runs. The token only stops
                // the task from starting if it is already cancelled, and DownloadTask polls it
                // itself.
                Task.Run(DownloadTask, _sessionInfo.CancelTokenSource.Token);

                return _sessionInfo.SessionId;
            });
        }

        /// <summary>
        ///     Requests the currently executing session to be cancelled or if there is no session in progress, puts the
        ///     backing service into the ready state
        /// </summary>
        /// <param name="sessionId">Optional session Id. When supplied, will be matched against the currently active session</param>
        public async Task CancelDownloadSession(string sessionId = null)
        {
            await AsyncUtilities.CriticalSection(_semaphore, () =>
            {
                // A cancel already under way is left to the background task, which resets the
                // session to Idle when it reaches its cancel check.
                if (_sessionInfo.State == GhMethodDownloadSessionState.Cancelling)
                {
                    return;
                }

                if (sessionId != null && _sessionInfo.State != GhMethodDownloadSessionState.Idle
                    && string.Compare(sessionId, _sessionInfo.SessionId, StringComparison.Ordinal) != 0)
                {
                    string message = string.Format(ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_SessionId_Does_Not_Match],
                        sessionId, _sessionInfo.SessionId);
                    _logger?.LogError(nameof(MethodDownloadSession) + "." + nameof(CancelDownloadSession) + " - " + message);
                }

                // A running download is only signalled here. State stays Cancelling until
                // DownloadTask reaches its cancel check, resets to Idle and raises the cancelled
                // event.
                if (_sessionInfo.State == GhMethodDownloadSessionState.Downloading)
                {
                    _sessionInfo.State = GhMethodDownloadSessionState.Cancelling;
                    _sessionInfo.CancelTokenSource.Cancel();
                }
                else
                {
                    // Any other state, such as Error or Completed, has no task running. The
                    // session is therefore cleared at once, including its staging folder.
                    ResetToIdle();
                }
            });
        }

        /// <summary>
        /// Takes effect on the next entry DownloadMethods handles, even in a session that is
        /// already running.
        /// </summary>
        public Task SetDemoScenario(int demo)
        {
            _sessionInfo.Demo = demo;
            return Task.CompletedTask;
        }

        /// <summary>
        ///     Gets list of detected matched template method pairs
        /// </summary>
        public async Task<Dictionary<string, GhMatchedMethodTemplate>> GetDetectedMatchedLatestTemplate()
        {
            // Throws MethodDownloadSessionException before any metadata request when the agent
            // reports that cloud connection is not allowed.
            await CheckAgentServiceCloudConnectAllow();

            // Kept apart from the session's metadata list, which a running or retried download
            // reads; a later StartDownloadSession builds its own list from the templates.
            InstrumentMethodMetadata[] metadataList = await _restClient.PostAsyncMethod<InstrumentMethodMetadata[]>(RouteGetMetadataList,
                "Get Method Metadata list", new {});

            // An empty list skips pairing and yields an empty dictionary.
            if (metadataList.Length == 0)
            {
                return new Dictionary<string, GhMatchedMethodTemplate>();
            }

            return MatchMethodTemplates(metadataList);
        }

        private Dictionary<string, GhMatchedMethodTemplate> MatchMethodTemplates(InstrumentMethodMetadata[] metaData)
        {
            // The pairing is done entirely by the template manager, so the keys and pairs of the
            // result come from it.
            return _templateMethodManager.PairingDownloadedMethodMetadata(metaData);
        }

        /// <summary>
        ///     Requests that the download session is retried
        /// </summary>
        /// <param name="sessionId">Session Id of the download session</param>
        public async Task RetryDownloadSession(string sessionId)
        {
            await AsyncUtilities.CriticalSection(_semaphore, () =>
            {
                // Only a failed session can be retried; every state other than Error is refused.
                if (_sessionInfo.State != GhMethodDownloadSessionState.Error)
                {
                    string message = string.Format(ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Cannot_Be_Resumed], _sessionInfo.State);
                    _logger?.LogError(nameof(MethodDownloadSession) + "." + nameof(RetryDownloadSession) + " - " + message);
                    throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Cannot_Be_Resumed, message);
                }

                // Unlike cancel, a retry requires the id to match the active one exactly (ordinal
                // comparison) and throws otherwise.
                if (string.Compare(sessionId, _sessionInfo.SessionId, StringComparison.Ordinal) != 0)
                {
                    string message = string.Format(ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Session_Does_Not_Match],
                        _sessionInfo.State, sessionId, _sessionInfo.SessionId);
                    _logger?.LogError(nameof(MethodDownloadSession) + "." + nameof(RetryDownloadSession) + " - " + message);
                    throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Session_Does_Not_Match, message);
                }

                // The old token source may be cancelled, so a new one is made; IsResume makes
                // DownloadTask continue from SubState and MetadataIndex. The session is
                // downloading again, so a second retry is refused and a cancel waits for the task.
                _sessionInfo.CancelTokenSource = new CancellationTokenSource();
                _sessionInfo.IsResume = true;
                _sessionInfo.State = GhMethodDownloadSessionState.Downloading;
                Task.Run(DownloadTask, _sessionInfo.CancelTokenSource.Token);

                return true;
            });
        }

        #endregion
        #region Unit Test Methods
        /// <summary>
        /// Test hooks that swap the rest client, the session state or the template manager after
        /// construction.
        /// </summary>
        internal void UnitTestSetup(ISimpleApiRestClient restClient)
        {
            _restClient = restClient;
        }

        internal void UnitTestSetSessionInfo(SessionInfo sessionInfo)
        {
            _sessionInfo = sessionInfo;
        }

        internal void UnitTestSetTemplateMethodManager(ITemplateMethodManager templateMethodManager)
        {
            _templateMethodManager = templateMethodManager;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Must run under the semaphore. The folder is deleted before SessionId is cleared because
        /// its path is built from that id.
        /// </summary>
        private void ResetToIdle()
        {
            // Cleanup method download session staging folder
            _templateMethodManager.DeleteDestinationFolder(Path.Combine(_ghFolders.GhMethodDownloadBaseFolder, _sessionInfo.SessionId));

            _sessionInfo.State = GhMethodDownloadSessionState.Idle;
            _sessionInfo.SessionId = string.Empty;
            _sessionInfo.Message = string.Empty;
            _sessionInfo.MetadataIndex = 0;
            _sessionInfo.IsResume = false;
        }

        /// <summary>
        /// Runs the three phases in order, each guarded so that a resumed session skips the phases
        /// before its stored SubState. The first phase that runs clears IsResume, so every later
        /// phase runs in full. For example, a failure while downloading entry 3 leaves SubState at
        /// DownloadingMethods and MetadataIndex at 3. A retry then skips folder creation, downloads
        /// from entry 3 onward with isResume true, and consolidates with isResume false.
        /// </summary>
        private async Task DownloadTask()
        {
            try
            {
                if (!_sessionInfo.IsResume
                    || _sessionInfo.SubState == DownloadingSubState.CreateDestinationFolder)
                {
                    _sessionInfo.IsResume = false;
                    _sessionInfo.SubState = DownloadingSubState.CreateDestinationFolder;
                    // Creates a staging folder named after the session id under the download base
                    // folder; both later phases work inside it.
                    _templateMethodManager.CreateDestinationFolder(_ghFolders.GhMethodDownloadBaseFolder, _sessionInfo.SessionId);
                }

                // An empty list skips both phases and goes straight to the cancel check and
                // completion.
                if (_sessionInfo.MetadataList.Length != 0)
                {
                    // Each phase covers half of the progress. With 6 entries each step is
                    // 0.5/6*100 ≈ 8.33, so downloading ends near 50 and consolidating near 100.
                    double percentageIncrement = (0.5 / _sessionInfo.MetadataList.Length) * 100.0;

                    if (!_sessionInfo.IsResume
                        || _sessionInfo.SubState == DownloadingSubState.DownloadingMethods)
                    {
                        // The flag is read before it is cleared, so only this phase resumes and
                        // the next one starts from scratch.
                        bool isResume = _sessionInfo.IsResume;
                        _sessionInfo.IsResume = false;
                        _sessionInfo.SubState = DownloadingSubState.DownloadingMethods;
                        await DownloadMethods(isResume, percentageIncrement);
                    }

                    if (!_sessionInfo.IsResume
                        || _sessionInfo.SubState == DownloadingSubState.UpdatingLocalTemplates)
                    {
                        bool isResume = _sessionInfo.IsResume;
                        _sessionInfo.IsResume = false;
                        _sessionInfo.SubState = DownloadingSubState.UpdatingLocalTemplates;
                        await ConsolidateDownloadMethods(isResume, percentageIncrement);
                    }
                }

                // Check if request to cancel was made
                if (_sessionInfo.CancelTokenSource.IsCancellationRequested)
                {
                    // ResetToIdle clears SessionId, so the cancelled session's id is kept for the event.
                    var cancelledSessionId = _sessionInfo.SessionId;
                    await AsyncUtilities.CriticalSection(_semaphore, ResetToIdle);
                    _methodDownloadSessionSubject?.RaiseEvent(
                        new GhMethodDownloadSessionCancelledEventArgs(cancelledSessionId));
                    return;
                }

                // Done
                _sessionInfo.IsResume = false;
                // Set to exactly 100, whatever the summed steps reached.
                _sessionInfo.ProgressPercentage = 100.0;
                _methodDownloadSessionSubject?.RaiseEvent(
                    new GhMethodDownloadSessionProgressEventArgs(_sessionInfo.SessionId, _sessionInfo.ProgressPercentage));

                _sessionInfo.SubState = DownloadingSubState.Completed;

                // Final transition under the semaphore: the staging folder is removed and the
                // local completion time becomes the status message, as long date then long time.
                await AsyncUtilities.CriticalSection(_semaphore, () =>
                {
                    // Cleanup method download session staging folder
                    _templateMethodManager.DeleteDestinationFolder(Path.Combine(_ghFolders.GhMethodDownloadBaseFolder, _sessionInfo.SessionId));
                    _sessionInfo.State = GhMethodDownloadSessionState.Completed;
                    _sessionInfo.LastCompletedDateTime = DateTime.Now;
                    _sessionInfo.Message = _sessionInfo.LastCompletedDateTime.ToLongDateString() + " " +
                                           _sessionInfo.LastCompletedDateTime.ToLongTimeString();
                });

                // Raised after the lock is released. SessionId is still set here because Completed
                // keeps it until a reset or a new start.
                _methodDownloadSessionSubject?.RaiseEvent(
                    new GhMethodDownloadSessionCompletedEventArgs(_sessionInfo.SessionId, _sessionInfo.LastCompletedDateTime));
            }
            catch (XcsWebClientException xcsEx)
            {
                // Web client errors carry their text in ErrorMessage rather than Message. Either
                // way SubState and MetadataIndex stay as they were, ready for a retry.
                await SetStatusToError(nameof(MethodDownloadSession) + "." + nameof(DownloadTask), xcsEx.ErrorMessage);
            }
            catch (Exception ex)
            {
                await SetStatusToError(nameof(MethodDownloadSession) + "." + nameof(DownloadTask), ex.Message);
            }
        }

        /// <summary>
        /// Queried before the metadata listing and again before each file download, so a connection
        /// that stops being allowed mid-session fails the current file.
        /// </summary>
        private async Task CheckAgentServiceCloudConnectAllow()
        {
            AgentServiceStatus currentAgentServiceStatus = await _restClient.GetAsyncMethod<AgentServiceStatus>(
                RouteGetAgentServiceStatus, "Get Agent Service Status");

            if (!currentAgentServiceStatus.IsCloudConnectAllowed)
            {
                throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Server_Not_Allowed,
                    ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Server_Not_Allowed]);
            }
        }

        private async Task<DirectDownloadResponse> GetDownloadInformation(string assetId)
        {
            DownloadUrlDetail request = new DownloadUrlDetail
            {
                AssetId = assetId
            };

            try
            {
                return await _restClient.PostAsyncMethod<DirectDownloadResponse>(RouteGetSignedUrl,
                    "Get Signed Url", request);
            }
            catch (Exception ex)
            {
                // Any failure is rewrapped with the download-URL error code and keeps the original
                // as the inner exception; the session message then shows the rewrapped text.
                throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Fail_Get_Download_Url,
                        ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Fail_Get_Download_Url],
                        ex);
            }
        }

        private async Task DownloadMethods(bool isResume, double percentageIncrement)
        {
            if (_sessionInfo.MetadataList == null || _sessionInfo.MetadataList.Length == 0)
            {
                await Task.CompletedTask;
                return;
            }

            int startingIndex;
            // A resume keeps the progress and count built up so far and restarts at the stored
            // index, which is the entry that failed.
            if (isResume)
            {
                startingIndex = _sessionInfo.MetadataIndex;
            }
            else
            {
                startingIndex = 0;
                _sessionInfo.ProgressPercentage = 0.0;
                _sessionInfo.CompletedDownloadCount = 0;
            }

            // The loop variable is the session field itself, so an exception leaves the failed
            // entry's index in place for a retry.
            for (_sessionInfo.MetadataIndex = startingIndex;
                 _sessionInfo.MetadataIndex < _sessionInfo.MetadataList.Length;
                 _sessionInfo.MetadataIndex++)
            {
                // Cancellation is checked only between entries, so a file already being copied is
                // finished first.
                if (_sessionInfo.CancelTokenSource.IsCancellationRequested)
                {
                    break;
                }

                InstrumentMethodMetadata metadata = _sessionInfo.MetadataList[_sessionInfo.MetadataIndex];
                // Deleted entries are not downloaded but still advance progress below, so the
                // phase reaches its half either way.
                if (!metadata.Deleted)
                {
                    _sessionInfo.CompletedDownloadCount++;
                    // Example with Demo -1: the third non-deleted entry brings the count to 3,
                    // which throws and sends the session to Error.
                    switch (_sessionInfo.Demo)
                    {
                        case -1:
                            if (_sessionInfo.CompletedDownloadCount > 2)
                            {
                                throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Demo_Error,
                                    ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Demo_Error]);
                            }
                            break;
                        case 1:
                            throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Demo_Error,
                                ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Demo_Error]);
                        default:
                            if (_sessionInfo.Demo >= 2)
                            {
                                await Task.Delay(_sessionInfo.Demo * 1000);
                            }
                            break;
                    }

                    await CheckAgentServiceCloudConnectAllow();

                    DirectDownloadResponse downloadUrl = await GetDownloadInformation(metadata.AssetId);

                    // The file is fetched from the signed URL returned for the asset; a null
                    // stream counts as a failed download.
                    Stream stream = await _restClient.GetFileStream(downloadUrl.PresignedUrl);

                    if (stream == null)
                    {
                        throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Fail_Download,
                            ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Fail_Download]);
                    }

                    // The file name comes from the metadata, so the resolved path must stay inside
                    // the session folder. Otherwise the stream is closed and the download fails.
                    string sessionFolder = Path.Combine(_ghFolders.GhMethodDownloadBaseFolder, _sessionInfo.SessionId);
                    string fileFullPath = Path.Combine(sessionFolder, metadata.TemplateMethodName + ".meth");
                    if (!IsPathInsideFolder(sessionFolder, fileFullPath))
                    {
                        stream.Close();
                        throw new MethodDownloadSessionException((int)ErrorCode.MethodDownload_Fail_Download,
                            ErrorMessageContainer.ErrorMessageDictionary[(int)ErrorCode.MethodDownload_Fail_Download]);
                    }

                    // File.Create overwrites any existing file, so a retried entry replaces
                    // whatever an earlier attempt wrote; the source is rewound before copying.
                    using (stream)
                    using (FileStream fileStream = File.Create(fileFullPath))
                    {
                        stream.Seek(0L, SeekOrigin.Begin);
                        stream.CopyTo(fileStream);
                        stream.Close();
                    }
                }

                // Message carries the running percentage in invariant format, for example 12.5
                // after the first of four entries.
                _sessionInfo.ProgressPercentage += percentageIncrement;
                _sessionInfo.Message = _sessionInfo.ProgressPercentage.ToString(CultureInfo.InvariantCulture);
                _methodDownloadSessionSubject?.RaiseEvent(
                    new GhMethodDownloadSessionProgressEventArgs(_sessionInfo.SessionId, _sessionInfo.ProgressPercentage));
            }
        }

        /// <summary>
        /// Compares full paths after normalizing them, ignoring case. The added trailing separator
        /// keeps a sibling folder such as abc2 from passing as inside abc. A path equal to the
        /// folder itself fails. For example, C:\dl\abc\m.meth passes, while C:\dl\abc\..\x.meth
        /// resolves to C:\dl\x.meth and fails.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(folder);
            if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Initialize receives the resume flag, the staging location and the token source before
        /// any entry is handed over. CommitUpdate runs once after the loop.
        /// </summary>
        private async Task ConsolidateDownloadMethods(bool isResume, double percentageIncrement)
        {
            if (_sessionInfo.MetadataList == null || _sessionInfo.MetadataList.Length == 0)
            {
                await Task.CompletedTask;
                return;
            }

            CancellationTokenSource cts = _sessionInfo.CancelTokenSource;
            _templateMethodManager.Initialize(isResume, _ghFolders.GhMethodDownloadBaseFolder, _sessionInfo.SessionId, cts);

            foreach (InstrumentMethodMetadata metadata in _sessionInfo.MetadataList)
            {
                if (cts.IsCancellationRequested)
                {
                    break;
                }

                if (!metadata.Deleted)
                {
                    _templateMethodManager.UpdateDownloadMetadata(metadata);
                }

                // Progress advances for every entry, deleted or not, by the step size worked out
                // in DownloadTask.
                _sessionInfo.ProgressPercentage += percentageIncrement;
                _methodDownloadSessionSubject?.RaiseEvent(
                    new GhMethodDownloadSessionProgressEventArgs(_sessionInfo.SessionId, _sessionInfo.ProgressPercentage));
            }

            _templateMethodManager.CommitUpdate();
        }

        /// <summary>
        /// SessionId is kept so a retry or cancel can name this session; the error event is raised
        /// while the semaphore is held.
        /// </summary>
        private async Task SetStatusToError(string messagePrefix, string errorMessage)
        {
            await AsyncUtilities.CriticalSection(_semaphore, () =>
            {
                _sessionInfo.State = GhMethodDownloadSessionState.Error;
                _sessionInfo.Message = errorMessage;
                _logger?.LogError(messagePrefix + " - " + errorMessage);
                _methodDownloadSessionSubject?.RaiseEvent(
                    new GhMethodDownloadSessionErrorEventArgs(_sessionInfo.SessionId, _sessionInfo.Message));
            });
        }

        /// <summary>
        /// Called under the semaphore by StartDownloadSession. The new token source replaces any
        /// earlier, possibly cancelled, one, and SubState and the index reset so DownloadTask
        /// starts from folder creation.
        /// </summary>
        private void SetStatusToDownloading()
        {
            _sessionInfo.State = GhMethodDownloadSessionState.Downloading;
            _sessionInfo.SessionId = Guid.NewGuid().ToString();
            _sessionInfo.Message = string.Empty;
            _sessionInfo.CancelTokenSource = new CancellationTokenSource();
            _sessionInfo.MetadataIndex = 0;
            _sessionInfo.SubState = DownloadingSubState.CreateDestinationFolder;
            _sessionInfo.IsResume = false;
        }



        #endregion

        #region Data members

        /// <summary>
        /// Base address of the agent service; the routes below are relative to it.
        /// </summary>
        private const string AgentServiceAddress = "http://localhost:42827";
        private const string RouteGetMetadataList = "agent/extapi/gh/methods/allmethods";
        private const string RouteGetSignedUrl = "agent/extapi/gh/filetransfer/downloadUrl";
        private const string RouteGetAgentServiceStatus = "agent/general/agentservicestatus";

        private readonly ILogger _logger;
        private ITemplateMethodManager _templateMethodManager;
        private ISimpleApiRestClient _restClient;
        private SemaphoreSlim _semaphore;
        /// <summary>
        /// Mutated in place by the session; it is replaced only through the unit test hook.
        /// </summary>
        private SessionInfo _sessionInfo;
        private readonly ISubjectWrapper<GhMethodDownloadSessionEventArgsBase> _methodDownloadSessionSubject;
        /// <summary>
        /// Supplies the download base folder under which each session's staging folder is made.
        /// </summary>
        private GatesheadFolders _ghFolders;

        #endregion

    }
}
