// Small replacement of the shared models library: the column card details and events, and the
// method download session models and events that the module uses.
using System;

namespace Brimerel.Xcalibur.Common.Models.GhCard
{
    public class GhCardDetails
    {
        public GhCardDetails()
        {
        }

        public GhCardDetails(GhCardDetails source)
        {
            CardType = source.CardType;
            Model = source.Model;
            ColumnInternalDiameterInMicroM = source.ColumnInternalDiameterInMicroM;
            ColumnLengthInCm = source.ColumnLengthInCm;
        }

        public string CardType { get; set; }
        public string Model { get; set; }
        public double ColumnInternalDiameterInMicroM { get; set; }
        public double ColumnLengthInCm { get; set; }
    }
}

namespace Brimerel.Xcalibur.Common.Models.GhCard.Events
{
    public class GhCardEventArgsBase : EventArgs
    {
        public GhCardEventArgsBase(string cardId)
        {
            CardId = cardId;
        }

        public string CardId { get; }
    }

    public class GhCardInsertedEventArgs : GhCardEventArgsBase
    {
        public GhCardInsertedEventArgs(string cardId) : base(cardId)
        {
        }
    }

    public class GhCardStatus
    {
        public string MsErrorId { get; set; }
    }

    public class GhCardFailureEventArgs : GhCardEventArgsBase
    {
        public GhCardFailureEventArgs(string cardId, GhCardStatus status) : base(cardId)
        {
            Status = status;
        }

        public GhCardStatus Status { get; }
    }
}

namespace Brimerel.Xcalibur.Common.Models.GhMethodDownload.Events
{
    public class GhMethodDownloadSessionEventArgsBase : EventArgs
    {
        public GhMethodDownloadSessionEventArgsBase(string sessionId)
        {
            SessionId = sessionId;
        }

        public string SessionId { get; }
    }

    public class GhMethodDownloadSessionProgressEventArgs : GhMethodDownloadSessionEventArgsBase
    {
        public GhMethodDownloadSessionProgressEventArgs(string sessionId, double percentage) : base(sessionId)
        {
            Percentage = percentage;
        }

        public double Percentage { get; }
    }

    public class GhMethodDownloadSessionCompletedEventArgs : GhMethodDownloadSessionEventArgsBase
    {
        public GhMethodDownloadSessionCompletedEventArgs(string sessionId, DateTime completedDateTime) : base(sessionId)
        {
            CompletedDateTime = completedDateTime;
        }

        public DateTime CompletedDateTime { get; }
    }

    public class GhMethodDownloadSessionErrorEventArgs : GhMethodDownloadSessionEventArgsBase
    {
        public GhMethodDownloadSessionErrorEventArgs(string sessionId, string message) : base(sessionId)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class GhMethodDownloadSessionCancelledEventArgs : GhMethodDownloadSessionEventArgsBase
    {
        public GhMethodDownloadSessionCancelledEventArgs(string sessionId) : base(sessionId)
        {
        }
    }
}

namespace Brimerel.Xcalibur.Common.Models.GhMethodDownload.Model
{
    public enum GhMethodDownloadSessionState
    {
        Idle,
        Downloading,
        Cancelling,
        Completed,
        Error,
    }

    public class GhMethodDownloadSessionStatus
    {
        public GhMethodDownloadSessionState State { get; set; }
        public string SessionId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// An LC template and the MS template it pairs with.
    /// </summary>
    public class GhMatchedMethodTemplate
    {
        public GhMatchedMethodTemplate(InstrumentMethodMetadata lc, InstrumentMethodMetadata ms)
        {
            Lc = lc;
            Ms = ms;
        }

        public InstrumentMethodMetadata Lc { get; }
        public InstrumentMethodMetadata Ms { get; }
    }

    /// <summary>
    /// A template method as the agent service describes it.
    /// </summary>
    public class InstrumentMethodMetadata
    {
        public InstrumentMethodMetadata(string assetId, string displayName, string description, string crc, string templateMethodName,
            string instMethodType, string methodRun, string cardModel, string cardType, string columnLength, string columnDiameter,
            string applicationMode, string applicationType, double methodDurationTime, string methodType, string msFamily, string msModel,
            bool isFaimsConfigured, string msTemplateMethodFileVersion, string lcTemplateMethodFileVersion, string lcDriverId,
            string lcFlowRegime, string lcType, string lcInjectionWorkflow, bool deleted, DateTime createdDate, DateTime modifiedDate)
        {
            AssetId = assetId;
            DisplayName = displayName;
            Description = description;
            Crc = crc;
            TemplateMethodName = templateMethodName;
            InstMethodType = instMethodType;
            MethodRun = methodRun;
            CardModel = cardModel;
            CardType = cardType;
            ColumnLength = columnLength;
            ColumnDiameter = columnDiameter;
            ApplicationMode = applicationMode;
            ApplicationType = applicationType;
            MethodDurationTime = methodDurationTime;
            MethodType = methodType;
            MsFamily = msFamily;
            MsModel = msModel;
            IsFaimsConfigured = isFaimsConfigured;
            MsTemplateMethodFileVersion = msTemplateMethodFileVersion;
            LcTemplateMethodFileVersion = lcTemplateMethodFileVersion;
            LcDriverId = lcDriverId;
            LcFlowRegime = lcFlowRegime;
            LcType = lcType;
            LcInjectionWorkflow = lcInjectionWorkflow;
            Deleted = deleted;
            CreatedDate = createdDate;
            ModifiedDate = modifiedDate;
        }

        public string AssetId { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Crc { get; set; }
        public string TemplateMethodName { get; set; }
        public string InstMethodType { get; set; }
        public string MethodRun { get; set; }
        public string CardModel { get; set; }
        public string CardType { get; set; }
        public string ColumnLength { get; set; }
        public string ColumnDiameter { get; set; }
        public string ApplicationMode { get; set; }
        public string ApplicationType { get; set; }
        public double MethodDurationTime { get; set; }
        public string MethodType { get; set; }
        public string MsFamily { get; set; }
        public string MsModel { get; set; }
        public bool IsFaimsConfigured { get; set; }
        public string MsTemplateMethodFileVersion { get; set; }
        public string LcTemplateMethodFileVersion { get; set; }
        public string LcDriverId { get; set; }
        public string LcFlowRegime { get; set; }
        public string LcType { get; set; }
        public string LcInjectionWorkflow { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedDate { get; }
        public DateTime ModifiedDate { get; }
    }
}
