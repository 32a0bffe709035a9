// Small replacement of the shared models library: the gateshead (LC/MS) configuration, the mode
// selections and the method tree types that the module uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brimerel.Xcalibur.Common.Models.Experiment.Capabilities;

namespace Brimerel.Xcalibur.Common.Models.Experiment.Capabilities
{
    public class GhInfoCapability
    {
        public enum GhRunMode
        {
            Single,
            TandemLcMs,
        }
    }
}

namespace Brimerel.Xcalibur.Common.Models.GatesheadConfiguration
{
    public class ModuleInfo
    {
        public string FamilyName { get; set; }
        public string ModelName { get; set; }
        public string DriverVersion { get; set; }
    }

    public class LcModuleInfo : ModuleInfo
    {
        public string LcModel { get; set; }
        public string FlowRegime { get; set; }
        public string LcType { get; set; }
        public string InjectionWorkflow { get; set; }

        /// <summary>
        /// The upper case initials of the words of the LC model, flow regime, LC type and injection
        /// workflow, for example "Nano LC", "Nano Flow", "Gradient", "Direct" gives "NLNFGD".
        /// </summary>
        public string ConvertToAbbreviation()
        {
            return string.Concat(new[] { LcModel, FlowRegime, LcType, InjectionWorkflow }
                .SelectMany(field => (field ?? string.Empty).Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(word => char.ToUpperInvariant(word[0])));
        }
    }

    public class GatesheadConfigurationResponse
    {
        public LcModuleInfo AsModuleInfo { get; set; }
        public ModuleInfo MsModuleInfo { get; set; }
        public bool CanLcSupportTandemMode { get; set; }
        public bool IsFullGatesheadConfiguration { get; set; }
    }

    /// <summary>
    /// The card type, run mode and modules a user selected.
    /// </summary>
    public class ModeSelection
    {
        public ModeSelection()
        {
        }

        public ModeSelection(string cartType, GhInfoCapability.GhRunMode runMode, ModuleInfo msModuleInfo, LcModuleInfo lcModuleInfo)
        {
            NanoCartType = cartType;
            RunMode = runMode;
            MsModuleInfo = msModuleInfo;
            LcModuleInfo = lcModuleInfo;
        }

        public string NanoCartType { get; set; }
        public GhInfoCapability.GhRunMode RunMode { get; set; }
        public ModuleInfo MsModuleInfo { get; set; }
        public LcModuleInfo LcModuleInfo { get; set; }

        /// <summary>
        /// The file name, with its extension, of the default method of this selection, for example
        /// "C18_NLNFGD_Single_30min_MS1.2_LC2.0.meth".
        /// </summary>
        public string CreateDefaultMethodName(string lcAbbreviation, double duration, Version msVersion, Version lcVersion)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}min_MS{4}_LC{5}.meth",
                NanoCartType, lcAbbreviation, RunMode, duration, msVersion, lcVersion);
        }

        /// <summary>
        /// True when the other selection has the same card type, run mode and module values.
        /// </summary>
        public bool IsSameModeSelection(ModeSelection other)
        {
            return other != null && NanoCartType == other.NanoCartType && RunMode == other.RunMode &&
                   IsSameModule(MsModuleInfo, other.MsModuleInfo) && IsSameLcModule(LcModuleInfo, other.LcModuleInfo);
        }

        private static bool IsSameModule(ModuleInfo first, ModuleInfo second)
        {
            if (first == null || second == null)
            {
                return first == second;
            }

            return first.FamilyName == second.FamilyName && first.ModelName == second.ModelName && first.DriverVersion == second.DriverVersion;
        }

        private static bool IsSameLcModule(LcModuleInfo first, LcModuleInfo second)
        {
            return IsSameModule(first, second) && (first == null || (first.LcModel == second.LcModel &&
                first.FlowRegime == second.FlowRegime && first.LcType == second.LcType && first.InjectionWorkflow == second.InjectionWorkflow));
        }
    }

    public class DefaultMethodSelection : ModeSelection
    {
        public string ApplicationMode { get; set; }
        public string ApplicationType { get; set; }
        public string MethodType { get; set; }
        public double MethodLength { get; set; }
        public bool IsForInstSetup { get; set; }
        public bool OverwriteDefaultMethod { get; set; }
    }

    public class DefaultMethodResponse
    {
        public string DefaultMethodFileName { get; set; } = string.Empty;
        public ushort ErrorId { get; set; }
    }

    public class DefaultMethodValidationResponse
    {
        public string[] ModifiedDefaultInstrumentMethods { get; set; } = Array.Empty<string>();
    }

    public enum MethodTreeType
    {
        ApplicationMode,
        ApplicationType,
        MethodType,
        MethodLength,
    }

    public class MethodTreeNode
    {
        public string Name { get; set; }
        public MethodTreeType Type { get; set; }
        public List<MethodTreeNode> Children { get; } = new List<MethodTreeNode>();
    }

    public class MethodTreeMethodLengthNode : MethodTreeNode
    {
        public string DefaultMethodFolder { get; set; }
        public bool IsDefaultFileTempered { get; set; }
        public bool IsDefaultFileExistInGhDefaultMethodFolder { get; set; }
    }

    public class MethodTreeResponse
    {
        public List<MethodTreeNode> Root { get; } = new List<MethodTreeNode>();
    }
}
