/*
 * These tests cover the runtime file helpers, log text cleaning, detection of the encrypted log
 * signature, file hashing and the refusal of reparse points. Writes are allowed only for a file
 * directly inside the given root, and a refused write leaves the file untouched. A missing path
 * passes the reparse check, and deleting a missing file is expected not to throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ArkTun.Tests
{
    public class RuntimeFilesTests
    {
        [Fact]
        public void WriteAtomicReplacesContentAndLeavesNoOtherFile()
        {
            using (var temp = new TempFolder())
            {
                var path = temp.File("host.status", "READY");
                // After the write only the target itself is left in the folder, so no temporary
                // file survives the replace.
                ArkTunRuntimeIO.WriteAtomic(temp.Path, path, "REPLY|1|OK");
                Assert.Equal("REPLY|1|OK", File.ReadAllText(path));
                Assert.Equal(new[] { path }, Directory.GetFileSystemEntries(temp.Path));
                // host.lock was never created, so this checks that deleting a missing runtime file
                // does not throw.
                ArkTunRuntimeIO.Delete(temp.Path, Path.Combine(temp.Path, "host.lock"));
            }
        }

        [Fact]
        public void PathOutsideRootIsRefused()
        {
            using (var temp = new TempFolder())
            {
                // A file one folder below the root is refused, and its content stays empty.
                var nested = temp.File(Path.Combine("sub", "host.status"), "");
                var exception = Assert.Throws<IOException>(() => ArkTunRuntimeIO.Write(temp.Path, nested, "x", false));
                Assert.Equal("TUN_UNTRUSTED_RUNTIME_PATH", exception.Message);
                Assert.Equal("", File.ReadAllText(nested));
            }
        }

        [Fact]
        public void SanitizerKeepsOneLineAndStatusDetailDropsSeparators()
        {
            // Clean maps null to an empty string and turns a newline or tab into a space while
            // keeping "|". StatusDetail turns each of "\r" and "\n" into a space and "|" into "/".
            Assert.Equal("", NativeLogSanitizer.Clean(null));
            Assert.Equal("a b\tc|d".Replace('\t', ' '), NativeLogSanitizer.Clean("a\nb\tc|d"));
            Assert.Equal("fail  now/x", NativeLogSanitizer.StatusDetail("fail\r\nnow|x"));
        }

        [Fact]
        public void EncryptedLogIsToldByItsSignatureAndPositionIsKept()
        {
            // The signature followed by two extra bytes is enough to match. The stream is expected
            // to be back at position 0 afterward.
            var signed = new MemoryStream(ArkEncryptedLog.Magic.Concat(new byte[] { 9, 9 }).ToArray());
            Assert.True(ArkEncryptedLog.HasMagic(signed));
            Assert.Equal(0, signed.Position);
            Assert.False(ArkEncryptedLog.HasMagic(new MemoryStream(Encoding.UTF8.GetBytes("plain log line\n"))));
        }

        [Fact]
        public void HashIsTheFilesSha256()
        {
            using (var temp = new TempFolder())
            using (var sha = SHA256.Create())
            {
                var path = temp.File("libarknet.dll", "core");
                // The expected value is the uppercase hex SHA-256 of the content. The comparison
                // ignores case, so either casing from Hash passes.
                var expected = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("core"))).Replace("-", "");
                Assert.Equal(expected, ArkTunNativeSecurity.Hash(path), StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void NoReparseRefusesALinkAndPassesAMissingPath()
        {
            using (var temp = new TempFolder())
            {
                // The link points at a real folder, and AssertNoReparse must refuse it with the
                // reparse code.
                var link = temp.Link("linked", Path.GetDirectoryName(temp.File(Path.Combine("real", "x"), "")));
                Assert.Equal("TUN_UNTRUSTED_REPARSE_POINT",
                    Assert.Throws<IOException>(() => ArkTunNativeSecurity.AssertNoReparse(link)).Message);
                ArkTunNativeSecurity.AssertNoReparse(Path.Combine(temp.Path, "missing"));
            }
        }
    }
}
