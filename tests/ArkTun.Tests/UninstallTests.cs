/*
 * These tests check that uninstall registration refuses a SID or executable name it does not
 * accept before any registry call. Removal deletes nested trees that hold read-only files and
 * ignores a missing tree. Cache removal affects only the given user's folder. DeleteFile refuses a
 * symbolic link and leaves its target alone.
 */
using System.IO;
using Xunit;

namespace ArkTun.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// The first SID is LocalSystem's. The second ends in a value too large for 32 bits. The
        /// third row has a valid SID but an executable name other than the expected one.
        /// </summary>
        [Theory]
        [InlineData("S-1-5-18", "安心加速器.exe", "UNINSTALL_INVALID_USER_SID")]
        [InlineData("S-1-5-21-1-2-3-99999999999", "安心加速器.exe", "UNINSTALL_INVALID_USER_SID")]
        [InlineData("S-1-5-21-1-2-3-1001", "other.exe", "UNINSTALL_INVALID_EXECUTABLE_NAME")]
        public void RegisterRefusesBeforeTouchingTheRegistry(string sid, string exeName, string code)
        {
            var registry = new RecordingRegistry();
            var exception = Assert.Throws<IOException>(() => ArkUninstallMaintenance.RegisterCore(
                "C:\\Program Files\\App", exeName, sid, "1.0.0", "20260101", registry));
            Assert.Equal(code, exception.Message);
            // No registry call was made, so validation comes first.
            Assert.Empty(registry.Calls);
        }

        [Fact]
        public void DeleteTreeRemovesNestedTreeWithReadOnlyFile()
        {
            using (var temp = new TempFolder())
            {
                var file = temp.File(Path.Combine("tree", "a", "b", "locked.txt"), "x");
                File.SetAttributes(file, FileAttributes.ReadOnly);
                temp.File(Path.Combine("tree", "top.txt"), "y");
                // Deleting a tree with a read-only file nested two folders deep must succeed, and
                // a later call on a missing path must not throw.
                var removal = new ArkUninstallProductData.Removal(1000);
                removal.DeleteTree(Path.Combine(temp.Path, "tree"));
                Assert.False(Directory.Exists(Path.Combine(temp.Path, "tree")));
                removal.DeleteTree(Path.Combine(temp.Path, "missing"));
            }
        }

        [Fact]
        public void DeleteUpdateCachesRemovesOnlyThatUsersFolder()
        {
            using (var temp = new TempFolder())
            {
                temp.File(Path.Combine("S-1-5-21-1-2-3-1001", "cache", "update.bin"), "x");
                temp.File(Path.Combine("S-1-5-21-1-2-3-1002", "update.bin"), "y");
                // Null signals success. Only the named SID's folder is removed, and the other
                // user's cache stays.
                Assert.Null(new ArkUninstallProductData.Removal(1000).DeleteUpdateCaches(temp.Path, "S-1-5-21-1-2-3-1001"));
                Assert.False(Directory.Exists(Path.Combine(temp.Path, "S-1-5-21-1-2-3-1001")));
                Assert.True(File.Exists(Path.Combine(temp.Path, "S-1-5-21-1-2-3-1002", "update.bin")));
            }
        }

        [Fact]
        public void DeleteFileRefusesALinkAndLeavesItsTarget()
        {
            using (var temp = new TempFolder())
            {
                var target = temp.File("target.txt", "keep");
                var link = temp.Link("link.txt", target);
                // The link is refused with the reparse code, and the file it points to keeps its
                // content.
                var exception = Assert.Throws<IOException>(() => new ArkUninstallProductData.Removal(1000).DeleteFile(link));
                Assert.Equal("TUN_UNTRUSTED_REPARSE_POINT", exception.Message);
                Assert.Equal("keep", File.ReadAllText(target));
            }
        }
    }
}
