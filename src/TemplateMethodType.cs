/*
 * Identifies the template kind: MS only, LC only, or combined LC-MS.
 */
namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    public enum TemplateMethodType
    {
        Ms = 0,
        Lc = 1,
        LcMs = 2,
    }
}
