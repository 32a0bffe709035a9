/*
 * Keeps, for one mode selection, the matched LC and MS metadata set and a map from method duration
 * to the full name of a default method file. A lookup for an unknown duration returns an empty
 * string instead of throwing. Update merges another result into this one.
 */
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    internal class MethodLengthAndFileNameResults
    {
        /// <summary>
        /// Keys are doubles compared exactly, so 60.0 and 60.0000001 are separate entries.
        /// </summary>
        readonly Dictionary<double, string> _matchedDefaultMethods;

        public MethodLengthAndFileNameResults(ModeSelection userModeSelection,
            MatchedLcMsMethodMetadata[] matchedMethodConfig)
        {
            this._matchedDefaultMethods = new Dictionary<double, string>();
            this.UserModeSelection = userModeSelection;
            this.MatchedMethodConfig = matchedMethodConfig;
        }

        public ModeSelection UserModeSelection { get; }

        public MatchedLcMsMethodMetadata[] MatchedMethodConfig { get; private set; }

        public string GetMatchedDefaultMethod(double duration)
        {
            return this._matchedDefaultMethods.TryGetValue(duration,
                out string? defaultMethodFileName)
                ? defaultMethodFileName
                : string.Empty;
        }

        public void AddMatchedDefaultMethod(double duration, string defaultMethodFullFileName)
        {
            // Assigning through the indexer adds or overwrites, so a repeated duration keeps the
            // last file name.
            this._matchedDefaultMethods[duration] = defaultMethodFullFileName;
        }

        /// <summary>
        /// Takes the other result's metadata array and merges its map into this one. With {30:a,
        /// 60:b} here and {60:c, 90:d} incoming, the map becomes {30:a, 60:c, 90:d}.
        /// UserModeSelection stays as it was.
        /// </summary>
        public void Update(MethodLengthAndFileNameResults newMethodResults)
        {
            MatchedMethodConfig = newMethodResults.MatchedMethodConfig;
            foreach (var pair in newMethodResults._matchedDefaultMethods)
            {
                AddMatchedDefaultMethod(pair.Key, pair.Value);
            }
        }
    }
}
