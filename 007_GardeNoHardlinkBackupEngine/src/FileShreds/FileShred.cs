/*
 * Records a checksum and a non-negative length for a piece of file content, together with its
 * origin. Equality and hashing use only checksum and length, so two shreds with identical content
 * match regardless of where they came from.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.FileShreds
{
    /// <summary>
    ///     A contiguous part of a file.
    /// </summary>
    [Serializable]
    public class FileShred
    {
        private readonly string checksum;
        private readonly int    length;
        private ShredOrigin origin;

        internal FileShred(string checksum, int length, ShredOrigin origin)
        {
            ArgumentChecker.CheckNotNull(checksum, nameof(checksum));
            // Widening to long means the upper bound is never hit; the check rejects only negative
            // lengths, and zero is allowed.
            ArgumentChecker.CheckRange((long)length, 0L, long.MaxValue, nameof(length));

            this.checksum = checksum;
            this.length = length;
            this.origin = origin;
        }

        public string Checksum => checksum;

        public int Length => length;

        /// <summary>
        /// Origin of the shred.
        /// </summary>
        public ShredOrigin Origin
        {
            get => origin;
            internal set => origin = value;
        }

        protected bool Equals(FileShred other)
        {
            // Origin is not compared, so changing it through the internal setter doesn't alter
            // equality or the hash code.
            return string.Equals(checksum, other.checksum) && length == other.length;
        }

        public override bool Equals(object obj)
        {
            if(ReferenceEquals(null, obj))
                return false;
            if(ReferenceEquals(this, obj))
                return true;
            // Requires an exact type match, so a subclass instance never equals a plain FileShred
            // with the same values.
            if(obj.GetType() != GetType())
                return false;
            return Equals((FileShred)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The checksum's hash is multiplied by 397 and then XORed with the length,
                // wrapping on overflow instead of throwing; for a length of 0 the result is just
                // the checksum's hash times 397.
                return ((checksum != null
                             ? checksum.GetHashCode()
                             : 0) * 397)
                       ^ length.GetHashCode();
            }
        }
    }
}
