// Small replacement of the shared models library (Brimerel.Xcalibur.Common.Models): the error
// messages, error codes, global options and exceptions that the module uses.
using System;
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Common.Models
{
    /// <summary>
    /// Error codes of the method download session.
    /// </summary>
    public enum ErrorCode
    {
        MethodDownload_No_Template_List = 1300,
        MethodDownload_Cannot_Be_Started = 1301,
        MethodDownload_SessionId_Does_Not_Match = 1302,
        MethodDownload_Cannot_Be_Resumed = 1303,
        MethodDownload_Session_Does_Not_Match = 1304,
        MethodDownload_Server_Not_Allowed = 1305,
        MethodDownload_Fail_Get_Download_Url = 1306,
        MethodDownload_Demo_Error = 1307,
        MethodDownload_Fail_Download = 1308,
    }

    /// <summary>
    /// User facing messages by error id; some are format strings.
    /// </summary>
    public static class ErrorMessageContainer
    {
        public static IReadOnlyDictionary<int, string> ErrorMessageDictionary { get; } = new Dictionary<int, string>
        {
            [200] = "The audit trail record could not be written.",
            [(int)ErrorCode.MethodDownload_No_Template_List] = "No template methods were given to download.",
            [(int)ErrorCode.MethodDownload_Cannot_Be_Started] = "The method download session cannot be started.",
            [(int)ErrorCode.MethodDownload_SessionId_Does_Not_Match] = "The session id {0} does not match the current session id {1}.",
            [(int)ErrorCode.MethodDownload_Cannot_Be_Resumed] = "The method download session cannot be resumed in state {0}.",
            [(int)ErrorCode.MethodDownload_Session_Does_Not_Match] = "The method download session in state {0} cannot be resumed: the session id {1} does not match the current session id {2}.",
            [(int)ErrorCode.MethodDownload_Server_Not_Allowed] = "The agent service does not allow a cloud connection.",
            [(int)ErrorCode.MethodDownload_Fail_Get_Download_Url] = "The download URL of a template method could not be obtained.",
            [(int)ErrorCode.MethodDownload_Demo_Error] = "Demo scenario: the download failed on purpose.",
            [(int)ErrorCode.MethodDownload_Fail_Download] = "A template method could not be downloaded.",
            [1400] = "No template methods were selected.",
            [1401] = "The template zip file does not exist.",
            [1402] = "A template method pair could not be updated.",
            [1403] = "The template zip file {0} could not be read.",
            [1404] = "The template update could not be committed.",
        };
    }

    /// <summary>
    /// Options of the running service; bit 0 of Options is simulation.
    /// </summary>
    public class GlobalData
    {
        public int Options { get; set; }
    }
}

namespace Brimerel.Xcalibur.Common.Models.Exceptions
{
    /// <summary>
    /// An exception that carries a numeric error id.
    /// </summary>
    public class XcsIdException : Exception
    {
        public XcsIdException()
        {
        }

        public XcsIdException(int errorId, string message) : base(message)
        {
            ErrorId = errorId;
        }

        public XcsIdException(int errorId, string message, Exception inner) : base(message, inner)
        {
            ErrorId = errorId;
        }

        public int ErrorId { get; }
    }

    /// <summary>
    /// A failed call of a web service.
    /// </summary>
    public class XcsWebClientException : Exception
    {
        public XcsWebClientException(string errorMessage) : base(errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }
}
