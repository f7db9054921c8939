/*
 * Holds the number, size, retrieval flag and text of one message on a POP3 host as plain get/set
 * properties over private fields; nothing here talks to the host, so the caller must fill every
 * value.
 */
namespace GardeNo.Net {
	/// <summary>
	/// Message class returns informations about a message on the POP3 host,
	/// plus can return the message itself.
	/// </summary>
	public class Pop3Message {
		/// <summary>
		/// Initializes a new instance of the Message class.
		/// Blank contructor.
		/// </summary>
		public Pop3Message() {
		}

		///<summary>
		///    Retunrs the message number on the Pop3 host.
		///</summary>
		public long Number {
			get {
				return number;
			}
			set {
				number = value;
			}
		}

		///<summary>
		///    Returns the size of the message on the Pop3 host.
		///</summary>
		public long Bytes {
			get {
				return bytes;
			}
			set {
				bytes = value;
			}
		}

		///<summary>
		///    Returns if the message has been RETR yet.
		///</summary>
		public bool Retrieved {
			get {
				return retrieved;
			}
			set {
				retrieved = value;
			}
		}

		///<summary>
		///    Returns the actual message from the RETR command, Retrieved must be true to get the message.
		///</summary>
		public string Message {
			get {
				return message;
			}
			set {
				message = value;
			}
		}

		/// <summary>
		/// Fields start at their defaults (0, 0, false, null), so Message is null until it is set;
		/// no setter validates a value or ties one field to another, so Retrieved and Message are
		/// set separately.
		/// </summary>
		private long number;
		private long bytes;
		private bool retrieved;
		private string message;
	}
}
