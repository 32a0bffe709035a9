/*
 * Tests the module's manual template import through IMethodManualSession. A helper stages LC and
 * MS config files and their method files in a subfolder of the test folder and zips it. The tests
 * then check pairing by GetMatchedLatestTemplates, installation by StartLatestTemplatesUpdate, and
 * the ErrorId raised for a missing zip, a file that is not a zip, or an empty selection.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Exceptions;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManual;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Tests
{
    public class TemplateImportTests : ModuleTestBase
    {
        /// <summary>
        /// Resolved through the base class's shared container, which is built on first access.
        /// </summary>
        private IMethodManualSession Session => Resolve<IMethodManualSession>();

        [Fact]
        public async Task Import_PairsTheTemplatesOfTheZip_AndUpdateMovesThemIntoTheTemplateFolders()
        {
            var zip = WriteTemplateZip(new List<TemplateMethodMetadata> { LcMetadata("lc60.meth", 60) }, new List<TemplateMethodMetadata> { MsMetadata("ms60.meth", 60) });

            // The pairs from this call are passed unchanged to the update below, so the update
            // installs exactly what was matched.
            var pairs = await Session.GetMatchedLatestTemplates(zip);

            var pair = Assert.Single(pairs);
            // The key joins the card model, the run, the duration in minutes and the MS and LC
            // file versions, for example C18-150, Single, 60min, MS1.2, LC2.0.
            Assert.Equal("C18-150_NNGD_Single_60min_MS1.2_LC2.0.meth", pair.Key);
            // Template names are the file names without the ".meth" extension.
            Assert.Equal(("lc60", "ms60"), (pair.Value.Lc.TemplateMethodName, pair.Value.Ms.TemplateMethodName));

            await Session.StartLatestTemplatesUpdate(pairs);

            AssertTemplatesInstalled("lc60.meth", "ms60.meth");
            // After the update, the download base folder must hold no subfolders.
            Assert.Empty(Directory.GetDirectories(Folders.GhMethodDownloadBaseFolder));
        }

        [Fact]
        public async Task Import_RefusesAMissingOrUnreadableZip_AndUpdateRefusesAnEmptySelection()
        {
            var unreadable = Path.Combine(Folder, "unreadable.zip");
            // Has a .zip name but plain text content, so the file exists but cannot be opened as
            // an archive.
            File.WriteAllText(unreadable, "not a zip");

            // Each failure is identified only by the ErrorId of the XcsIdException thrown.
            Assert.Equal(1401, (await Assert.ThrowsAsync<XcsIdException>(() => Session.GetMatchedLatestTemplates(Path.Combine(Folder, "missing.zip")))).ErrorId);
            Assert.Equal(1403, (await Assert.ThrowsAsync<XcsIdException>(() => Session.GetMatchedLatestTemplates(unreadable))).ErrorId);
            Assert.Equal(1400, (await Assert.ThrowsAsync<XcsIdException>(() => Session.StartLatestTemplatesUpdate(new Dictionary<string, GhMatchedMethodTemplate>()))).ErrorId);
        }

        [Fact]
        public async Task Import_OfAZipWhoseConfigsAreEmpty_FindsNothing()
        {
            // The MS config names a template but the LC config is empty, so no pair can form.
            var zip = WriteTemplateZip(new List<TemplateMethodMetadata>(), new List<TemplateMethodMetadata> { MsMetadata("ms60.meth", 60) });

            Assert.Empty(await Session.GetMatchedLatestTemplates(zip));
        }

        /// <summary>
        /// A zip holding the LC and MS config files and a method file for each template they name.
        /// </summary>
        private string WriteTemplateZip(List<TemplateMethodMetadata> lc, List<TemplateMethodMetadata> ms)
        {
            // Staging folder under the test folder, and its contents become the archive's root
            // entries.
            var source = Directory.CreateDirectory(Path.Combine(Folder, "zip")).FullName;
            MethodConfigurationProvider.WriteToFile(Path.Combine(source, Folders.GhLcMethodsConfigJson), lc);
            MethodConfigurationProvider.WriteToFile(Path.Combine(source, Folders.GhMsMethodsConfigJson), ms);
            // The relative path "zip/..." combines with Folder inside WriteMethod, so each method
            // file lands in the staging folder.
            lc.ForEach(template => WriteMethod(Path.Combine("zip", template.TemplateMethodFullName), "LC"));
            ms.ForEach(template => WriteMethod(Path.Combine("zip", template.TemplateMethodFullName), "MS"));
            // Placed outside the staging folder so the archive is not among its own entries.
            var zip = Path.Combine(Folder, "templates.zip");
            ZipFile.CreateFromDirectory(source, zip);
            return zip;
        }
    }
}
