/*
 * Declares an asynchronous download session: start from template pairs returning an id, query
 * status, cancel, retry, set a demo scenario, and read detected matched templates.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
	public interface IMethodDownloadSession
	{
		Task<GhMethodDownloadSessionStatus> GetStatus();
		Task<string> StartDownloadSession(Dictionary<string, GhMatchedMethodTemplate> templatePairs);
		Task CancelDownloadSession(string sessionId = null);
		Task RetryDownloadSession(string sessionId);
		Task SetDemoScenario(int demo);

		Task<Dictionary<string, GhMatchedMethodTemplate>> GetDetectedMatchedLatestTemplate();
	}
}
