/*
 * These tests cover the checks run before installing or upgrading. InstallationIdle reports the
 * first failing check in the order service state, native host process, legacy shell, then markers.
 * InstallationPreflight with a running service looks only at markers. ControlledInstallUpgrade
 * either returns a reusable verification untouched, or goes through registration, identity
 * binding, idle proof, recheck, stop and stop confirmation. In some cases it defers with a reason.
 * ValidateControlledIdleProof compares a host's proof with the nonce, PID, start ticks and
 * protocol that were sent.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Deployment = ArkTunNativeDeployment;

namespace ArkTun.Tests
{
    public class PrepareInstallTests
    {
        private const string WorkDir = "C:\\ProgramData\\TalneRia";

        /// <summary>
        /// An empty busy name means no process is busy, and markers are a comma list. With both
        /// markers present, host.owner.pid is the one reported.
        /// </summary>
        [Theory]
        [InlineData(false, "", "", "serviceNotStopped", "serviceState", null)]
        [InlineData(true, "TalneRia", "", "nativeHostCandidate", "nativeHostCandidates", null)]
        [InlineData(true, "pwsh", "", "legacyShellCandidate", "legacyShellCandidates", null)]
        [InlineData(true, "", "host.owner.pid,ralnebex.running", "markerPresent", "markerHostOwnerPid", "host.owner.pid")]
        [InlineData(true, "", "", "idle", "completed", null)]
        public void InstallationIdleReportsTheFirstFailingCheck(bool stopped, string busy, string markers,
            string reason, string stage, string marker)
        {
            var probe = new FakeIdleProbe { ServiceStopped = stopped };
            if (busy.Length > 0) probe.BusyProcesses.Add(busy);
            if (markers.Length > 0) probe.Markers.UnionWith(markers.Split(','));
            var diagnostic = new Deployment.InstallationIdleDiagnostic();
            // True only for the all-clear row, which still records the reason "idle" and the stage
            // "completed".
            Assert.Equal(reason == "idle", Deployment.InstallationIdle(WorkDir, probe, diagnostic));
            var details = diagnostic.Details();
            Assert.Equal(reason, details["idleReason"]);
            Assert.Equal(stage, details["idleStage"]);
            // An idleMarker detail is expected only when a marker caused the failure.
            Assert.Equal(marker, details.ContainsKey("idleMarker") ? details["idleMarker"] : null);
        }

        /// <summary>
        /// With a running service, a host.lock marker still passes, while host.owner.pid fails and
        /// is named. The TalneRia process is never probed.
        /// </summary>
        [Theory]
        [InlineData("host.lock", true, null)]
        [InlineData("host.owner.pid", false, "host.owner.pid")]
        public void PreflightWithRunningServiceChecksOnlyMarkersItDoesNotCreate(string present, bool passes, string marker)
        {
            var probe = new FakeIdleProbe { ServiceStopped = false };
            probe.Markers.Add(present);
            var diagnostic = new Deployment.InstallationPreflightDiagnostic();
            Assert.Equal(passes, Deployment.InstallationPreflight(WorkDir, probe, new FakeShellInspector(), diagnostic));
            Assert.DoesNotContain("process:TalneRia", probe.Calls);
            var details = diagnostic.Details();
            Assert.Equal(passes ? "runningServiceCandidate" : "markerPresent", details["earlyReason"]);
            Assert.Equal(marker, details.ContainsKey("earlyMarker") ? details["earlyMarker"] : null);
        }

        private static Dictionary<string, object> Upgrade(FakeUpgradeOperations operations,
            Deployment.ControlledInstallUpgradeDiagnostic diagnostic)
        { return Deployment.ControlledInstallUpgrade(operations, 42, diagnostic); }

        [Fact]
        public void ReusableDeploymentReturnsItsVerificationWithoutStopping()
        {
            var operations = new FakeUpgradeOperations { Verified = Verification.Reuse() };
            // The very same dictionary is returned, and nothing beyond the verify runs.
            Assert.Same(operations.Verified, Upgrade(operations, new Deployment.ControlledInstallUpgradeDiagnostic()));
            Assert.Equal(new[] { "verify" }, operations.Calls);
        }

        [Fact]
        public void UpdateBindsProvesIdleRechecksStopsAndConfirmsInOrder()
        {
            // Actual protocol 41 with a "protocol" mismatch shows that the binding uses the
            // deployed protocol (41), not the requested 42.
            var operations = new FakeUpgradeOperations { Verified = Verification.Result("update", false, true, 41,
                new[] { "libarknet.dll" }, new[] { "file:libarknet.dll", "protocol" }) };
            var diagnostic = new Deployment.ControlledInstallUpgradeDiagnostic();
            Assert.Null(Upgrade(operations, diagnostic));
            Assert.Equal(new[] { "verify", "registration", "bind:41", "proof", "recheck", "stop", "stopped" },
                operations.Calls);
            Assert.Equal("completed", diagnostic.Details()["controlledUpgradeReason"]);
        }

        /// <summary>
        /// Each row throws a deferral before any stop. An "activeCore" proof gives activeSession,
        /// and a "userSid" mismatch gives untrustedDeployment even with an idle proof.
        /// </summary>
        [Theory]
        [InlineData("activeCore", "file:libarknet.dll", "activeSession")]
        [InlineData("idle", "file:libarknet.dll,userSid", "untrustedDeployment")]
        public void UpgradeDefersWithoutStopping(string proof, string mismatches, string reason)
        {
            var operations = new FakeUpgradeOperations { Proof = proof, Verified = Verification.Result("update",
                false, true, 42, new[] { "libarknet.dll" }, mismatches.Split(',')) };
            var exception = Assert.Throws<Deployment.ControlledUpgradeDeferredException>(() =>
                Upgrade(operations, new Deployment.ControlledInstallUpgradeDiagnostic()));
            Assert.Equal(reason, exception.Reason);
            Assert.DoesNotContain("stop", operations.Calls);
        }

        /// <summary>
        /// A wrong nonce defers as unsupportedHost. An idle flag that disagrees with the stated
        /// reason gives probeFailed in both directions. A non-idle "ownerPresent" is returned as
        /// its own reason.
        /// </summary>
        [Theory]
        [InlineData("other", true, "idle", null, "unsupportedHost")]
        [InlineData("nonce", true, "activeCore", "probeFailed", null)]
        [InlineData("nonce", false, "idle", "probeFailed", null)]
        [InlineData("nonce", false, "ownerPresent", "ownerPresent", null)]
        public void IdleProofIsCheckedAgainstWhatWasSent(string nonce, bool idle, string stated,
            string reason, string deferred)
        {
            var proof = new Dictionary<string, object> {
                { "schema", 1 }, { "nonce", nonce }, { "hostPid", 77 }, { "processStartedUtcTicks", 123L },
                { "protocol", 42 }, { "capability", "deployment-lock-v1" }, { "installIdleProof", 1 },
                { "allMutationsDeploymentLocked", true }, { "idle", idle }, { "reason", stated } };
            // The expected values are nonce "nonce", PID 77, start ticks 123 and protocol 42,
            // which match the proof in every field but the ones the rows vary.
            Func<string> validate = () => Deployment.ValidateControlledIdleProof(proof, "nonce", 77, 123L, 42);
            if (deferred == null) Assert.Equal(reason, validate());
            else Assert.Equal(deferred, Assert.Throws<Deployment.ControlledUpgradeDeferredException>(() => validate()).Reason);
        }
    }
}
