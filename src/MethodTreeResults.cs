/*
 * Keeps one MethodTreeAndFileNameResults per distinct mode selection, matched with
 * IsSameModeSelection. The setter updates the matching record in place or adds a new one under a
 * lock, and the getter looks one up.
 */
using System.Collections.Concurrent;
using System.Linq;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    internal class MethodTreeResults
    {
        public MethodTreeResults()
        {
            _results = new ConcurrentBag<MethodTreeAndFileNameResults>();
        }

        public MethodTreeAndFileNameResults GetMethodTreeAndFileNameResults(ModeSelection modeSelection)
        {
            // Reads without the lock over the bag's snapshot; returns null when no stored record
            // has the same mode selection.
            return _results.FirstOrDefault(record => record.UserModeSelection.IsSameModeSelection(modeSelection));
        }

        /// <summary>
        /// Updates a matching entry in place, otherwise adds it; the check and add run under one
        /// lock, so concurrent callers never both add.
        /// </summary>
        public void SetMethodTreeAndFileNameResults(MethodTreeAndFileNameResults methodResult)
        {
            ModeSelection modeSelection = methodResult.UserModeSelection;

            lock (_results)
            {
                foreach (MethodTreeAndFileNameResults results in _results)
                {
                    if (results.UserModeSelection.IsSameModeSelection(modeSelection))
                    {
                        results.Update(methodResult);
                        return;
                    }
                }

                _results.Add(methodResult);
            }
        }

        /// <summary>
        /// Also serves as the lock object for the setter.
        /// </summary>
        private readonly ConcurrentBag<MethodTreeAndFileNameResults> _results;
    }
}
