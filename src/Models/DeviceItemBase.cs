/*
 * Pairs a device name with that device's method text. The constructor starts both as empty strings
 * rather than null.
 */
namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class DeviceItemBase
    {
        public DeviceItemBase()
        {
            DeviceName = string.Empty;
            DeviceMethodTextData = string.Empty;
        }

        public string DeviceName { get; set; }
        public string DeviceMethodTextData { get; set; }
    }
}
