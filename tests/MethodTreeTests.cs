/*
 * Covers how template metadata becomes a method tree and a deployed default method. MS and LC
 * templates are installed through the configuration provider; the tree is then built from a mode
 * selection, and a default method is requested for a leaf of that tree, which combines the two
 * templates and deploys the result. Further tests check tamper detection, saving and deleting
 * metadata, the configuration options, and the empty results for blank or unbuilt selections.
 */
using System.IO;
using System.Linq;
using Brimerel.Xcalibur.Common.Models.Experiment.Capabilities;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using BrimerelFisher.CommonCore.Data.Business;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Tests
{
    public class MethodTreeTests : ModuleTestBase
    {
        private IInstrumentMethodProvider Provider => Resolve<IInstrumentMethodProvider>();

        private IMethodConfigurationProvider Configuration => Resolve<IMethodConfigurationProvider>();

        /// <summary>
        /// A new selection is made on each access, so a test can change one (as the blank card type
        /// below does) without affecting the others. Card C18-150 in Single mode is paired with the
        /// MS and AS module info of the host data.
        /// </summary>
        private ModeSelection Selection => new ModeSelection("C18-150", GhInfoCapability.GhRunMode.Single, HostData.GhConfiguration.MsModuleInfo,
            HostData.GhConfiguration.AsModuleInfo);

        [Fact]
        public void GetMethodTree_BranchesByApplicationModeTypeAndMethodType_DownToTheMethodLength()
        {
            InstallTemplates();

            var tree = Provider.GetMethodTree(Selection);

            // Each level must hold exactly one node, since one MS and one LC template were
            // installed.
            var mode = Assert.Single(tree.Root);
            Assert.Equal(("Proteomics", MethodTreeType.ApplicationMode), (mode.Name, mode.Type));
            var type = Assert.Single(mode.Children);
            Assert.Equal(("Discovery", MethodTreeType.ApplicationType), (type.Name, type.Type));
            var methodType = Assert.Single(type.Children);
            Assert.Equal(("DDA", MethodTreeType.MethodType), (methodType.Name, methodType.Type));
            var length = Assert.IsType<MethodTreeMethodLengthNode>(Assert.Single(methodType.Children));
            Assert.Equal(("30", MethodTreeType.MethodLength), (length.Name, length.Type));
            // Nothing has been deployed yet, so the length node points at the default folder but
            // reports that its file is not there.
            Assert.Equal(Folders.GhDefaultMethodsFolder, length.DefaultMethodFolder);
            Assert.False(length.IsDefaultFileExistInGhDefaultMethodFolder);
        }

        [Fact]
        public void GetDefaultMethod_CombinesRecordsAndDeploysTheTemplates_ThenServesTheSameRequestFromTheCache()
        {
            InstallTemplates();
            // The tree is built first because a default-method request for a selection that was
            // never built into a tree yields an empty name.
            Provider.GetMethodTree(Selection);

            var response = Provider.GetDefaultMethodForMethodTreeResponse(DefaultSelection(30));

            // The expected name is built from the card type, the run mode, the 30-minute length
            // and the MS version 1.2 and LC version 2.0 of the two templates.
            var name = "C18-150_NNGD_Single_30min_MS1.2_LC2.0.meth";
            var deployed = Path.Combine(Folders.GhDefaultMethodsFolder, name);
            Assert.Equal(deployed, response.DefaultMethodFileName);
            Assert.Equal(new[] { "MS", "LC" }, InstrumentMethodReaderFactory.ReadFile(deployed).Devices.Keys);
            // Deployment records exactly one combined entry in the LC-MS configuration: its
            // template path, its CRC as a decimal string, and the type and family fields.
            var combined = Assert.Single(JsonConvert.DeserializeObject<TemplateMethodMetadata[]>(File.ReadAllText(Folders.LcMsConfigFileName)));
            Assert.Equal(Path.Combine(Folders.LcMsTemplateMethodsPath, name), combined.TemplateMethodFullName);
            Assert.Equal(Configuration.CalculateCrc32(combined.TemplateMethodFullName).ToString(), combined.CRC);
            Assert.Equal(("LcMs", "NanoLC", "Orbital"), (combined.InstMethodType, combined.LcDriverId, combined.MsFamily));
            // Deploying must leave one audit record, Create followed by the path of the deployed
            // file.
            Assert.Equal(new[] { "Create " + deployed }, AuditRecords);

            // Without its MS template the pair can no longer be combined, so only the cache answers.
            File.Delete(Path.Combine(Folders.MsTemplateMethodsPath, "ms30.meth"));
            Assert.Equal(deployed, Provider.GetDefaultMethodForMethodTreeResponse(DefaultSelection(30)).DefaultMethodFileName);
        }

        [Fact]
        public void ADeployedDefaultMethodChangedAfterDeployment_IsListedByValidate_AndFlaggedInTheTree()
        {
            InstallTemplates();
            Provider.GetMethodTree(Selection);
            var deployed = Provider.GetDefaultMethodForMethodTreeResponse(DefaultSelection(30)).DefaultMethodFileName;
            var outside = Path.Combine(Folder, Path.GetFileName(deployed));
            File.Copy(deployed, outside);
            File.AppendAllText(outside, " ");

            // Before any change nothing is reported and the tree shows no tampering; a modified
            // copy outside the default folder is never reported.
            Assert.Empty(Provider.ValidateDefaultMethod(new[] { deployed, outside }).ModifiedDefaultInstrumentMethods);
            Assert.False(LengthNode(Provider.GetMethodTree(Selection)).IsDefaultFileTempered);

            // Attributes are reset first so the append succeeds even if deployment left the file
            // read-only.
            File.SetAttributes(deployed, FileAttributes.Normal);
            File.AppendAllText(deployed, " ");

            // After its content changes, only the deployed file is listed; the tree then flags it
            // as tampered and still finds it in the default folder.
            Assert.Equal(new[] { deployed }, Provider.ValidateDefaultMethod(new[] { deployed, outside }).ModifiedDefaultInstrumentMethods);
            var length = LengthNode(Provider.GetMethodTree(Selection));
            Assert.True(length.IsDefaultFileTempered);
            Assert.True(length.IsDefaultFileExistInGhDefaultMethodFolder);
        }

        [Fact]
        public void Save_ComputesTheCrc_CopiesTheTemplate_AndReplacesAnEntryOfTheSameName()
        {
            Folders.CheckGatesheadTemplateFoldersIfNotExist();
            var template = WriteMethod("source/ms30.meth", "MS");
            var metadata = MsMetadata(template);
            // The CRC given by the caller is discarded: the saved entry must carry the CRC
            // computed from the template file.
            metadata.CRC = "1";

            Assert.True(Configuration.Save(metadata, Folders.MsConfigFileName, true, false));
            var changed = MsMetadata(template);
            changed.Description = "changed";
            // A second save of the same name with the last argument true replaces the entry
            // instead of adding a second one.
            Assert.True(Configuration.Save(changed, Folders.MsConfigFileName, true, true));

            var saved = Assert.Single(JsonConvert.DeserializeObject<TemplateMethodMetadata[]>(File.ReadAllText(Folders.MsConfigFileName)));
            Assert.Equal("changed", saved.Description);
            Assert.Equal(Configuration.CalculateCrc32(template).ToString(), saved.CRC);
            // The template is copied into the MS template folder under its own file name.
            Assert.Equal(File.ReadAllText(template), File.ReadAllText(Path.Combine(Folders.MsTemplateMethodsPath, "ms30.meth")));
        }

        [Fact]
        public void Delete_RemovesTheEntryOfTheName()
        {
            InstallTemplates();

            // MS30 is the name the MS metadata is saved under. With no MS template left the
            // configuration is an empty array and no tree can be built.
            Assert.True(Configuration.Delete("MS30", Folders.MsConfigFileName));

            Assert.Equal("[]", File.ReadAllText(Folders.MsConfigFileName));
            Assert.Empty(Provider.GetMethodTree(Selection).Root);
        }

        [Fact]
        public void GetMethodConfigOpts_ReturnsWhatTheSettingsFileHolds()
        {
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "InstMethodConfigSettings.json")));

            var options = JObject.FromObject(Configuration.GetMethodConfigOpts());

            // The deep comparison requires the returned options to match the settings file's JSON
            // exactly; on failure the message shows the options that were returned.
            Assert.True(JToken.DeepEquals(settings, options), options.ToString());
        }

        [Fact]
        public void GetMethodTree_IsEmpty_ForASelectionWithoutCardType()
        {
            InstallTemplates();
            var selection = Selection;
            // A card type of only whitespace counts as none, so no branch is built.
            selection.NanoCartType = " ";

            Assert.Empty(Provider.GetMethodTree(selection).Root);
        }

        [Fact]
        public void GetDefaultMethod_IsEmpty_ForLengthZero_OrASelectionNeverBuiltIntoATree()
        {
            InstallTemplates();

            // The first request comes before any tree was built and the second asks for length
            // zero; both yield an empty name and nothing is deployed.
            Assert.Equal(string.Empty, Provider.GetDefaultMethodForMethodTreeResponse(DefaultSelection(30)).DefaultMethodFileName);
            Provider.GetMethodTree(Selection);
            Assert.Equal(string.Empty, Provider.GetDefaultMethodForMethodTreeResponse(DefaultSelection(0)).DefaultMethodFileName);
            Assert.False(Directory.Exists(Folders.GhDefaultMethodsFolder) && Directory.EnumerateFiles(Folders.GhDefaultMethodsFolder).Any());
        }

        [Fact]
        public void SaveCombinedMetadata_OfAMissingCombinedFile_ReportsFailure_AndSavesNothing()
        {
            Folders.CheckGatesheadTemplateFoldersIfNotExist();
            var configuration = (MethodConfigurationProvider)Configuration;

            // The combined file does not exist, so the save must fail, set an error message and
            // leave no LC-MS configuration file behind.
            Assert.False(configuration.SaveCombinedMetadata(MsMetadata("ms30.meth"), LcMetadata("lc30.meth"),
                Path.Combine(Folders.LcMsTemplateMethodsPath, "missing.meth"), Folders.LcMsConfigFileName, false, true));

            Assert.NotEmpty(configuration.LastErrorMessage);
            Assert.False(File.Exists(Folders.LcMsConfigFileName));
        }

        [Fact]
        public void GetDefaultMethod_TakesTheHighestTemplateVersion_AmongTemplatesOfEqualDuration()
        {
            // The MS templates 1.10 and 1.9 both last 30 minutes. The name must end in 1.10, so
            // versions are compared as numbers part by part (10 > 9); an ordinal string comparison
            // would pick 1.9.
            InstallTemplates("1.10");
            Assert.True(Configuration.Save(MsMetadata(WriteMethod("source/ms30old.meth", "MS"), 30, "1.9"), Folders.MsConfigFileName, true, false));
            Provider.GetMethodTree(Selection);

            var response = Provider.GetDefaultMethodForMethodTreeResponse(DefaultSelection(30));

            Assert.EndsWith("_MS1.10_LC2.0.meth", response.DefaultMethodFileName);
        }

        /// <summary>
        /// Creates the template folders and saves one 30-minute MS template in the given version
        /// and one LC template. Both files are written under source first, and saving copies them
        /// into the template folders.
        /// </summary>
        private void InstallTemplates(string msVersion = "1.2")
        {
            Folders.CheckGatesheadTemplateFoldersIfNotExist();
            Assert.True(Configuration.Save(MsMetadata(WriteMethod("source/ms30.meth", "MS"), 30, msVersion), Folders.MsConfigFileName, true, false));
            Assert.True(Configuration.Save(LcMetadata(WriteMethod("source/lc30.meth", "LC")), Folders.LcConfigFileName, true, false));
        }

        /// <summary>
        /// Follows the single path of the tree built from Selection (Proteomics, Discovery, DDA);
        /// only the method length varies between calls.
        /// </summary>
        private DefaultMethodSelection DefaultSelection(double length)
        {
            return new DefaultMethodSelection
            {
                NanoCartType = "C18-150", RunMode = GhInfoCapability.GhRunMode.Single, MsModuleInfo = HostData.GhConfiguration.MsModuleInfo,
                LcModuleInfo = HostData.GhConfiguration.AsModuleInfo, ApplicationMode = "Proteomics", ApplicationType = "Discovery",
                MethodType = "DDA", MethodLength = length
            };
        }

        /// <summary>
        /// Walks the single chain of nodes down to the length node, failing if any level does not
        /// hold exactly one child.
        /// </summary>
        private static MethodTreeMethodLengthNode LengthNode(MethodTreeResponse tree)
        {
            return Assert.IsType<MethodTreeMethodLengthNode>(tree.Root.Single().Children.Single().Children.Single().Children.Single());
        }
    }
}
