// Small replacement of the service contracts (Brimerel.Xcalibur.Service.Contracts) and of the
// client interface of the card extension module (Brimerel.Xcalibur.Service.Module.ViExtension):
// interfaces and enumerations only; the host hands in their implementations.
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Contracts
{
    public interface IGlobalLogger
    {
        ILogger GetLogger();
    }
}

namespace Brimerel.Xcalibur.Service.Contracts.Acquisition
{
    public interface IAcquisitionController
    {
        void RaiseUserError();
    }
}

namespace Brimerel.Xcalibur.Service.Contracts.Auditing
{
    public enum FileTrackingStatus
    {
        Create,
        Created,
        OverWrite,
    }

    public interface IAuditTrailManager
    {
        Task LogFileTrackingAndCommit(string fileName, FileTrackingStatus status, string reason);
        Task LogEventRecordAndCommit(string userName, string eventText, string comment);
    }
}

namespace Brimerel.Xcalibur.Service.Contracts.Constants
{
    public enum MethodDeployErrorIds
    {
        NoError,
        UnknownError,
    }
}

namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    public interface IGhCardsInfo
    {
        GhCardDetails GetCardDetails(string cardId, bool refresh);
        GatesheadConfigurationResponse GetGhConfiguration(bool refresh);
    }
}
