/*
 * These tests drive InstallVerifiedSnapshot with recording operations and queued verification
 * results, and assert the exact order of steps. A first verification decides among a fresh
 * install, an update of changed files only, a plain reuse and a refusal. A refusal happens before
 * anything is stopped. After publishing, a second verification must come back as "reuse" before
 * the deployment is sealed and started. Otherwise PostVerificationException carries the untrusted
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ArkTun.Tests
{
    public class InstallTests : IDisposable
    {
        private const string Sid = "S-1-5-21-1-2-3-1001";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly TempFolder temp = new TempFolder();
        private readonly string snapshot, workDir, codeDir;
        private readonly Dictionary<string, string> expected = new Dictionary<string, string>();
        private readonly RecordingInstallOperations operations = new RecordingInstallOperations();

        /// <summary>
        /// Writes the three snapshot files with content such as "TalneRia.exe v2" and records their
        /// hashes as the expected set. The code folder starts empty.
        /// </summary>
        public InstallTests()
        {
            snapshot = Path.Combine(temp.Path, "snapshot");
            workDir = Path.Combine(temp.Path, "work");
            codeDir = Path.Combine(temp.Path, "code");
            Directory.CreateDirectory(codeDir);
            foreach (var name in new[] { "tun_elevated_host.ps1", "TalneRia.exe", "libarknet.dll" })
                expected[name] = ArkTunNativeSecurity.Hash(temp.File(Path.Combine("snapshot", name), name + " v2"));
        }

        public void Dispose() { temp.Dispose(); }

        /// <summary>
        /// Protocol 42 matches the expectedProtocol that Verification.Result writes.
        /// </summary>
        private Dictionary<string, object> Install(Action guard = null)
        {
            return ArkTunNativeDeployment.InstallVerifiedSnapshot(snapshot, workDir, codeDir, Sid, 42,
                expected, operations, true, guard);
        }

        [Fact]
        public void InstallPublishesEveryFileAndManifestThenVerifiesSealsAndStarts()
        {
            // The first result is an untrusted install with no protocol. The second, a reuse, is
            // consumed by the post-publish verify.
            operations.Verifications.Enqueue(Verification.Result("install", false, false, null, new string[0], new string[0]));
            operations.Verifications.Enqueue(Verification.Reuse());
            var result = Install();
            var transient = Enumerable.Repeat("transient", 11);
            // The ACLs are set before any file is published, and the manifest is published after
            // the files and after wintun.dll is deleted. Registration comes just before the second
            // verify.
            Assert.Equal(new[] { "verify", "stop", "pending", "codeAcl", "runtimeAcl",
                "publish:tun_elevated_host.ps1", "publish:TalneRia.exe", "publish:libarknet.dll",
                "delete:wintun.dll", "publish:trusted-files.json", "stateAcl" }
                .Concat(transient).Concat(new[] { "register", "verify", "seal", "start" }), operations.Calls);
            Assert.Equal(true, result["postverified"]);
            Assert.Equal("install", result["deploymentAction"]);
            // The manifest published to the code folder records schema 1, the user SID, the work
            // folder as runtime path, protocol 42 and each file's hash.
            var manifest = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(codeDir, "trusted-files.json")));
            Assert.Equal(1, manifest["schema"]);
            Assert.Equal(Sid, manifest["userSid"]);
            Assert.Equal(workDir, manifest["runtimePath"]);
            Assert.Equal(42, manifest["protocol"]);
            Assert.Equal(expected["libarknet.dll"], ((Dictionary<string, object>)manifest["files"])["libarknet.dll"]);
        }

        [Fact]
        public void UpdatePublishesOnlyTheChangedFiles()
        {
            // Two of the three files are already in place. The verification names libarknet.dll
            // and wintun.dll as changed, so only libarknet.dll is published and wintun.dll is
            // deleted.
            foreach (var name in new[] { "tun_elevated_host.ps1", "TalneRia.exe" })
                File.Copy(Path.Combine(snapshot, name), Path.Combine(codeDir, name));
            operations.Verifications.Enqueue(Verification.Result("update", false, true, 42,
                new[] { "libarknet.dll", "wintun.dll" }, new[] { "file:libarknet.dll", "file:wintun.dll" }));
            operations.Verifications.Enqueue(Verification.Reuse());
            Assert.Equal("update", Install()["deploymentAction"]);
            // An update skips the ACL, state-ACL and register steps that a fresh install performs.
            Assert.Equal(new[] { "verify", "stop", "pending", "publish:libarknet.dll", "delete:wintun.dll",
                "publish:trusted-files.json" }.Concat(Enumerable.Repeat("transient", 11))
                .Concat(new[] { "verify", "seal", "start" }), operations.Calls);
        }

        [Fact]
        public void ReuseOnlySealsAndStarts()
        {
            operations.Verifications.Enqueue(Verification.Reuse());
            Assert.Equal("reuse", Install()["deploymentAction"]);
            Assert.Equal(new[] { "verify", "seal", "start" }, operations.Calls);
        }

        /// <summary>
        /// Three refusal rows. A failure code is passed through as the message. A mismatch other
        /// than a file (here "userSid") makes an update need a trusted deployment. A changed file
        /// outside the expected set is rejected.
        /// </summary>
        public static IEnumerable<object[]> Refusals()
        {
            yield return new object[] { Verification.Result("fail", false, false, null, new string[0],
                new string[0], "TUN_UNTRUSTED_REPARSE_POINT"), "TUN_UNTRUSTED_REPARSE_POINT" };
            yield return new object[] { Verification.Result("update", false, true, 42, new[] { "libarknet.dll" },
                new[] { "file:libarknet.dll", "userSid" }), "TUN_UPDATE_REQUIRES_TRUSTED_DEPLOYMENT" };
            yield return new object[] { Verification.Result("update", false, true, 42, new[] { "other.dll" },
                new[] { "file:other.dll" }), "TUN_UPDATE_INVALID_CHANGED_FILE" };
        }

        [Theory]
        [MemberData(nameof(Refusals))]
        public void RefusedVerificationStopsNothing(Dictionary<string, object> verification, string code)
        {
            operations.Verifications.Enqueue(verification);
            Assert.Equal(code, Assert.Throws<IOException>(() => Install()).Message);
            // Only the first verify ran, so the service was never stopped.
            Assert.Equal(new[] { "verify" }, operations.Calls);
        }

        [Fact]
        public void UncleanPostVerificationThrowsAnUntrustedFailure()
        {
            // The post-publish verify returns an "update" instead of "reuse". The thrown result is
            // untrusted with the protocol failure code, even though the queued result had no
            // failure code.
            operations.Verifications.Enqueue(Verification.Result("install", false, false, null, new string[0], new string[0]));
            operations.Verifications.Enqueue(Verification.Result("update", false, true, 42,
                new[] { "libarknet.dll" }, new[] { "file:libarknet.dll" }));
            var exception = Assert.Throws<ArkTunNativeDeployment.PostVerificationException>(() => Install());
            Assert.Equal(false, exception.Verification["trusted"]);
            Assert.Equal("TUN_DEPLOYMENT_POSTVERIFY_PROTOCOL", exception.Verification["failureCode"]);
            Assert.DoesNotContain("seal", operations.Calls);
            Assert.DoesNotContain("start", operations.Calls);
        }

        [Fact]
        public void ThrowingPrePublishGuardStopsBeforeThePendingStep()
        {
            operations.Verifications.Enqueue(Verification.Result("install", false, false, null, new string[0], new string[0]));
            // The guard runs after the stop and before the pending step; throwing there ends the
            // install with no further operation.
            Assert.Throws<IOException>(() => Install(delegate { throw new IOException("TUN_INSTALL_PREPARATION_BUSY"); }));
            Assert.Equal(new[] { "verify", "stop" }, operations.Calls);
        }
    }
}
