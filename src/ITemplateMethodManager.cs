/*
 * Declares template method handling for a download session: initialization with resume flag, base
 * folder, session id and cancellation source; download and unpacked metadata updates with a
 * commit; destination folder creation and deletion; free-space lookup; pairing downloaded metadata
 * by key; and reading unpacked metadata.
 */
using System.Collections.Generic;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    public interface ITemplateMethodManager
    {
        void Initialize(bool isResume, string baseDownloadFolderFullPath, string sessionId, CancellationTokenSource cts);
        void UpdateDownloadMetadata(InstrumentMethodMetadata downloadMetadata);
        void UpdateUnpackedMetadata(GhMatchedMethodTemplate pairedMetadata);
        void CommitUpdate();

        string CreateDestinationFolder(string baseDownloadFolderFullPath, string sessionId);
        void DeleteDestinationFolder(string destFolder);
        long AvailableFreeSpace(string baseDownloadFolderFullPath);
        Dictionary<string, GhMatchedMethodTemplate> PairingDownloadedMethodMetadata(InstrumentMethodMetadata[] metaData);
        List<InstrumentMethodMetadata> GetUnpackedInstrumentMethodMetadata(string extractPath);
    }
}
