/*
 * Runs a two-step manual update of method templates from a zip file. GetMatchedLatestTemplates
 * clears any earlier session, extracts the zip into a new GUID-named folder under the download
 * base folder, reads the unpacked instrument method metadata and asks the template manager to pair
 * it with existing templates. StartLatestTemplatesUpdate then applies the caller's chosen pairs,
 * commits them and deletes the extracted folder whether or not that succeeds. Both steps share one
 * ManualSessionInfo, so the second call relies on the session id and extract path left by the
 * first. Failures are logged and rethrown as XcsIdException with codes 1400 to 1404.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManagement;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManual
{
    [Export(typeof(IMethodManualSession))]
    public sealed class MethodManualSession : IMethodManualSession
    {
        private readonly ILogger _logger;
        private readonly ITemplateMethodManager _templateMethodManager;
        private readonly GatesheadFolders _gatesheadFolders;
        private readonly ManualSessionInfo _manualSessionInfo;

        [ImportingConstructor]
        public MethodManualSession(ILoggerFactory loggerFactory, ITemplateMethodManager templateMethodManager)
        {
            _logger = loggerFactory?.CreateLogger(typeof(MethodManualSession).Namespace);
            _templateMethodManager = templateMethodManager;
            // The injected manager must be a TemplateMethodManager: the cast throws for any other
            // implementation, and a null manager leaves the folders null.
            _gatesheadFolders = ((TemplateMethodManager)_templateMethodManager)?.GatesheadFoldersInfo;
            // One session object lives as long as this instance and is reused through Initialize
            // and Reset rather than replaced.
            _manualSessionInfo = new ManualSessionInfo();
        }

        public async Task<Dictionary<string, GhMatchedMethodTemplate>> GetMatchedLatestTemplates(string zipFileName)
        {
            // Clears the extract folder and state of any earlier session before this one starts.
            Cleanup();
            if (string.IsNullOrWhiteSpace(zipFileName) || !File.Exists(zipFileName))
            {
                var errorMessage = ErrorMessageContainer.ErrorMessageDictionary[1401];
                _logger?.LogError("MethodManualSession.GetMatchedLatestTemplates - " + errorMessage);
                throw new XcsIdException(1401, errorMessage);
            }

            try
            {
                var sessionInfo = await UnpackMethodTemplates(zipFileName).ConfigureAwait(false);
                sessionInfo.InstrumentMethodMetadata =
                    _templateMethodManager.GetUnpackedInstrumentMethodMetadata(sessionInfo.ExtractPath);
                // No metadata gives an empty result; the extracted folder stays until the next
                // Cleanup.
                if (sessionInfo.InstrumentMethodMetadata.Count == 0)
                {
                    return new Dictionary<string, GhMatchedMethodTemplate>(); // empty structure, ok
                }

                return _templateMethodManager.PairingDownloadedMethodMetadata(
                    sessionInfo.InstrumentMethodMetadata.ToArray());
            }
            catch (Exception e)
            {
                // Any failure in unpacking, reading or pairing removes the partial extraction; the
                // original exception is logged and replaced by code 1403 with the zip name
                // formatted in.
                Cleanup();
                _logger?.LogError(e, "MethodManualSession.GetMatchedLatestTemplates");
                var errorMessage = string.Format(ErrorMessageContainer.ErrorMessageDictionary[1403], zipFileName);
                _logger?.LogError("MethodManualSession.GetMatchedLatestTemplates - " + errorMessage);
                throw new XcsIdException(1403, errorMessage);
            }
        }

        public async Task StartLatestTemplatesUpdate(Dictionary<string, GhMatchedMethodTemplate> selectedTemplatePairs)
        {
            try
            {
                // Checked inside the try so the finally still clears the session when the
                // selection is null or empty.
                if (selectedTemplatePairs == null || selectedTemplatePairs.Count == 0)
                {
                    var errorMessage = ErrorMessageContainer.ErrorMessageDictionary[1400];
                    _logger?.LogError("MethodManualSession.StartLatestTemplatesUpdate - " + errorMessage);
                    throw new XcsIdException(1400, errorMessage);
                }

                await ConsolidateMethodTemplates(selectedTemplatePairs).ConfigureAwait(false);
            }
            finally
            {
                // Runs after success and failure alike, so a retry has to unpack again through
                // GetMatchedLatestTemplates.
                Cleanup();
            }
        }

        #region Internal

        internal Task<ManualSessionInfo> UnpackMethodTemplates(string zipFileName)
        {
            // The "D" format gives the hyphenated 36-character form, used as a folder name unique
            // to this session.
            var sessionId = Guid.NewGuid().ToString("D");
            var destPath =
                _templateMethodManager.CreateDestinationFolder(_gatesheadFolders.GhMethodDownloadBaseFolder, sessionId);
            _manualSessionInfo.Initialize(sessionId, zipFileName, destPath);

            _logger?.LogInformation("MethodUnpackSession.UnpackMethodTemplates: zip file name [" +
                                    _manualSessionInfo.ZipFileName + "]");
            _logger?.LogInformation("MethodUnpackSession.UnpackMethodTemplates: extract path [" +
                                    _manualSessionInfo.ExtractPath + "]");

            // Extraction is synchronous and throws if a target file already exists, which the
            // fresh GUID folder avoids; the result is wrapped in a completed task.
            ZipFile.ExtractToDirectory(_manualSessionInfo.ZipFileName, _manualSessionInfo.ExtractPath);
            return Task.FromResult(_manualSessionInfo);
        }

        internal ManualSessionInfo GetSessionInfo()
        {
            // Returns the shared live instance, so later Reset calls affect what the caller holds.
            return _manualSessionInfo;
        }

        #endregion

        #region Private

        private Task ConsolidateMethodTemplates(Dictionary<string, GhMatchedMethodTemplate> selectedTemplatePairs)
        {
            // Passes the current session id so the manager works on the session that was unpacked.
            _templateMethodManager.Initialize(false, _gatesheadFolders.GhMethodDownloadBaseFolder,
                _manualSessionInfo.SessionId, null);

            try
            {
                foreach (var latestMatch in selectedTemplatePairs)
                {
                    _templateMethodManager.UpdateUnpackedMetadata(latestMatch.Value);
                }
            }
            catch (Exception e)
            {
                // Only the message of an update failure is kept; it becomes code 1402 and the
                // commit is never attempted.
                _logger?.LogError("TemplateMethodManager.UpdateUnpackedMetadata - " + e.Message);
                var errorMessage = ErrorMessageContainer.ErrorMessageDictionary[1402];
                _logger?.LogError("TemplateMethodManager.ConsolidateMethodTemplates - " + errorMessage);
                throw new XcsIdException(1402, errorMessage);
            }

            try
            {
                // Commit runs only after every selected pair has been updated; a failure here
                // becomes code 1404 and the original exception is not logged.
                _templateMethodManager.CommitUpdate();
            }
            catch (Exception)
            {
                var errorMessage = ErrorMessageContainer.ErrorMessageDictionary[1404];
                _logger?.LogError("MethodManualSession.ConsolidateMethodTemplates - " + errorMessage);
                throw new XcsIdException(1404, errorMessage);
            }

            // All the work above is synchronous, so a completed task is returned.
            return Task.CompletedTask;
        }

        private void Cleanup()
        {
            _templateMethodManager.DeleteDestinationFolder(_manualSessionInfo.ExtractPath);
            _manualSessionInfo.Reset();
        }

        #endregion
    }
}
