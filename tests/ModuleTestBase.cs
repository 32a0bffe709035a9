/*
 * Sets up an isolated environment for each of the module's tests. The constructor turns on the
 * unit-test flag, makes a fresh temporary folder the process's current directory and builds a
 * fixed HostData with one MS module, one LC module and two cards. The Autofac container is built
 * from that HostData on first use, with an audit trail that appends short strings to AuditRecords,
 * and tests may build further containers with their own registrations. Helpers write method files
 * and template metadata that match HostData and check installed templates, and Dispose restores
 * the previous directory and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Host;
using Brimerel.Xcalibur.Service.Host.Example;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using BrimerelFisher.CommonCore.Data.Business;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Tests
{
    /// <summary>
    /// Each test gets its own working folder, which the module uses as its base folder under test,
    /// and a container joined as the example joins it, with the audit trail recorded.
    /// </summary>
    public abstract class ModuleTestBase : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can put the process's current directory back.
        /// </summary>
        private readonly string _previousDirectory;
        /// <summary>
        /// Null until Container is first read, so tests that never resolve anything build no host.
        /// </summary>
        private IContainer _container;
        private GatesheadFolders _folders;

        protected ModuleTestBase()
        {
            // Static flag, set before any container is built so that every component it creates
            // sees it.
            Helpers.Utilities.IsRunningUnitTest = true;
            // Captured before the change below, since Dispose restores this value.
            _previousDirectory = Environment.CurrentDirectory;
            // A new uniquely named folder under the system temp path, with the given prefix, so no
            // test sees another's files.
            Folder = Directory.CreateTempSubdirectory("gatesheadmethod-").FullName;
            // The current directory is process-wide state, which is why the assembly turns off
            // parallel test runs.
            Environment.CurrentDirectory = Folder;
            // HostData describes the host's instruments: the MS and LC module infos and the two
            // cards are the values the metadata helpers below are written to match.
            HostData = new HostData
            {
                Options = 0,
                GhConfiguration = new GatesheadConfigurationResponse
                {
                    IsFullGatesheadConfiguration = true,
                    MsModuleInfo = new ModuleInfo { FamilyName = "Orbital", ModelName = "Q100", DriverVersion = "3.1" },
                    AsModuleInfo = new LcModuleInfo
                    {
                        FamilyName = "LC", ModelName = "Nano LC", DriverVersion = "2.0", LcModel = "NanoLC", FlowRegime = "Nano",
                        LcType = "Gradient", InjectionWorkflow = "Direct"
                    }
                },
                Cards = new Dictionary<string, GhCardDetails>
                {
                    ["card-1"] = new GhCardDetails { CardType = "Analytical", Model = "C18-150", ColumnInternalDiameterInMicroM = 75, ColumnLengthInCm = 15 },
                    ["card-2"] = new GhCardDetails { CardType = "Trap", Model = "C18-250", ColumnInternalDiameterInMicroM = 150, ColumnLengthInCm = 25 }
                }
            };
        }

        protected string Folder { get; }

        protected HostData HostData { get; }

        protected List<string> AuditRecords { get; } = new List<string>();

        /// <summary>
        /// Built on first read and cached, so every Resolve in one test shares a single container,
        /// which Dispose disposes.
        /// </summary>
        protected IContainer Container => _container ??= BuildContainer();

        /// <summary>
        /// The module's folders, as it computes them under test.
        /// </summary>
        internal GatesheadFolders Folders => _folders ??= new GatesheadFolders(null);

        /// <summary>
        /// Goes through Container, so the first call also builds the cached container.
        /// </summary>
        protected T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>
        /// A new container over the same folder, as after a restart of the host.
        /// </summary>
        protected IContainer BuildContainer(Action<ContainerBuilder> register = null)
        {
            // The host's own registrations come first, so the two steps below can override them.
            var builder = Program.CreateHostBuilder(HostData, NullLoggerFactory.Instance);
            // Autofac makes the last registration of a service its default, so this recorder
            // replaces the host's audit trail and all entries land in AuditRecords.
            builder.RegisterInstance(new RecordingAuditTrail(AuditRecords)).As<IAuditTrailManager>();
            // Runs after the recorder, so a test's own registrations win over both the host's and
            // the recorder.
            register?.Invoke(builder);
            // Only the cached container is disposed by Dispose, and one returned straight from
            // here is not stored there.
            return builder.Build();
        }

        /// <summary>
        /// Writes a method file holding the named devices, each with text "NAME method" and a
        /// stream "Data" holding the name.
        /// </summary>
        protected string WriteMethod(string fileName, params string[] deviceNames)
        {
            var writer = InstrumentMethodWriterFactory.CreateInstrumentMethodWriter();
            foreach (var deviceName in deviceNames)
            {
                // Each device is keyed by its bare name, for example "LC", and its text is "LC
                // method".
                var device = DeviceMethodFactory.CreateDeviceMethod(deviceName + " method");
                device.GetStreamBytes()["Data"] = Encoding.UTF8.GetBytes(deviceName);
                writer.GetDevices().Add(deviceName, device);
            }

            var path = Path.Combine(Folder, fileName);
            // Creates parent folders, so a name such as "zip/lc60.meth" can be written into a
            // subfolder of Folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The test fails at once if SaveAs returns false.
            Assert.True(writer.SaveAs(path));
            return path;
        }

        /// <summary>
        /// An MS template of the host's configuration, Proteomics > Discovery > DDA.
        /// </summary>
        protected static TemplateMethodMetadata MsMetadata(string fileName, double duration = 30, string version = "1.2")
        {
            // CardModel matches card-1 and MsFamily and MsModel match HostData's MS module, so the
            // template fits the configured host.
            return new TemplateMethodMetadata
            {
                TemplateMethodFullName = fileName, InstMethodType = "Ms", MethodRun = "Single", CardModel = "C18-150", ApplicationMode = "Proteomics",
                ApplicationType = "Discovery", MethodType = "DDA", MethodDurationTime = duration, MsFamily = "Orbital", MsModel = "Q100",
                MsTemplateMethodFileVersion = version
            };
        }

        /// <summary>
        /// An LC template of the host's configuration, Proteomics > Discovery > DDA.
        /// </summary>
        protected static TemplateMethodMetadata LcMetadata(string fileName, double duration = 30, string version = "2.0")
        {
            // CardModel matches card-1, and LcDriverId, flow regime, type and injection workflow
            // match HostData's LC module.
            return new TemplateMethodMetadata
            {
                TemplateMethodFullName = fileName, InstMethodType = "Lc", MethodRun = "Single", CardModel = "C18-150", ApplicationMode = "Proteomics",
                ApplicationType = "Discovery", MethodType = "DDA", MethodDurationTime = duration, LcDriverId = "NanoLC", LcFlowRegime = "Nano",
                LcType = "Gradient", LcInjectionWorkflow = "Direct", LcTemplateMethodFileVersion = version
            };
        }

        /// <summary>
        /// The LC and MS template files sit in their folders, and each config file lists only its one.
        /// </summary>
        protected void AssertTemplatesInstalled(string lcFileName, string msFileName)
        {
            Assert.True(File.Exists(Path.Combine(Folders.LcTemplateMethodsPath, lcFileName)));
            Assert.True(File.Exists(Path.Combine(Folders.MsTemplateMethodsPath, msFileName)));
            // Assert.Single fails if the config lists no template or more than one.
            Assert.Equal(lcFileName, Assert.Single(JsonConvert.DeserializeObject<TemplateMethodMetadata[]>(File.ReadAllText(Folders.LcConfigFileName))).TemplateMethodFullName);
            Assert.Equal(msFileName, Assert.Single(JsonConvert.DeserializeObject<TemplateMethodMetadata[]>(File.ReadAllText(Folders.MsConfigFileName))).TemplateMethodFullName);
        }

        public virtual void Dispose()
        {
            // Disposes only the cached container, before its folder is removed.
            _container?.Dispose();
            // Restored first so that the folder being deleted is no longer the process's current
            // directory.
            Environment.CurrentDirectory = _previousDirectory;
            foreach (var file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                // Read-only files would make the recursive delete fail, so every attribute is
                // cleared first.
                File.SetAttributes(file, FileAttributes.Normal);
            }

            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Keeps one line per call, either "status fileName" or "Event userName", and drops the
        /// reason, event text and comment.
        /// </summary>
        private sealed class RecordingAuditTrail : IAuditTrailManager
        {
            private readonly List<string> _records;

            public RecordingAuditTrail(List<string> records)
            {
                // The same list as AuditRecords, so tests read exactly what the container logged.
                _records = records;
            }

            public Task LogFileTrackingAndCommit(string fileName, FileTrackingStatus status, string reason)
            {
                // Locked because the module may log from several threads at once.
                lock (_records)
                {
                    _records.Add($"{status} {fileName}");
                }

                return Task.CompletedTask;
            }

            public Task LogEventRecordAndCommit(string userName, string eventText, string comment)
            {
                lock (_records)
                {
                    _records.Add($"Event {userName}");
                }

                return Task.CompletedTask;
            }
        }
    }
}
