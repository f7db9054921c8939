/*
 * Group filter that stores its sub-filters with null metadata in the base class and offers fluent
 * Add, Remove and Clear methods, each returning this instance for chaining.
 */
namespace GardeNo.IO.FileInfoFilter
{
    using GardeNo.Utilities;

    /// <summary>Group filter, containing a sum of sub filters, each needs to be accepted.</summary>
    public class RootNameGroupFileInfoFilter:AbstractRootNameGroupFileInfoFilter
    {
        public RootNameGroupFileInfoFilter(params IFileInfoFilter[] fileInfoFilters)
            : this(null, fileInfoFilters)
        {
        }

        public RootNameGroupFileInfoFilter(string name, params IFileInfoFilter[] fileInfoFilters)
            : base(name)
        {
            if (fileInfoFilters != null)
            {
                this.Add(fileInfoFilters);
            }
        }

        public RootNameGroupFileInfoFilter Add(params IFileInfoFilter[] fileInfoFilters)
        {
            ArgumentChecker.CheckNotNull(fileInfoFilters, ct.dhy(15059622));

            // Locking on the instance means each call's batch is applied without being interleaved
            // with other locked Add or Remove calls on the same group.
            lock (this)
            {
                foreach (var filter in fileInfoFilters)
                {
                    base.Add(filter, null);
                }
            }

            return this;
        }

        public RootNameGroupFileInfoFilter Remove(params IFileInfoFilter[] fileInfoFilters)
        {
            ArgumentChecker.CheckNotNull(fileInfoFilters, ct.dhy(15059622));

            lock (this)
            {
                foreach (var filter in fileInfoFilters)
                {
                    // The base result for each filter is ignored, so filters that are not in the
                    // group pass silently.
                    base.Remove(filter);
                }
            }

            return this;
        }

        public new bool Contains(IFileInfoFilter filter)
        {
            return base.Contains(filter);
        }

        /// <inheritdoc />
        public new RootNameGroupFileInfoFilter Clear()
        {
            base.Clear();

            return this;
        }

    }
}
