/*
 * Defines data shapes exchanged with a server: an asset id for a download, the direct download
 * reply, and an agent status report.
 */
using System.Runtime.Serialization;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models.Server
{
    public class DownloadUrlDetail
    {
        public string AssetId { get; set; }
    }

    /// <summary>
    /// Only DataMember properties take part in data-contract serialization. Filename and size are
    /// left out when null, and the serialized names are the lower camel case names given here.
    /// </summary>
    [DataContract]
    public class DirectDownloadResponse
    {
        [DataMember(Name = "presignedUrl")] public string PresignedUrl { get; set; }
        [DataMember(Name = "filename", EmitDefaultValue = false)] public string Filename { get; set; }
        [DataMember(Name = "size", EmitDefaultValue = false)] public long? Size { get; set; }
    }

    [DataContract]
    public class AgentServiceStatus
    {
        [DataMember]
        public string AgentServiceVersion { get; set; }

        [DataMember]
        public bool IsInstrumentConnected { get; set; }

        [DataMember]
        public bool IsCloudConnectAllowed { get; set; }
        
        [DataMember]
        public int IsBusy { get; set; }
    }
}
