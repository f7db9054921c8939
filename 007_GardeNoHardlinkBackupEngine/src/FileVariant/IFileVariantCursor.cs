/*
 * Enumerates file variants while tracking a numeric index and its type. It can jump to an index,
 * step forward by an offset or back by one, and reports whether it is valid and whether it is
 * entering a directory.
 */
using System.Collections.Generic;

namespace GardeNo.HardlinkBackup.Engine.FileVariant
{
	public interface IFileVariantCursor : IEnumerator<IFileVariant>
	{
        string FullName { get; }
        ulong CurrentIndex { get; }
        IFileVariant CurrentFileVariant { get; }
        BaseEntry CurrentFileVariantBaseEntry { get; }
        FileVariantStore.IndexType CurrentIndexType { get; }
        bool Valid { get; }
        bool GoTo(ulong index);
        bool MoveNext(int diff);
        bool MovePrevious();
        bool IsEnteringDirectory { get; }
	}
}
