/*
 * A sequence that hands each MoveNext step to a caller-supplied callback. The enumerable holds a
 * factory for the inner sequence and the callback. Each enumerator wraps one inner enumerator and
 * passes itself to the callback, so the callback can advance it, swap in a new one through
 * Enumerator, or track Retrying. Current reads whatever inner enumerator is installed. Reset
 * either rebuilds that enumerator from the factory or resets it in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.IO.Delegate
{
	public class DelegateEnumerable<T> : IEnumerable<T>
	{
		private readonly Func<IEnumerable<T>> createEnumerable;
		private readonly Func<DelegateEnumerator<T>, bool> moveNextDelegate;
		/// <summary>
		/// Defaults to true, so Reset builds a fresh inner enumerator unless a caller turns this
		/// off.
		/// </summary>
		private bool recreateOnReset = true;

		public DelegateEnumerable(Func<IEnumerable<T>> createEnumerable, Func<DelegateEnumerator<T>, bool> moveNextDelegate)
		{
			ArgumentChecker.CheckNotNull(createEnumerable, "createEnumerable");
			ArgumentChecker.CheckNotNull(moveNextDelegate, "moveNextDelegate");
			this.createEnumerable = createEnumerable;
			this.moveNextDelegate = moveNextDelegate;
		}

		public bool RecreateOnReset
		{
			get { return recreateOnReset; }
			set { recreateOnReset = value; }
		}

		public Func<IEnumerable<T>> CreateEnumerable
		{
			get { return createEnumerable; }
		}

		public Func<DelegateEnumerator<T>, bool> MoveNextDelegate
		{
			get { return moveNextDelegate; }
		}


		public IEnumerator<T> GetEnumerator()
		{
			return new DelegateEnumerator<T>(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}


	public class DelegateEnumerator<T> : IEnumerator<T>
	{
		private readonly DelegateEnumerable<T> delegateEnumerable;
		private IEnumerator<T> enumerator;
		private int index = 0;
		private bool retrying = false;

		internal DelegateEnumerator(DelegateEnumerable<T> e)
		{
			ArgumentChecker.CheckNotNull(e, "e");
			delegateEnumerable = e;
			// The factory runs here, once per GetEnumerator call, and again only on a recreating
			// Reset.
			enumerator = e.CreateEnumerable().GetEnumerator();
		}

		public int Index
		{
			get { return index; }
		}

		public IEnumerator<T> Enumerator
		{
			get { return enumerator; }
			set
			{
				ArgumentChecker.CheckNotNull(value, "value");
				enumerator = value;
			}
		}

		public bool Retrying
		{
			get { return retrying; }
			set { retrying = value; }
		}


		public void Dispose()
		{
			if (enumerator != null)
				enumerator.Dispose();
			// Clearing the field keeps a second Dispose call from disposing the inner enumerator
			// twice.
			enumerator = null;
		}

		public bool MoveNext()
		{
			bool result = delegateEnumerable.MoveNextDelegate(this);
			// Incremented after the callback, so the callback sees the count of earlier calls: the
			// first call sees Index 0. A call that returns false is counted too.
			index++;
			return result;
		}

		public void Reset()
		{
			if (delegateEnumerable.RecreateOnReset)
			{
				IEnumerator<T> previous = enumerator;
				// The replacement is built before the old enumerator is disposed, so if the
				// factory throws, the previous one stays installed.
				enumerator = delegateEnumerable.CreateEnumerable().GetEnumerator();
				if (previous != null)
					previous.Dispose();
			}
			else
				enumerator.Reset();
			index = 0;
		}

		public T Current
		{
			get { return enumerator.Current; }
		}

		object IEnumerator.Current
		{
			get { return Current; }
		}
	}
}
