/*
 * Keeps, for one mode selection, the matched metadata set and a map from a string key to the full
 * name of a default method file. A lookup for an unknown key returns an empty string, and Update
 * merges another result in.
 */
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;

internal class MethodTreeAndFileNameResults
{
    /// <summary>
    /// Uses the default string comparer, so keys match ordinally and case-sensitively; "A" and "a"
    /// are different keys.
    /// </summary>
    readonly Dictionary<string, string> _matchedDefaultMethods;

    public MethodTreeAndFileNameResults(ModeSelection userModeSelection,
        MatchedLcMsMethodMetadata[] matchedMethodConfig)
    {
        this._matchedDefaultMethods = new Dictionary<string, string>();
        this.UserModeSelection = userModeSelection;
        this.MatchedMethodConfig = matchedMethodConfig;
    }

    public ModeSelection UserModeSelection { get; }

    public MatchedLcMsMethodMetadata[] MatchedMethodConfig { get; private set; }

    public string GetMatchedDefaultMethod(string key)
    {
        return this._matchedDefaultMethods.TryGetValue(key,
            out string? methodFullFileName)
            ? methodFullFileName
            : string.Empty;
    }

    public void AddMatchedDefaultMethod(string key, string defaultMethodFullFileName)
    {
        this._matchedDefaultMethods[key] = defaultMethodFullFileName;
    }

    /// <summary>
    /// Replaces the metadata array and copies each incoming pair over this map. Keys found only
    /// here survive, shared keys take the incoming value, and UserModeSelection is kept.
    /// </summary>
    public void Update(MethodTreeAndFileNameResults newMethodResults)
    {
        MatchedMethodConfig = newMethodResults.MatchedMethodConfig;
        foreach (var pair in newMethodResults._matchedDefaultMethods)
        {
            AddMatchedDefaultMethod(pair.Key, pair.Value);
        }
    }
}
