namespace GardeNo.Utilities
{
    public partial class MergeEnumerator<T>
    {
        /// <summary>State of an input enumerator (see the constructor).</summary>
        private enum EnumeratorState { Invalid, Valid, Old, Disposed }
    }
}
