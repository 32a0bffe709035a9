// Plain stand-ins for the services of the host program that loads the module: the audit trail,
// the card information of the card device, the acquisition controller and the global logger.
// They let the module run outside the host; the host data file stands in for the instrument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Brimerel.Xcalibur.Service.Host
{
    /// <summary>
    /// The host data file: the global options, the gateshead configuration and the cards by id.
    /// </summary>
    public class HostData
    {
        public int Options { get; set; }
        public GatesheadConfigurationResponse GhConfiguration { get; set; }
        public Dictionary<string, GhCardDetails> Cards { get; set; } = new Dictionary<string, GhCardDetails>();

        public static HostData Load(string fileName)
        {
            return JsonConvert.DeserializeObject<HostData>(File.ReadAllText(fileName));
        }
    }

    /// <summary>
    /// Stand-in for the host's audit trail: prints each record to standard output.
    /// </summary>
    public class ConsoleAuditTrailManager : IAuditTrailManager
    {
        public Task LogFileTrackingAndCommit(string fileName, FileTrackingStatus status, string reason)
        {
            Console.WriteLine($"audit: file {status} [{fileName}] {reason}");
            return Task.CompletedTask;
        }

        public Task LogEventRecordAndCommit(string userName, string eventText, string comment)
        {
            Console.WriteLine($"audit: event [{userName}] {eventText} {comment}".TrimEnd());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Stand-in for the card device's information service: answers from the host data file.
    /// </summary>
    public class HostDataGhCardsInfo : IGhCardsInfo
    {
        private readonly HostData _hostData;

        public HostDataGhCardsInfo(HostData hostData)
        {
            _hostData = hostData;
        }

        public GhCardDetails GetCardDetails(string cardId, bool refresh)
        {
            if (cardId == null || !_hostData.Cards.TryGetValue(cardId, out var card))
            {
                throw new KeyNotFoundException($"Unknown card id [{cardId}]");
            }

            return new GhCardDetails(card);
        }

        public GatesheadConfigurationResponse GetGhConfiguration(bool refresh)
        {
            return _hostData.GhConfiguration;
        }
    }

    /// <summary>
    /// Stand-in for the host's acquisition controller: prints that a user error was raised.
    /// </summary>
    public class ConsoleAcquisitionController : IAcquisitionController
    {
        public void RaiseUserError()
        {
            Console.WriteLine("acquisition: a user error was raised");
        }
    }

    /// <summary>
    /// Stand-in for the host's global logger, over the host's logger factory.
    /// </summary>
    public class GlobalLogger : IGlobalLogger
    {
        private readonly ILogger _logger;

        public GlobalLogger(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("Global");
        }

        public ILogger GetLogger()
        {
            return _logger;
        }
    }
}
