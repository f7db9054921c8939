namespace GardeNo.Utilities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>Class implements an enumerator, which merges multiple enumerators.</summary>
    /// <remarks>Values of the elements of the input enumerators should be in an ascending order.</remarks>
    public partial class MergeEnumerator<T> : IEnumerator<T>
    {
        private readonly IEnumerator<T>[] enumerators;
        // States of input enumerators
        private readonly EnumeratorState[] states;
        private readonly IComparer<T> comparer;

        /// <summary>Creates a new instance.</summary>
        /// <param name="comparer">The comparer to use for comparison.</param>
        /// <param name="enumerators">Enumerators to merge.</param>
        public MergeEnumerator(IComparer<T> comparer, params IEnumerator<T>[] enumerators)
        {
            // Only the input enumerators are null-checked; the comparer is not checked and is
            // needed whenever an input has an element.
            ArgumentChecker.CheckAllNotNull(enumerators, "enumerators");
            this.comparer = comparer;
            this.enumerators = enumerators;
            this.states = new EnumeratorState[enumerators.Length];
            for (Int32 i = 0; i < enumerators.Length; i++)
            {
                // Invalid means not started yet, Valid means positioned but not yet yielded, Old
                // means it holds the value just yielded, Disposed means exhausted.
                states[i] = EnumeratorState.Invalid;
            }
        }

        /// <summary>Disposes resources of all input enumerators.</summary>
        public void Dispose()
        {
            for (Int32 i = 0; i < enumerators.Length; i++)
            {
                enumerators[i].Dispose();
                this.states[i] = EnumeratorState.Disposed;
            }
        }

        /// <summary>Move to the next position of the enumeration (merged enumerators).</summary>
        /// <returns>true if another position could be found.</returns>
        public Boolean MoveNext()
        {
            Int32 validEnumC = 0;
            T commonValue = default(T);
            for (Int32 i = 0; i < this.enumerators.Length; i++)
            {
                if (states[i] != EnumeratorState.Disposed)
                {
                    if (states[i] == EnumeratorState.Invalid
                        || states[i] == EnumeratorState.Old)
                    {
                        // Only inputs that took part in the last yield, or have not started yet,
                        // are advanced; Valid ones keep their pending element.
                        if (enumerators[i].MoveNext())
                        {
                            states[i] = EnumeratorState.Valid;
                        }
                        else
                        {
                            states[i] = EnumeratorState.Disposed;
                        }
                    }
                    if (states[i] != EnumeratorState.Disposed)
                    {
                        // Every input still holding an element is counted, so a pending one keeps
                        // the merge going; the first such input seeds the minimum.
                        if (validEnumC == 0 || comparer.Compare(commonValue, enumerators[i].Current) > 0)
                        {
                            commonValue = enumerators[i].Current;
                        }
                        validEnumC++;
                    }
                }
            }
            if (validEnumC > 0)
            {
                for (Int32 i = 0; i < this.enumerators.Length; i++)
                {
                    if (states[i] != EnumeratorState.Invalid
                        && states[i] != EnumeratorState.Disposed)
                    {
                        // Equals, not the comparer, picks the inputs that are yielded; an input
                        // that the comparer rates equal but Equals does not stays pending.
                        if (Object.Equals(commonValue, enumerators[i].Current))
                        {
                            states[i] = EnumeratorState.Old;
                        }
                        else
                        {
                            states[i] = EnumeratorState.Valid;

                        }
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>Resets all input enumerators.</summary>
        public void Reset()
        {
            for (Int32 i = 0; i < enumerators.Length; i++)
            {
                enumerators[i].Reset();
                states[i] = EnumeratorState.Invalid;
            }
        }

        /// <summary>
        /// Gets the element in the collection at the current position of the enumerator.
        /// </summary>
        /// <value>The current element...</value>
        public T Current
        {
            get
            {
                // The first input marked Old holds the value yielded; default(T) is returned
                // before MoveNext or after the end.
                for (Int32 i = 0; i < enumerators.Length; i++)
                {
                    if (states[i] == EnumeratorState.Old)
                    {
                        return enumerators[i].Current;
                    }
                }
                return default(T);
            }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }
    }
}
