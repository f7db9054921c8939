/*
 * A view onto a parent protocol that stores nothing itself: counts, entry lists and clearing are
 * forwarded to the parent from getparent and filtered with this object as owner. Its IsOwned
 * treats entries without an owner as its own, so general entries appear in every owned view and
 * are removed by Clear(). Add stores through the parent first, then raises this object's own fatal
 * handler and added event, so the parent's handlers run before these.
 */
using System;
using System.Collections.Generic;
using GardeNo.Utilities;

namespace GardeNo.Worker.Error
{
	public class OwnedErrorProtocol : IErrorProtocol
	{
		public OwnedErrorProtocol(Func<IErrorProtocol> getparent)
		{
			ArgumentChecker.CheckNotNull(getparent);
			this.getparent = getparent;
		}

		public event Action<ErrorEntry> ErrorEntryAdded;

		public event Func<ErrorEntry, Boolean> FatalErrorHandler;

		public IErrorProtocol Parent
		{
			get
			{
				// The parent is fetched on every access, and each member that uses it dereferences
				// the result.
				return this.getparent();
			}
		}

		public Int32 Count
		{
			get
			{
				return this.Parent.CountOf(this);
			}
		}

		public Int32 ErrorCount
		{
			get
			{
				// Only Fatal and Error entries count here, whereas ErrorProtocol.ErrorCount counts
				// every non-warning entry.
				return this.Parent.CountOf(this, ErrorSeverity.Fatal, ErrorSeverity.Error);
			}
		}

		public Int32 WarningCount
		{
			get
			{
				return this.Parent.CountOf(this, ErrorSeverity.Warning);
			}
		}

		public Int32 Threshold
		{
			get
			{
				return this.Parent.Threshold;
			}
		}

		public IEnumerable<ErrorEntry> ErrorEntries
		{
			get
			{
				return this.Parent.GetErrorEntries(this);
			}
		}

		public Boolean IsOwned(ErrorEntry errorEntry, Boolean includeChilds = true)
		{
			var owner = errorEntry.Owner;
			if (owner == null)
			{
				// Null-owner entries, as made by AddGeneral, belong to every owned protocol.
				return true;
			}

			if (includeChilds)
			{
				while (owner != null && owner != this)
				{
					owner = owner.Parent;
				}
			}
			return (owner == this);
		}

		public void Clear()
		{
			this.Parent.Clear(this);
		}

		public void Clear(IErrorProtocol owner)
		{
			this.Parent.Clear(owner);
		}

		public Boolean HasErrorsOf(params ErrorSeverity[] errorSeverities)
		{
			return Parent.HasErrorsOf(this, errorSeverities);
		}

		public Boolean HasErrorsOf(IErrorProtocol owner, params ErrorSeverity[] errorSeverities)
		{
			return Parent.HasErrorsOf(owner, errorSeverities);
		}

		public Int32 CountOf(params ErrorSeverity[] errorSeverities)
		{
			return this.Parent.CountOf(this, errorSeverities);
		}

		public Int32 CountOf(IErrorProtocol owner)
		{
			return this.Parent.CountOf(owner);
		}

		public Int32 CountOf(IErrorProtocol owner, params ErrorSeverity[] errorSeverities)
		{
			return Parent.CountOf(owner, errorSeverities);
		}

		public IEnumerable<ErrorEntry> GetErrorEntries(IErrorProtocol owner)
		{
			return this.Parent.GetErrorEntries(owner);
		}

		public ErrorEntry Add(ErrorEntry errorEntry)
		{
			ArgumentChecker.CheckNotNull(errorEntry);
			// If the parent throws because its fatal handler declined, this object's handlers
			// never run.
			var actualErrorEntry = Parent.Add(errorEntry);
			// A null result means the parent dropped a warning over its cap. The original entry is
			// still reported to this object's handlers.
			if (actualErrorEntry == null)
			{
				// Parent did not add entry !?
				actualErrorEntry = errorEntry;
			}
			if (OnErrorAdded(actualErrorEntry))
			{
				return actualErrorEntry;
			}
			else
			{
				throw actualErrorEntry.Exception;
			}
		}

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

		public void Add(ErrorSeverity severity, Exception exception)
		{
			// Entries added here are owned by this object, so the parent's owner filters attribute
			// them to it and to its ancestors.
			Add(new ErrorEntry(severity, exception, this));
		}

		public void AddGeneral(ErrorSeverity severity, Exception exception)
		{
			Add(new ErrorEntry(severity, exception, null));
		}

		public void AddWarning(Exception exception)
		{
			Add(ErrorSeverity.Warning, exception);
		}

		public void AddError(Exception exception)
		{
			Add(ErrorSeverity.Error, exception);
		}

		public void AddFatal(Exception exception)
		{
			Add(ErrorSeverity.Fatal, exception);
		}

		private readonly Func<IErrorProtocol> getparent;
	}
}
