/*
 * These tests cover ObserveInstallationShells through the fake inspector, which supplies PID lists
 * per shell and a classification per PID. No PIDs at all gives a safe "noCandidates" result. A
 * legacy host candidate blocks whatever else is seen. A second enumeration that differs from the
 * first makes the verdict "unknown". The same PID under both shell names marks the enumeration
 * incomplete.
 */
using System.Collections.Generic;
using Xunit;

namespace ArkTun.Tests
{
    public class ShellInspectionTests
    {
        private static Dictionary<string, int[]> Shells(int[] powershell, int[] pwsh)
        { return new Dictionary<string, int[]> { { "powershell", powershell }, { "pwsh", pwsh } }; }

        [Fact]
        public void NoShellsIsSafeToContinue()
        {
            // With an empty queue every request returns no PIDs.
            var observation = ArkTunNativeDeployment.ObserveInstallationShells(new FakeShellInspector());
            Assert.True(observation.SafeToContinue);
            Assert.Equal("noCandidates", observation.Reason);
        }

        [Fact]
        public void LegacyHostCandidateBlocksWhateverElseIsSeen()
        {
            var inspector = new FakeShellInspector();
            // PID 11 is a legacyHostCandidate, so the result is "blocked" even though PID 10 is a
            // verified non-privileged shell.
            inspector.Enumerations.Enqueue(Shells(new[] { 10 }, new[] { 11 }));
            inspector.Classifications[10] = "verifiedNonPrivilegedShell";
            inspector.Classifications[11] = "legacyHostCandidate";
            var observation = ArkTunNativeDeployment.ObserveInstallationShells(inspector);
            Assert.Equal("blocked", observation.Verdict);
            Assert.Equal("legacyHostCandidate", observation.Reason);
        }

        [Fact]
        public void SecondEnumerationThatDiffersIsUnknown()
        {
            var inspector = new FakeShellInspector();
            inspector.Enumerations.Enqueue(Shells(new[] { 10 }, new int[0]));
            // The second enumeration adds PID 12, so the observation enumerates at least twice and
            // treats the change as unknown.
            inspector.Enumerations.Enqueue(Shells(new[] { 10, 12 }, new int[0]));
            inspector.Classifications[10] = "noLegacyEvidence";
            var observation = ArkTunNativeDeployment.ObserveInstallationShells(inspector);
            Assert.Equal("unknown", observation.Verdict);
            Assert.Equal("changedEnumeration", observation.Reason);
        }

        [Fact]
        public void OnePidUnderBothShellNamesMakesEnumerationUnavailable()
        {
            var inspector = new FakeShellInspector();
            // PID 10 reported as both powershell and pwsh is inconsistent, so the enumeration is
            // reported as unavailable.
            inspector.Enumerations.Enqueue(Shells(new[] { 10 }, new[] { 10 }));
            var observation = ArkTunNativeDeployment.ObserveInstallationShells(inspector);
            Assert.False(observation.EnumerationComplete);
            Assert.Equal("enumerationUnavailable", observation.Reason);
        }
    }
}
