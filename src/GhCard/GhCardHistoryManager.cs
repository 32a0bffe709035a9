/*
 * Keeps a persistent list of the distinct card configurations seen in card-inserted events. The
 * constructor subscribes to the card event stream and loads any earlier list from the history JSON
 * file whose path GatesheadFolders resolves. Each later inserted event looks up the card's
 * details, adds them if no equal entry exists, and rewrites the whole file. One lock guards the
 * list, so readers get a consistent snapshot while events add and save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Brimerel.Xcalibur.Common.Models.GhCard;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Helpers;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodDownload;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Brimerel.Xcalibur.Service.Utilities;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.GhCard
{
    public interface IGhCardHistoryManager
    {
        List<GhCardDetails> GetCardInsertedHistory();
    }

    [Export(typeof(IGhCardHistoryManager))]
    public sealed class GhCardHistoryManager : IGhCardHistoryManager
    {
        private readonly ILogger _logger;

        private GatesheadFolders _ghFolders;

        private IGhCardsInfo _ghCardsInfo;

        private List<GhCardDetails> _ghCardDetailsHistory;
        private readonly object _accessLock = new object();

        [ImportingConstructor]
        public GhCardHistoryManager(ILoggerFactory loggerFactory, IGhCardsInfo cardsInfo, ISubjectWrapper<GhCardEventArgsBase> cardSubject)
        {
            // The logger category is the namespace string of MethodDownloadSession; a null factory
            // leaves _logger null, which the folder helpers tolerate through null-conditional
            // calls.
            _logger = loggerFactory?.CreateLogger(typeof(MethodDownloadSession).Namespace);

            // Building GatesheadFolders creates the history folder, so the later file write has a
            // directory to go in.
            this._ghFolders = new GatesheadFolders(this._logger);

            _ghCardsInfo = cardsInfo;
            cardSubject.Events.Subscribe(
                OnGhCardEvent,
                OnGhCardError,
                () => Console.WriteLine("No More Message"));

            if (File.Exists(_ghFolders.GhUniqueInsertedCardHistoryFileName))
            {
                var jhistory = File.ReadAllText(_ghFolders.GhUniqueInsertedCardHistoryFileName);
                _ghCardDetailsHistory = JsonConvert.DeserializeObject<List<GhCardDetails>>(jhistory);
            }
            else
            {
                _ghCardDetailsHistory = new List<GhCardDetails>();
            }
        }

        public List<GhCardDetails> GetCardInsertedHistory()
        {
            lock (_accessLock)
            {
                // Returns a new list of new GhCardDetails built from each stored entry, so callers
                // never hold the list that the event handler adds to.
                return _ghCardDetailsHistory.Select(entry => new GhCardDetails(entry)).ToList();
            }
        }
        
        private void OnGhCardEvent(GhCardEventArgsBase args)
        {
            // Only GhCardInsertedEventArgs are acted on; every other event kind falls through
            // without touching the history.
            if (args is GhCardInsertedEventArgs)
            {
                lock (_accessLock)
                {
                    var cardDetails = _ghCardsInfo.GetCardDetails(args.CardId, true);
                    if (!IsInHistory(cardDetails))
                    {
                        _ghCardDetailsHistory?.Add(cardDetails);

                        // save changes
                        var jCardInsertedHistory = JsonConvert.SerializeObject(this._ghCardDetailsHistory);
                        // The full list is serialized each time, so the file mirrors memory, and a
                        // card already in the history causes no write; the write happens inside
                        // the lock, so two events cannot interleave their file writes.
                        File.WriteAllText(_ghFolders.GhUniqueInsertedCardHistoryFileName, jCardInsertedHistory);
                    }
                }
            }
            return;
        }

        private bool IsInHistory(GhCardDetails cardDetails)
        {
            // Entries match on CardType, Model and both column dimensions; because double.Epsilon
            // is the smallest positive double, the tolerance test holds only for identical values,
            // e.g. 75.0 and 75.0 match but 75.0 and 75.0001 do not.
            return _ghCardDetailsHistory.Any(
                cd => cardDetails.CardType == cd.CardType && cardDetails.Model == cd.Model
                                            && Math.Abs(cardDetails.ColumnInternalDiameterInMicroM - cd.ColumnInternalDiameterInMicroM) < double.Epsilon
                                            && Math.Abs(cardDetails.ColumnLengthInCm - cd.ColumnLengthInCm) < double.Epsilon);
        }

        private void OnGhCardError(Exception ex)
        {
            return;
        }
    }
}
