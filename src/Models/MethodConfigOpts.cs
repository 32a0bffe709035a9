/*
 * Loads the option tables that describe template methods from a JSON settings file beside the
 * running program. It also filters template metadata against a chosen card model and the connected
 * MS or LC module. Create is the entry point: it returns null when the file is absent, the parsed
 * object when the read succeeds, and a default object with empty tables when reading or parsing
 * throws. The two GetMatch methods are lazy filters that keep the order of their source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class MethodConfigOpts
    {
        /// <summary>
        /// The settings file name, resolved against the application base directory in Create.
        /// </summary>
        private const string InstMethodConfigSettingsFileName = "InstMethodConfigSettings.json";

        public MethodConfigOpts()
        {
            // This runs before a deserializer fills the object, so tables absent from the JSON
            // keep the empty lists set here.
            Initialization();
        }

        /// <summary>
        /// Each table is a list of integer key and text pairs. The setters are private, so outside
        /// code can only read the tables.
        /// </summary>
        public IReadOnlyCollection<KeyValuePair<int, string>> DisplayNameTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> MethodRunTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> CardModelTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> CardTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> MsFamilyTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> MsModelOptionTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> MsModelTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> LcDriverIdTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> InstrumentMethodTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> ColumnLengthTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> ColumnDiameterTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> ApplicationModes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> ApplicationTypes { get; private set; }

        public IReadOnlyCollection<KeyValuePair<int, string>> MethodTypes { get; private set; }
        public IReadOnlyCollection<KeyValuePair<int, string>> LcFlowRegimeTypes { get; private set; }
        public IReadOnlyCollection<KeyValuePair<int, string>> LcTypes { get; private set; }
        public IReadOnlyCollection<KeyValuePair<int, string>> LcInjectionWorkflowTypes { get; private set; }

        /// <summary>
        /// Create new MethodConfigOpts with the given logger value.
        /// </summary>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static MethodConfigOpts? Create(ILogger? logger)
        {
            // BaseDirectory is the directory the program was loaded from, so the settings file
            // must sit beside the binaries, not in the working directory.
            string moduleDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string settingsFileName = Path.Combine(moduleDirectory, InstMethodConfigSettingsFileName);
            bool isExists = Helpers.Utilities.TryValidFileExists(settingsFileName);
            MethodConfigOpts? instance = null;

            // When the file is missing, the read is skipped and Create returns null. Callers must
            // handle that case separately from a failed read.
            if (isExists)
            {
                try
                {
                    string jsonText = File.ReadAllText(settingsFileName);
                    instance = JsonConvert.DeserializeObject<MethodConfigOpts>(jsonText);
                }
                catch (Exception e)
                {
                    // An I/O error or malformed JSON is logged if a logger was given, then a
                    // default instance replaces it. A present but unreadable file therefore still
                    // gives a non-null result.
                    logger?.LogError(e, "MethodConfigOpts");
                    instance = new MethodConfigOpts();
                }
            }

            return instance;
        }

        /// <summary>
        /// Yields, in source order, each entry whose CardModel, MsFamily and MsModel equal
        /// selectedCardModel, FamilyName and ModelName, compared ordinally and ignoring case. For
        /// example, CardModel "abc" matches a selected "ABC". As an iterator it does nothing until
        /// enumerated. The Version parse therefore throws on the first enumeration if DriverVersion
        /// is null or malformed, and each new enumeration walks source again.
        /// </summary>
        public IEnumerable<TemplateMethodMetadata> GetMatchMsMetadata(IEnumerable<TemplateMethodMetadata> source,
            string selectedCardModel, ModuleInfo moduleInfo)
        {
            var selectedDriverVersion = new Version(moduleInfo.DriverVersion);
            foreach (TemplateMethodMetadata metadata in source)
            {
                // string.Compare returns 0 for two nulls, so an entry and a module that both lack
                // a value still match on that field.
                if (String.Compare(metadata.CardModel, selectedCardModel, StringComparison.OrdinalIgnoreCase) == 0 &&
                    String.Compare(metadata.MsFamily, moduleInfo.FamilyName, StringComparison.OrdinalIgnoreCase) == 0 &&
                    String.Compare(metadata.MsModel, moduleInfo.ModelName,
                        StringComparison.OrdinalIgnoreCase) == 0)
                {
                    yield return metadata;
                }
            }
        }

        /// <summary>
        /// Applies the same lazy, case-insensitive filter for LC modules, over five fields that
        /// must all match: CardModel to selectedCardModel, LcFlowRegime to FlowRegime,
        /// LcInjectionWorkflow to InjectionWorkflow, LcType to LcType, and LcDriverId to LcModel.
        /// Removing any clause widens the set of matches.
        /// </summary>
        public IEnumerable<TemplateMethodMetadata> GetMatchLcMetadata(IEnumerable<TemplateMethodMetadata> source, string selectedCardModel,
                    LcModuleInfo lcModuleInfo)
        {
            var selectedDriverVersion = new Version(lcModuleInfo.DriverVersion);

            foreach (TemplateMethodMetadata metadata in source)
            {
                if (string.Compare(metadata.CardModel, selectedCardModel, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(metadata.LcFlowRegime, lcModuleInfo.FlowRegime, StringComparison.OrdinalIgnoreCase) ==
                    0 &&
                    string.Compare(metadata.LcInjectionWorkflow, lcModuleInfo.InjectionWorkflow,
                        StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(metadata.LcType, lcModuleInfo.LcType, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(metadata.LcDriverId, lcModuleInfo.LcModel, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    yield return metadata;
                }
            }
        }

        /// <summary>
        /// Gives all seventeen tables a fresh empty list. A new table property must be added here
        /// too, or it stays null after default construction.
        /// </summary>
        private void Initialization()
        {
            DisplayNameTypes = new List<KeyValuePair<int,string>>();
            MethodRunTypes = new List<KeyValuePair<int,string>>();
            CardModelTypes = new List<KeyValuePair<int,string>>();
            MsFamilyTypes = new List<KeyValuePair<int, string>>();
            MsModelOptionTypes = new List<KeyValuePair<int,string>>();
            MsModelTypes = new List<KeyValuePair<int,string>>();
            LcDriverIdTypes = new List<KeyValuePair<int, string>>();
            InstrumentMethodTypes = new List<KeyValuePair<int,string>>();
            CardTypes = new List<KeyValuePair<int, string>>();
            ColumnLengthTypes = new List<KeyValuePair<int, string>>();
            ColumnDiameterTypes = new List<KeyValuePair<int, string>>();
            ApplicationModes = new List<KeyValuePair<int, string>>();
            ApplicationTypes = new List<KeyValuePair<int, string>>();
            MethodTypes = new List<KeyValuePair<int, string>>();
            LcFlowRegimeTypes = new List<KeyValuePair<int, string>>();
            LcTypes = new List<KeyValuePair<int, string>>();
            LcInjectionWorkflowTypes = new List<KeyValuePair<int, string>>();
        }
    }
}
