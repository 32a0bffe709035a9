/*
 * Describes one split output: a device's name and method text plus a target file full name, which
 * is null until set.
 */
namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class SplitMethodItem : DeviceItemBase
    {
        public string SplitMethodFullFileName { get; set; }
    }
}
