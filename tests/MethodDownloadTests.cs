using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Events;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;
using Brimerel.Xcalibur.Service.Host.AgentService;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using Brimerel.Xcalibur.Service.Utilities;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Tests
{
    /// <summary>
    /// Downloads through the agent service stand-in, which serves a folder of this test.
    /// </summary>
    public class MethodDownloadTests : ModuleTestBase
    {
        /// <summary>
        /// Holds the folder the agent app serves: its status.json, its methods.json and the
        /// template files those name.
        /// </summary>
        private readonly string _agentFolder;
        private readonly WebApplication _agent;
        /// <summary>
        /// Filled from the event subscription, which can run on the session's thread, so every read
        /// and write takes a lock on the list.
        /// </summary>
        private readonly List<GhMethodDownloadSessionEventArgsBase> _events = new List<GhMethodDownloadSessionEventArgsBase>();

        public MethodDownloadTests()
        {
            // Sits under the test's folder, so the base class's Dispose removes it with everything
            // else.
            _agentFolder = Directory.CreateDirectory(Path.Combine(Folder, "agent")).FullName;
            // Detection is refused unless the agent allows a cloud connection, so every test
            // starts allowed.
            WriteAgentStatus(true);
            // By default the agent offers one 30-minute LC and MS pair, with asset ids "lc30.meth"
            // and "ms30.meth".
            WriteAgentMethods(Download(LcMetadata("lc30.meth"), "lc30"), Download(MsMetadata("ms30.meth"), "ms30"));
            // The asset ids name these files in the agent folder, each holding one device.
            WriteMethod("agent/lc30.meth", "LC");
            WriteMethod("agent/ms30.meth", "MS");
            // Tests rewrite methods.json and status.json after the app has started and expect the
            // next request to see them.
            _agent = AgentServiceApp.Create(_agentFolder);
            // A constructor cannot await, so it blocks until the agent listens, before any test
            // detects.
            _agent.StartAsync().GetAwaiter().GetResult();
            // Subscribed before any session starts, so no event of a test is missed.
            Resolve<ISubjectWrapper<GhMethodDownloadSessionEventArgsBase>>().Events.Subscribe(download =>
            {
                lock (_events)
                {
                    _events.Add(download);
                }
            });
        }

        private IMethodDownloadSession Session => Resolve<IMethodDownloadSession>();

        [Fact]
        public async Task Detect_PairsTheNewLcAndMsTemplatesOfTheCard_AndLeavesOutOneAlreadyInstalled()
        {
            // Adds a 60-minute pair next to the default 30-minute one.
            WriteAgentMethods(Download(LcMetadata("lc30.meth"), "lc30"), Download(MsMetadata("ms30.meth"), "ms30"),
                Download(LcMetadata("lc60.meth", 60), "lc60"), Download(MsMetadata("ms60.meth", 60), "ms60"));
            Folders.CheckGatesheadTemplateFoldersIfNotExist();
            // Only the MS half of the 60-minute pair is installed, yet the whole pair must drop
            // out of detection.
            MethodConfigurationProvider.WriteToFile(Folders.MsConfigFileName, new List<TemplateMethodMetadata> { MsMetadata("ms60.meth", 60) });

            var pairs = await Session.GetDetectedMatchedLatestTemplate();

            var pair = Assert.Single(pairs);
            // The key is the combined method's name: card C18-150, run Single, 30 min, MS version
            // 1.2 and LC version 2.0.
            Assert.Equal("C18-150_NNGD_Single_30min_MS1.2_LC2.0.meth", pair.Key);
            // The asset id is the template's file name, as Download sets it.
            Assert.Equal(("lc30", "lc30.meth"), (pair.Value.Lc.TemplateMethodName, pair.Value.Lc.AssetId));
            Assert.Equal("ms30", pair.Value.Ms.TemplateMethodName);
        }

        [Fact]
        public async Task Download_MovesTheTemplatesIntoTheirFolders_WritesTheirConfigs_AndCompletes()
        {
            var sessionId = await Session.StartDownloadSession(await Session.GetDetectedMatchedLatestTemplate());

            Assert.Equal(GhMethodDownloadSessionState.Completed, (await WaitForEnd()).State);
            // The completed event may arrive just after the state changes, so it is waited for.
            WaitFor<GhMethodDownloadSessionCompletedEventArgs>();
            AssertTemplatesInstalled("lc30.meth", "ms30.meth");
            // A finished session leaves no session folder behind.
            Assert.Empty(Directory.GetDirectories(Folders.GhMethodDownloadBaseFolder));
            var progress = Events<GhMethodDownloadSessionProgressEventArgs>().Select(e => e.Percentage).ToList();
            // Progress never goes down and ends at exactly 100.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100.0, progress.Last());
            // Every event of the run carries the id StartDownloadSession returned.
            Assert.All(_events, e => Assert.Equal(sessionId, e.SessionId));
        }

        [Fact]
        public async Task Download_OfANewerVersionOfAnInstalledTemplate_ReplacesItsConfigEntry()
        {
            Folders.CheckGatesheadTemplateFoldersIfNotExist();
            // Installed at version 1.0, so the detected 2.0 templates count as newer.
            MethodConfigurationProvider.WriteToFile(Folders.LcConfigFileName, new List<TemplateMethodMetadata> { LcMetadata("lc30.meth", 30, "1.0") });
            MethodConfigurationProvider.WriteToFile(Folders.MsConfigFileName, new List<TemplateMethodMetadata> { MsMetadata("ms30.meth", 30, "1.0") });

            await Session.StartDownloadSession(await Session.GetDetectedMatchedLatestTemplate());

            Assert.Equal(GhMethodDownloadSessionState.Completed, (await WaitForEnd()).State);
            AssertTemplatesInstalled("lc30.meth", "ms30.meth");
            // One entry remains, and it holds the downloaded version rather than 1.0.
            Assert.Equal("2.0", JsonConvert.DeserializeObject<TemplateMethodMetadata[]>(File.ReadAllText(Folders.LcConfigFileName))[0].LcTemplateMethodFileVersion);
        }

        [Fact]
        public async Task Detect_DuringADownload_LeavesTheSessionItsOwnTemplates()
        {
            // Scenario 2 keeps the session downloading long enough to act while it runs; scenario
            // 0 lets it finish.
            await Session.SetDemoScenario(2);
            // The agent's list changes only once the session has taken its pair.
            WaitUntilStarted(await Session.StartDownloadSession(await Session.GetDetectedMatchedLatestTemplate()));
            WriteAgentMethods(Download(LcMetadata("lc30.meth"), "lc30"), Download(MsMetadata("ms30.meth"), "ms30"),
                Download(LcMetadata("lc60.meth", 60), "lc60"), Download(MsMetadata("ms60.meth", 60), "ms60"));

            // Detection while downloading still reports both pairs, 30 and 60 minutes, and the
            // session below still installs its own.
            Assert.Equal(2, (await Session.GetDetectedMatchedLatestTemplate()).Count);
            await Session.SetDemoScenario(0);

            Assert.Equal(GhMethodDownloadSessionState.Completed, (await WaitForEnd()).State);
            AssertTemplatesInstalled("lc30.meth", "ms30.meth");
        }

        [Fact]
        public async Task Cancel_DuringASlowDownload_EndsIdle_WithACancelledEventCarryingTheSessionId()
        {
            await Session.SetDemoScenario(2);
            var sessionId = await Session.StartDownloadSession(await Session.GetDetectedMatchedLatestTemplate());
            // Cancels a session already running, not one still waiting to run.
            WaitUntilStarted(sessionId);

            await Session.CancelDownloadSession(sessionId);

            // A cancelled session goes back to Idle, not to Error.
            Assert.Equal(GhMethodDownloadSessionState.Idle, (await WaitForEnd()).State);
            Assert.Equal(sessionId, WaitFor<GhMethodDownloadSessionCancelledEventArgs>().SessionId);
            Assert.False(File.Exists(Path.Combine(Folders.LcTemplateMethodsPath, "lc30.meth")));
        }

        [Fact]
        public async Task AfterAFailure_ARetryWithAnotherIdIsRefused_AndARetryOfTheSessionDownloadsAgainAndCompletes()
        {
            await Session.SetDemoScenario(1);
            var sessionId = await Session.StartDownloadSession(await Session.GetDetectedMatchedLatestTemplate());
            Assert.Equal(GhMethodDownloadSessionState.Error, (await WaitForEnd()).State);

            // A retry must name the failed session's id.
            var refused = await Assert.ThrowsAnyAsync<XcsIdException>(() => Session.RetryDownloadSession("another"));
            Assert.Equal((int)ErrorCode.MethodDownload_Session_Does_Not_Match, refused.ErrorId);

            await Session.SetDemoScenario(2);
            await Session.RetryDownloadSession(sessionId);
            // With scenario 2 set, the retried session can be seen downloading again.
            Assert.Equal(GhMethodDownloadSessionState.Downloading, (await Session.GetStatus()).State);
            await Session.SetDemoScenario(0);
            Assert.Equal(GhMethodDownloadSessionState.Completed, (await WaitForEnd()).State);
            AssertTemplatesInstalled("lc30.meth", "ms30.meth");
        }

        [Fact]
        public async Task Detect_IsRefused_WhenTheAgentDoesNotAllowACloudConnection()
        {
            // Written after the agent started; the refusal comes from the next detection request.
            WriteAgentStatus(false);

            var refused = await Assert.ThrowsAnyAsync<XcsIdException>(() => Session.GetDetectedMatchedLatestTemplate());

            Assert.Equal((int)ErrorCode.MethodDownload_Server_Not_Allowed, refused.ErrorId);
        }

        [Fact]
        public async Task Start_IsRefused_ForAnEmptyTemplateList_AndWhileDownloadingOrCancelling()
        {
            // An empty template list is refused before a session starts.
            var empty = await Assert.ThrowsAnyAsync<XcsIdException>(() => Session.StartDownloadSession(new Dictionary<string, GhMatchedMethodTemplate>()));
            Assert.Equal((int)ErrorCode.MethodDownload_No_Template_List, empty.ErrorId);

            await Session.SetDemoScenario(2);
            var pairs = await Session.GetDetectedMatchedLatestTemplate();
            WaitUntilStarted(await Session.StartDownloadSession(pairs));
            // A second start is refused while the first is downloading.
            var busy = await Assert.ThrowsAnyAsync<XcsIdException>(() => Session.StartDownloadSession(pairs));
            Assert.Equal((int)ErrorCode.MethodDownload_Cannot_Be_Started, busy.ErrorId);

            // Cancels the current session without naming it; the start just after is still refused
            // while it winds down.
            await Session.CancelDownloadSession();
            var cancelling = await Assert.ThrowsAnyAsync<XcsIdException>(() => Session.StartDownloadSession(pairs));
            Assert.Equal((int)ErrorCode.MethodDownload_Cannot_Be_Started, cancelling.ErrorId);
            // Lets the session end before Dispose stops the agent and deletes the folders.
            await WaitForEnd();
        }

        [Theory]
        [InlineData("../escaped", "lc30.meth", ErrorCode.MethodDownload_Fail_Download)]
        [InlineData("lc30", "missing.meth", ErrorCode.MethodDownload_Fail_Get_Download_Url)]
        public async Task Download_EndsInError_ForANameLeavingTheSessionFolder_OrAnAssetWithoutDownloadUrl(string name, string assetId, ErrorCode error)
        {
            // The pair is built by hand rather than detected, so it can carry these inputs.
            var lc = Download(LcMetadata(assetId), name).ToObject<InstrumentMethodMetadata>();
            var ms = Download(MsMetadata("ms30.meth"), "ms30").ToObject<InstrumentMethodMetadata>();

            await Session.StartDownloadSession(new Dictionary<string, GhMatchedMethodTemplate> { ["pair"] = new GhMatchedMethodTemplate(lc, ms) });

            var status = await WaitForEnd();
            Assert.Equal(GhMethodDownloadSessionState.Error, status.State);
            // The status message is the dictionary text for the error id.
            Assert.Equal(ErrorMessageContainer.ErrorMessageDictionary[(int)error], status.Message);
            Assert.False(File.Exists(Path.Combine(Folders.GhMethodDownloadBaseFolder, "escaped.meth")));
        }

        [Fact]
        public void AvailableFreeSpace_IsTheFreeSpaceOfTheFoldersDriveInMegabytes_AndRefusesABlankPath()
        {
            var manager = Resolve<ITemplateMethodManager>();

            var megabytes = manager.AvailableFreeSpace(Folder);

            // Bytes over 1024 * 1024 give megabytes: 5 368 709 120 free bytes read as 5120.
            var expected = new DriveInfo(Path.GetPathRoot(Folder)).AvailableFreeSpace / (1024 * 1024);
            // Free space can change between the two readings, hence the margin of 100 either side.
            Assert.InRange(megabytes, expected - 100, expected + 100);
            // A path of only whitespace counts as missing.
            Assert.Throws<ArgumentNullException>(() => manager.AvailableFreeSpace(" "));
        }

        public override void Dispose()
        {
            // The agent stops before the base class deletes the folder it serves.
            _agent.StopAsync().GetAwaiter().GetResult();
            ((IAsyncDisposable)_agent).DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose();
        }

        /// <summary>
        /// The agent's description of a template: its metadata, named, with the file as asset id.
        /// </summary>
        private static JObject Download(TemplateMethodMetadata metadata, string name)
        {
            var download = JObject.FromObject(metadata);
            // The agent's asset id is the template's file name, e.g. "lc30.meth".
            download["AssetId"] = metadata.TemplateMethodFullName;
            download["TemplateMethodName"] = name;
            return download;
        }

        private void WriteAgentMethods(params JObject[] methods)
        {
            File.WriteAllText(Path.Combine(_agentFolder, "methods.json"), new JArray(methods).ToString());
        }

        private void WriteAgentStatus(bool isCloudConnectAllowed)
        {
            File.WriteAllText(Path.Combine(_agentFolder, "status.json"), JsonConvert.SerializeObject(new { IsCloudConnectAllowed = isCloudConnectAllowed }));
        }

        private async Task<GhMethodDownloadSessionStatus> WaitForEnd()
        {
            // 300 polls 100 ms apart give the session about 30 seconds to end.
            for (var attempt = 0; attempt < 300; attempt++)
            {
                var status = await Session.GetStatus();
                // Idle, Completed and Error all count as ended.
                if (status.State != GhMethodDownloadSessionState.Downloading && status.State != GhMethodDownloadSessionState.Cancelling)
                {
                    return status;
                }

                await Task.Delay(100);
            }

            // Throws rather than returning the last status, so a hung session fails plainly.
            throw new TimeoutException("The download session did not end");
        }

        private List<T> Events<T>()
        {
            lock (_events)
            {
                // Returns a copy, so callers can enumerate it while events keep arriving.
                return _events.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// The first event of the type; the session raises some of them just after its state changes.
        /// </summary>
        private T WaitFor<T>()
        {
            // WaitUntil gives up silently; Assert.Single then fails if the event never came or
            // came twice.
            WaitUntil(() => Events<T>().Count > 0);
            return Assert.Single(Events<T>());
        }

        /// <summary>
        /// The session's task has started once it made the session folder; a cancel before then
        /// cancels the task before it runs.
        /// </summary>
        private void WaitUntilStarted(string sessionId)
        {
            // The session folder is named by the session id.
            WaitUntil(() => Directory.Exists(Path.Combine(Folders.GhMethodDownloadBaseFolder, sessionId)));
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // At most 50 polls 100 ms apart, about 5 seconds; callers assert afterwards.
            for (var attempt = 0; attempt < 50 && !condition(); attempt++)
            {
                Task.Delay(100).Wait();
            }
        }
    }
}
