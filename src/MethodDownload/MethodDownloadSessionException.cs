/*
 * Exception for method download session errors, carrying an integer error id, a message and an
 * optional inner exception through XcsIdException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Brimerel.Xcalibur.Common.Models.Exceptions;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodDownload
{
	[ExcludeFromCodeCoverage]
	class MethodDownloadSessionException : XcsIdException
	{
		public MethodDownloadSessionException()
		{}

		public MethodDownloadSessionException(int errorId, string message) : base(errorId, message)
		{}

		public MethodDownloadSessionException(int errorId, string message, Exception inner) : base(errorId, message, inner)
		{}
	}
}
