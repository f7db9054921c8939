/*
 * Carries a server-side error to callers by keeping the original exception's type name and
 * ToString text, which the message embeds.
 */
using GardeNo.Utilities;
using System;

namespace GardeNo.Net {
	[Serializable]
	public class ServerException : Exception {
		public ServerException(string originalExceptionName, string originalExceptionToString)
			: base(string.Format("ServerException occured (original exception type '{0}' with message: {1})", originalExceptionName, originalExceptionToString)) {
			ArgumentChecker.CheckNotNull(originalExceptionName, nameof(originalExceptionName));
			ArgumentChecker.CheckNotNull(originalExceptionToString, nameof(originalExceptionToString));
			OriginalExceptionTypeName = originalExceptionName;
			OriginalExceptionToString = originalExceptionToString;
		}

		public string OriginalExceptionTypeName { get; }

		public string OriginalExceptionToString { get; }

		/// <summary>
		/// Returns only the server's text, without this exception's own message or stack trace.
		/// </summary>
		public override string ToString() {
			return OriginalExceptionToString;
		}
	}
}
