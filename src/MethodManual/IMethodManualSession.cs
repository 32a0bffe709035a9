/*
 * Declares reading the matched latest templates from a zip file name, then starting an update with
 * a chosen set of those pairs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManual
{
    public interface IMethodManualSession
    {
        Task<Dictionary<string, GhMatchedMethodTemplate>> GetMatchedLatestTemplates(string zipFileName);
        Task StartLatestTemplatesUpdate(Dictionary<string, GhMatchedMethodTemplate> selectedTemplatePairs);
    }
}
