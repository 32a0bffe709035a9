/*
 * Exercises the method-file operations of the instrument method provider: listing devices,
 * splitting a file per device, combining single-device files, CRC checks and refusals. WriteMethod
 * builds the inputs, and the assertions rely on each device X having method text "X method" and a
 * stream named Data whose bytes are the UTF-8 text of X. Results are read back with the reader
 * factory or the provider itself.
 */
using System.IO;
using System.Linq;
using System.Text;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;
using BrimerelFisher.CommonCore.Data.Business;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Tests
{
    public class MethodFileTests : ModuleTestBase
    {
        /// <summary>
        /// Each access resolves again, so the later checks of LastErrorMessage depend on the
        /// container handing back an object that still holds the error of the previous call.
        /// </summary>
        private IInstrumentMethodProvider Provider => Resolve<IInstrumentMethodProvider>();

        [Fact]
        public void GetMethodFileInfo_ListsEachDevice_WithItsTextOnlyWhenAsked()
        {
            var file = WriteMethod("both.meth", "MS", "LC");

            // Without the flag only the device names are filled and the texts stay empty; passing
            // true also fills each device's method text.
            var names = Provider.GetMethodFileInfo(file);
            var texts = Provider.GetMethodFileInfo(file, true);

            Assert.True(names.IsOpen);
            // The devices must come back in the order they were written, MS then LC.
            Assert.Equal(new[] { "MS", "LC" }, names.Devices.Select(device => device.DeviceName));
            Assert.All(names.Devices, device => Assert.Equal(string.Empty, device.DeviceMethodTextData));
            Assert.Equal(new[] { "MS method", "LC method" }, texts.Devices.Select(device => device.DeviceMethodTextData));
        }

        [Fact]
        public void SplitMethod_WritesOneFilePerDevice_WithItsTextAndStreams()
        {
            var file = WriteMethod("both.meth", "MS", "LC");
            var request = new SplitMethodRequest { InputMethodFullFileName = file };
            // The lower-case name "ms" must still find device "MS", so device matching ignores
            // case. The out folder is not created here, so the split must create it before
            // writing.
            request.SplitMethods.Add(new SplitMethodItem { DeviceName = "ms", SplitMethodFullFileName = Path.Combine(Folder, "out", "ms.meth") });
            request.SplitMethods.Add(new SplitMethodItem { DeviceName = "LC", SplitMethodFullFileName = Path.Combine(Folder, "out", "lc.meth") });

            Assert.True(Provider.SplitMethod(request));

            var ms = InstrumentMethodReaderFactory.ReadFile(Path.Combine(Folder, "out", "ms.meth"));
            // The split file must key its single device by the requested name "ms", not by the
            // name stored in the input file.
            Assert.Equal("ms", Assert.Single(ms.Devices).Key);
            Assert.Equal("MS method", ms.Devices["ms"].MethodText);
            Assert.Equal("MS", Encoding.UTF8.GetString(ms.Devices["ms"].StreamBytes["Data"]));
            // The LC output is read back through the provider as well, showing that split files
            // are valid method files for it.
            Assert.Equal("LC", Assert.Single(Provider.GetMethodFileInfo(Path.Combine(Folder, "out", "lc.meth")).Devices).DeviceName);
        }

        [Fact]
        public void CombineMethods_JoinsSingleDeviceFiles_IntoOneFile()
        {
            var output = Path.Combine(Folder, "combined.meth");
            var request = new CombineMethodsRequest { OutputMethodFullFileName = output };
            request.CombineMethodFullFileNames.Add(WriteMethod("ms.meth", "MS"));
            request.CombineMethodFullFileNames.Add(WriteMethod("lc.meth", "LC"));

            Assert.True(Provider.CombineMethods(request));

            var combined = InstrumentMethodReaderFactory.ReadFile(output);
            // The combined file must keep the devices in the order the inputs were listed, with
            // each input's text and streams carried over.
            Assert.Equal(new[] { "MS", "LC" }, combined.Devices.Keys);
            Assert.Equal("LC method", combined.Devices["LC"].MethodText);
            Assert.Equal("LC", Encoding.UTF8.GetString(combined.Devices["LC"].StreamBytes["Data"]));
        }

        [Fact]
        public void CalculateCrc32_IsStableForOneFile_AndChangesWithItsContent()
        {
            var file = WriteMethod("ms.meth", "MS");
            var configurationProvider = Resolve<IMethodConfigurationProvider>();

            var first = configurationProvider.CalculateCrc32(file);
            Assert.Equal(first, configurationProvider.CalculateCrc32(file));

            // Appending a single space is enough to change the checksum, so the CRC covers the raw
            // bytes of the file and not just its parsed content.
            File.AppendAllText(file, " ");
            Assert.NotEqual(first, configurationProvider.CalculateCrc32(file));
        }

        [Fact]
        public void SplitMethod_RefusesAMissingDeviceAndAnEmptyItemList()
        {
            var file = WriteMethod("both.meth", "MS", "LC");
            var missing = new SplitMethodRequest { InputMethodFullFileName = file };
            missing.SplitMethods.Add(new SplitMethodItem { DeviceName = "UV", SplitMethodFullFileName = Path.Combine(Folder, "uv.meth") });

            // An unknown device makes the whole split fail: the message names the device in
            // brackets and no output file is written.
            Assert.False(Provider.SplitMethod(missing));
            Assert.Contains("[UV]", Provider.LastErrorMessage);
            Assert.False(File.Exists(Path.Combine(Folder, "uv.meth")));

            // A request that lists no devices is refused with this fixed message, even though the
            // input file itself is valid.
            Assert.False(Provider.SplitMethod(new SplitMethodRequest { InputMethodFullFileName = file }));
            Assert.Equal("Missing specified device method information", Provider.LastErrorMessage);
        }

        [Fact]
        public void CombineMethods_RefusesTooFewInputs_AMultiDeviceInput_AndARepeatedDevice()
        {
            var output = Path.Combine(Folder, "combined.meth");
            var ms = WriteMethod("ms.meth", "MS");

            // A single input is refused, since a combination needs at least two files.
            Assert.False(Provider.CombineMethods(new CombineMethodsRequest { OutputMethodFullFileName = output, CombineMethodFullFileNames = { ms } }));
            Assert.Contains("less than 2", Provider.LastErrorMessage);

            var both = WriteMethod("both.meth", "MS", "LC");
            // An input holding two devices is refused, and the message gives its device count.
            Assert.False(Provider.CombineMethods(new CombineMethodsRequest { OutputMethodFullFileName = output, CombineMethodFullFileNames = { both, ms } }));
            Assert.Contains("contains 2 devices", Provider.LastErrorMessage);

            var otherMs = WriteMethod("ms2.meth", "MS");
            // Two inputs that both hold an MS device are refused, and no output file may appear.
            Assert.False(Provider.CombineMethods(new CombineMethodsRequest { OutputMethodFullFileName = output, CombineMethodFullFileNames = { ms, otherMs } }));
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void CombineMethods_KeepsAnExistingOutput_UnlessOverwriteIsAsked()
        {
            var output = WriteMethod("combined.meth", "UV");
            var request = new CombineMethodsRequest { OutputMethodFullFileName = output, CombineMethodFullFileNames = { WriteMethod("ms.meth", "MS"), WriteMethod("lc.meth", "LC") } };

            // Without the overwrite flag an existing output file is kept untouched; it still holds
            // its single UV device afterwards.
            Assert.False(Provider.CombineMethods(request));
            Assert.Contains("exists", Provider.LastErrorMessage);
            Assert.Equal("UV", Assert.Single(Provider.GetMethodFileInfo(output).Devices).DeviceName);

            // With overwrite set, the same request replaces the file with the two combined
            // devices.
            Assert.True(Provider.CombineMethods(request, true));
            Assert.Equal(2, Provider.GetMethodFileInfo(output).Devices.Count);
        }

        [Fact]
        public void AFileThatIsNotAMethodFile_ReadsAsAnError_AndCannotBeSplit()
        {
            var file = Path.Combine(Folder, "notes.txt");
            // Plain text cannot be parsed as a method file, so the provider must report it as in
            // error and not open.
            File.WriteAllText(file, "not a method");

            var info = Provider.GetMethodFileInfo(file);
            Assert.True(info.IsError);
            Assert.False(info.IsOpen);

            var request = new SplitMethodRequest { InputMethodFullFileName = file };
            request.SplitMethods.Add(new SplitMethodItem { DeviceName = "MS", SplitMethodFullFileName = Path.Combine(Folder, "ms.meth") });
            Assert.False(Provider.SplitMethod(request));
            // The split of such a file fails with some error text; the exact wording is not
            // checked.
            Assert.False(string.IsNullOrEmpty(Provider.LastErrorMessage));
        }
    }
}
