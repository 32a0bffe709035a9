/*
 * Declares template method metadata in layers: base properties shared by every template method,
 * MS-specific and LC-specific extensions, and ITemplateMethodMetadata, which inherits both so one
 * object carries MS and LC fields together. Column length and diameter are strings here; only
 * MethodDurationTime is numeric.
 */
using Newtonsoft.Json;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public interface IBaseMethodMetadata
    {
        string TemplateMethodFullName { get; set; }
        string Description { get; set; }
        string InstMethodType { get; set; }
        string MethodRun { get; set; }
        double MethodDurationTime { get; set; }
        string CardModel { get; set; }
        string CRC { get; set; }
        string DisplayName { get; set; }
        string ColumnLength { get; set; }
        string ColumnDiameter { get; set; }
        string ApplicationMode { get; set; }
        string ApplicationType { get; set; }
        string MethodType { get; set; }
    }
    public interface IMsMethodMetadata : IBaseMethodMetadata
    {
        string MsTemplateMethodFileVersion { get; set; }
        string MsFamily { get; set; }
        string MsModel { get; set; }
        bool IsFaimsConfigured { get; set; }
        string CardType { get; set; }
    }

    public interface ILcMethodMetadata : IBaseMethodMetadata
    {
        string LcDriverId { get; set; }
        string LcTemplateMethodFileVersion { get; set; }
        string LcFlowRegime { get; set; }
        string LcType { get; set; }
        string LcInjectionWorkflow { get; set; }
    }

    /// <summary>
    /// Both parents derive from IBaseMethodMetadata, so an implementing class declares the base
    /// properties once.
    /// </summary>
    public interface ITemplateMethodMetadata : IMsMethodMetadata, ILcMethodMetadata
    {
        void Copy(ITemplateMethodMetadata source);
    }
}
