/*
 * Tests path helpers on Windows and Unix style paths alike. These cover joining, finding the
 * parent, comparing whole names, building relative paths and trimming trailing separators. A
 * second class checks that registering a key that cannot be verified leaves the license registry
 * unregistered, on its default type and without an expiration.
 */
using GardeNo.License;
using GardeNo.Utilities;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    public class PathUtilitiesTests
    {
        [Theory]
        [InlineData(@"C:\data\", "sub", @"C:\data\sub")]
        [InlineData(@"C:\", "sub", @"C:\sub")]
        [InlineData("/srv/backup", "set1", "/srv/backup/set1")]
        [InlineData("/", "srv", "/srv")]
        [InlineData("", "set1", "set1")]
        public void CombinePathsJoinsWithOneSeparatorOfThePathsStyle(string path, string name, string expected)
        {
            // The separator follows the style of the base path, and an empty base returns the name
            // alone.
            Assert.Equal(expected, PathUtilities.CombinePaths(path, name));
        }

        [Theory]
        [InlineData(@"C:\data\sub", false, @"C:\data")]
        [InlineData(@"C:\data\", false, @"C:\")]
        [InlineData(@"C:\", false, "")]
        [InlineData("/srv/backup/", true, "/srv/")]
        [InlineData("/srv", false, "/")]
        [InlineData("/", true, "")]
        [InlineData("name", false, "")]
        [InlineData(@"\\server\share\dir", false, @"\\server\share\")]
        public void ParentPathEndsEmptyAboveTheRoot(string path, bool suffixed, string expected)
        {
            // suffixed keeps a trailing separator; a root keeps its separator anyway. Above a
            // root, a bare name or a share root the result is empty.
            Assert.Equal(expected, path.GetParentPath(suffixed));
        }

        [Theory]
        [InlineData("/srv/backup", "/srv/backup/set1", true)]
        [InlineData("/srv/backup/", "/srv/backup", true)]
        [InlineData("/srv/backup", "/srv/backup2", false)]
        [InlineData("/srv/backup/set1", "/srv/backup", false)]
        [InlineData(@"C:\data", "C:/data/sub", true)]
        public void IsParentOrEqualComparesWholeNames(string parent, string path, bool expected)
        {
            // backup2 is not below backup, because whole names are compared; mixed separators
            // still match.
            Assert.Equal(expected, PathUtilities.IsParentOrEqual(parent, path));
        }

        [Theory]
        [InlineData("/srv/backup", "/srv/backup/set1/a.txt", false, "set1/a.txt")]
        [InlineData("/srv/backup", "/srv/backup/set1/a.txt", true, "./set1/a.txt")]
        [InlineData(@"C:\backup\set1", @"C:\backup\set2\a.txt", false, @"..\set2\a.txt")]
        [InlineData(@"C:\backup", @"D:\data", false, @"D:\data")]
        [InlineData("/srv/backup", "/srv/backup", false, "")]
        public void RelativePathStepsUpAndDown(string basePath, string path, bool withThisDir, string expected)
        {
            // withThisDir adds "./". A path on another drive comes back unchanged, and equal paths
            // give an empty string.
            Assert.Equal(expected, PathUtilities.GetRelativePath(basePath, path, withThisDir));
        }

        [Fact]
        public void RelativePathResolvesBackAgainstItsBase()
        {
            string relative = PathUtilities.GetRelativePath("/srv/backup/set1", "/srv/backup/set2/a.txt", true);
            // Traced: from set1 the relative path goes up one level and down into set2, and
            // normalizing the joined path gives the absolute path again.
            Assert.Equal("/srv/backup/set2/a.txt", PathUtilities.NormalizePath(PathUtilities.CombinePaths("/srv/backup/set1", relative)));
        }

        [Theory]
        [InlineData(@"C:\", @"C:\")]
        [InlineData("/srv/", "/srv")]
        [InlineData("/", "/")]
        public void CleanPathKeepsTheRootSeparator(string path, string expected)
        {
            // A trailing separator is removed except when the path is a root.
            Assert.Equal(expected, path.GetCleanPathName());
        }
    }

    public class LicenseRegistryTests
    {
        /// <summary>
        /// Two license types; the default passed below is Community.
        /// </summary>
        static readonly LicenseType Community = new LicenseType("C", "Community", 0);
        static readonly LicenseType Professional = new LicenseType("P", "Professional", 1);

        [Fact]
        public void UnverifiableKeyIsRefusedAndTheDefaultTypeStays()
        {
            // Arguments are the assembly, then the default type, then the known types.
            var registry = new LicenseRegistry(typeof(LicenseRegistryTests).Assembly, Community, Community, Professional);

            Assert.False(registry.Register("P-0000-1111-2222"));
            Assert.False(registry.Registered);
            Assert.Same(Community, registry.LicenseType);
            // With no registration the expiration date stays the registry's unrestricted value.
            Assert.Equal(LicenseRegistry.UNRESTRICTED_DATE, registry.ExpirationDate);
        }
    }
}
