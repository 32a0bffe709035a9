/*
 * Holds the state of one manual session: an id, a zip file name, an extract path and the
 * instrument method metadata collected for it. The class has no constructor, so every property is
 * null until Initialize or Reset runs.
 */
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManual
{
    public class ManualSessionInfo
    {
        public string SessionId { get; private set; }
        public string ZipFileName { get; private set; }
        public string ExtractPath { get; private set; }
        public List<InstrumentMethodMetadata> InstrumentMethodMetadata { get; set; }

        public void Initialize(string sessionId, string zipFileName, string extractPath)
        {
            // Reset runs first, so metadata from an earlier session is dropped. The list is
            // replaced rather than cleared, so anyone still holding the old list keeps its items.
            Reset();

            SessionId = sessionId;
            ZipFileName = zipFileName;
            ExtractPath = extractPath;
        }
        
        public void Reset()
        {
            SessionId = System.Guid.Empty.ToString("D");
            ZipFileName = string.Empty;
            ExtractPath = string.Empty;

            InstrumentMethodMetadata = new List<InstrumentMethodMetadata>();
        }
    }
}
