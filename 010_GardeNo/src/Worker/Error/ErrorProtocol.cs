/*
 * Collects error and warning entries in one locked list, keeps a running count of non-warning
 * entries, and lets callers filter by owner, where an owner matches an entry it owns directly or
 * through the Parent chain. Add applies two caps. Warnings are dropped once they outnumber
 * WARNING_THRESHOLD. Once errorCount reaches Threshold, a non-warning entry is replaced by a fatal
 * TooMuchErrorsException marker. After storing, OnErrorAdded raises the handlers, and a false
 * answer from the fatal handler makes Add throw the entry's exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Worker.Error
{
	[Serializable]
	public class ErrorProtocol : IErrorProtocol
	{
		public const Int32 DEFAULT_ERROR_THRESHOLD = 100;
		public const Int32 WARNING_THRESHOLD = 500;

		private readonly List<ErrorEntry> errorList = new List<ErrorEntry>();
		/// <summary>
		/// Number of stored entries whose severity is not Warning; WarningCount is the list size
		/// minus this, e.g. 7 entries with 3 errors give 4 warnings.
		/// </summary>
		private Int32 errorCount;

		public ErrorProtocol()
			: this(ErrorProtocol.DEFAULT_ERROR_THRESHOLD)
		{
		}

		public ErrorProtocol(Int32 threshold)
		{
			ArgumentChecker.CheckRange(threshold, 0, Int32.MaxValue);

			this.Threshold = threshold;
			// Clear with a null owner also resets errorCount. With a threshold of 0, the very
			// first non-warning entry is already replaced by a TooMuchErrorsException marker.
			this.Clear();
		}

		public event Action<ErrorEntry> ErrorEntryAdded;
		public event Func<ErrorEntry, Boolean> FatalErrorHandler;

		public IErrorProtocol Parent
		{
			get
			{
				// A root protocol: IsOwned walks owner chains up to this object and stops at null.
				return null;
			}
		}

		public Int32 Count
		{
			get
			{
				lock (this)
				{
					return this.errorList.Count;
				}
			}
		}

		public Int32 ErrorCount
		{
			get
			{
				lock (this)
				{
					return this.errorCount;
				}
			}
		}

		public Int32 WarningCount
		{
			get
			{
				lock (this)
				{
					return this.errorList.Count - this.errorCount;
				}
			}
		}

		public Int32 Threshold
		{
			get;
			set;
		}

		public void Clear(IErrorProtocol owner)
		{
			lock (this)
			{
				if (owner == null)
				{
					errorList.Clear();
					errorCount = 0;
					return;
				}

				// Removed entries may be of any severity, so errorCount is recounted from the
				// entries that remain.
				errorList.RemoveAll(e => owner.IsOwned(e));
				errorCount = errorList.Count(e => e.Severity != ErrorSeverity.Warning);
			}
		}

		public Int32 CountOf(IErrorProtocol owner)
		{
			lock (this)
			{
				// A null owner counts every entry.
				return errorList.Count(e => owner == null || owner.IsOwned(e));
			}
		}

		public Boolean HasErrorsOf(IErrorProtocol owner, params ErrorSeverity[] errorSeverities)
		{
			return CountOf(owner, errorSeverities) > 0;
		}

		public Int32 CountOf(IErrorProtocol owner, params ErrorSeverity[] errorSeverities)
		{
			lock (this)
			{
				return errorList.Count(e => (owner == null || owner.IsOwned(e))
										  && errorSeverities.Contains(e.Severity));
			}
		}

		public IEnumerable<ErrorEntry> ErrorEntries
		{
			get
			{
				lock (this)
				{
					return this.errorList.ToArray();
				}
			}
		}

		public IEnumerable<ErrorEntry> GetErrorEntries(IErrorProtocol owner)
		{
			lock (this)
			{
				return this.errorList.Where(e => owner == null || owner.IsOwned(e)).ToArray();
			}
		}

		public void Add(ErrorSeverity severity, Exception exception, IErrorProtocol owner = null)
		{
			ArgumentChecker.CheckNotNull(exception);
			// Entries without an explicit owner are owned by this protocol. AddGeneral stores a
			// null owner instead, and such entries match only null-owner queries here.
			Add(new ErrorEntry(severity, exception, owner ?? this));
		}

		public void AddGeneral(ErrorSeverity severity, Exception exception)
		{
			ArgumentChecker.CheckNotNull(exception);
			Add(new ErrorEntry(severity, exception, null));
		}

		public ErrorEntry Add(ErrorEntry errorEntry)
		{
			ArgumentChecker.CheckNotNull(errorEntry);
			ErrorEntry entry = errorEntry;
			lock (this)
			{
				switch (errorEntry.Severity)
				{
					case ErrorSeverity.Warning:
						// after some warnings, do not add other warnings
						if (this.errorList.Count - this.errorCount > WARNING_THRESHOLD)
						{
							// A dropped warning returns null and raises no events.
							return null;
						}
						break;

					default:
						// if amount of errors is greater as threshold, ...
						if (this.errorCount >= this.Threshold
						 || this.errorList.Count >= Int32.MaxValue - 2)
						{
							// ... and the log is empty or does not end with a TooMuchErrorsException yet
							if (this.errorList.Count == 0
							 || !(this.errorList.Last().Exception is TooMuchErrorsException))
							{
								// add a "Too much errors exception".
								entry = new ErrorEntry(ErrorSeverity.Fatal,
													   new TooMuchErrorsException(Count, Threshold),
													   errorEntry.Owner);
							}
							else
							{
								// A marker already ends the list, so nothing new is stored; the
								// existing marker is reported again, with the handlers invoked
								// while the lock is still held.
								entry = this.errorList.Last();
								if (OnErrorAdded(entry))
								{
									return entry;
								}
								else
								{
									throw entry.Exception;
								}
							}
						}
						break;
				}

				this.errorList.Add(entry);
				// Counts by the incoming entry's severity. A replacing marker only stands in for a
				// non-warning entry, so it still adds one.
				this.errorCount += (errorEntry.Severity == ErrorSeverity.Warning) ? 0 : 1;
			}

			// On this path the handlers run outside the lock.
			if (OnErrorAdded(entry))
			{
				return entry;
			}
			else
			{
				throw entry.Exception;
			}
		}

		/// <summary>
		/// Returns false only when the entry is Fatal and a FatalErrorHandler answers false;
		/// ErrorEntryAdded is raised either way. With several fatal subscribers, only the last
		/// one's result is used.
		/// </summary>
		protected virtual Boolean OnErrorAdded(ErrorEntry errorEntry)
		{
			var ret = true;

			switch (errorEntry.Severity)
			{
				case ErrorSeverity.Fatal:
					if (this.FatalErrorHandler != null)
					{
						ret = this.FatalErrorHandler(errorEntry);
					}
					break;
			}

			if (this.ErrorEntryAdded != null)
			{
				this.ErrorEntryAdded(errorEntry);
			}

			return ret;
		}

		public Boolean IsOwned(ErrorEntry errorEntry, Boolean includeChilds = true)
		{
			var owner = errorEntry.Owner;
			if (includeChilds)
			{
				// With includeChilds false, only a direct owner match counts.
				while (owner != null && owner != this)
				{
					owner = owner.Parent;
				}
			}

			return (owner == this);
		}

		#region convenience methods

		public void Clear()
		{
			Clear(null);
		}

		public Int32 CountOf(params ErrorSeverity[] errorSeverities)
		{
			return CountOf(null, errorSeverities);
		}

		public Boolean HasErrorsOf(params ErrorSeverity[] errorSeverities)
		{
			return HasErrorsOf(null, errorSeverities);
		}

		public void Add(ErrorSeverity severity, Exception exception)
		{
			Add(severity, exception, null);
		}

		public void AddWarning(Exception exception)
		{
			Add(ErrorSeverity.Warning, exception, null);
		}

		public void AddError(Exception exception)
		{
			Add(ErrorSeverity.Error, exception, null);
		}

		public void AddFatal(Exception exception)
		{
			Add(ErrorSeverity.Fatal, exception, null);
		}

		#endregion

		public override String ToString()
		{
			return String.Format("{0}{1}   {2}",
								 Environment.NewLine,
								 this.GetType().Name,
								 errorList.ToString("\t" + Environment.NewLine));
		}
	}
}
