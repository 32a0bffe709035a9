/*
 * Describes one template method: its identifiers, its card, column and application settings, and
 * the MS and LC attributes that the match filters compare. The constructor sets every string to
 * empty, the duration to zero and the FAIMS flag to false, so a new instance has no null strings.
 * Copy takes the interface-level fields from another instance but leaves AssetId and
 * TemplateMethodFullName unchanged.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class TemplateMethodMetadata : ITemplateMethodMetadata
    {
        public TemplateMethodMetadata()
        {
            Initialization();
        }

        /// <summary>
        /// IgnoreDataMember keeps the asset id out of serialization by any serializer that honours
        /// data-contract attributes, so it is not stored with the rest of the metadata.
        /// </summary>
        [IgnoreDataMember]
        public string AssetId { get; set; }
        
        [DataMember]
        public string TemplateMethodFullName { get; set; }
        [DataMember]
        public string CardType { get; set; }
        [DataMember]
        public string ColumnLength { get; set; }
        [DataMember]
        public string ColumnDiameter { get; set; }
        [DataMember]
        public string ApplicationMode { get; set; }
        [DataMember]
        public string ApplicationType { get; set; }
        [DataMember]
        public string MethodType { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string InstMethodType { get; set; }
        [DataMember]
        public string MethodRun { get; set; }
        [DataMember]
        public double MethodDurationTime { get; set; }
        [DataMember]
        public string CardModel { get; set; }
        [DataMember]
        public string CRC { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public bool IsFaimsConfigured { get; set; }
        [DataMember]
        public string MsTemplateMethodFileVersion { get; set; }
        [DataMember]
        public string MsFamily { get; set; }
        [DataMember]
        public string MsModel { get; set; }
        [DataMember]
        public string LcDriverId { get; set; }
        [DataMember]
        public string LcTemplateMethodFileVersion { get; set; }
        [DataMember]
        public string LcFlowRegime { get; set; }
        [DataMember]
        public string LcType { get; set; }
        [DataMember]
        public string LcInjectionWorkflow { get; set; }

        /// <summary>
        /// Copies twenty-two fields from source: every property except AssetId and
        /// TemplateMethodFullName, which keep this instance's values. A property added to the
        /// interface must also be added here, or copies drop it without any error. A null source
        /// throws NullReferenceException on the first read.
        /// </summary>
        public void Copy(ITemplateMethodMetadata source)
        {
            Description = source.Description;
            MethodDurationTime = source.MethodDurationTime;
            InstMethodType = source.InstMethodType;
            CardModel = source.CardModel;
            CardType = source.CardType;
            MethodRun = source.MethodRun;
            CRC = source.CRC;
            DisplayName = source.DisplayName;
            ColumnLength = source.ColumnLength;
            ColumnDiameter = source.ColumnDiameter;
            ApplicationMode = source.ApplicationMode;
            ApplicationType = source.ApplicationType;
            MethodType = source.MethodType;
            MsTemplateMethodFileVersion = source.MsTemplateMethodFileVersion;
            MsFamily = source.MsFamily;
            MsModel = source.MsModel;
            IsFaimsConfigured = source.IsFaimsConfigured;
            LcTemplateMethodFileVersion = source.LcTemplateMethodFileVersion;
            LcDriverId = source.LcDriverId;
            LcType = source.LcType;
            LcInjectionWorkflow = source.LcInjectionWorkflow;
            LcFlowRegime = source.LcFlowRegime;
        }

        /// <summary>
        /// Sets all twenty-four properties to empty, zero or false. This is the only place defaults
        /// are given, so a new property needs an entry here or it starts as null.
        /// </summary>
        private void Initialization()
        {
            AssetId = string.Empty;
            TemplateMethodFullName = string.Empty;
            Description = string.Empty;
            InstMethodType = string.Empty;
            MethodRun = string.Empty;
            CardModel = string.Empty;
            CardType = string.Empty;
            MethodDurationTime = 0;
            CRC = string.Empty;
            DisplayName = string.Empty;
            ColumnLength = string.Empty;
            ColumnDiameter = string.Empty;
            ApplicationMode = string.Empty;
            ApplicationType = string.Empty;
            MethodType = string.Empty;
            MsTemplateMethodFileVersion = string.Empty;
            MsFamily = string.Empty;
            MsModel = string.Empty;
            IsFaimsConfigured = false;
            LcTemplateMethodFileVersion = string.Empty;
            LcDriverId = string.Empty;
            LcType = string.Empty;
            LcInjectionWorkflow = string.Empty;
            LcFlowRegime = string.Empty;
        }
    }
}
