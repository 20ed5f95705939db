/*
 * Test doubles shared by the deployment, idle-check, shell-inspection and uninstall tests, plus a
 * self-deleting temp folder. Each recording fake appends a short token per call to its Calls list,
 * so tests can assert the exact order of operations. Results are fed in up front: queued
 * verification dictionaries, busy process names, markers, PID classifications or a fixed
 * idle-proof string. Verification builds the dictionaries that stand in for a deployment check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ArkTun.Tests
{
    /// <summary>
    /// A unique folder under the system temp path, created on construction and removed with
    /// everything in it on Dispose.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "arktun-" + Guid.NewGuid().ToString("N"));
        internal TempFolder() { Directory.CreateDirectory(Path); }
        /// <summary>
        /// Writes a text file at a path relative to the folder, creating any parent folders first,
        /// and returns the full path.
        /// </summary>
        internal string File(string name, string content)
        {
            var path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }
        /// <summary>
        /// Makes a symbolic link by running `ln -s`, so an `ln` program must be on the PATH. Both
        /// paths are quoted, and the call waits for the process to exit.
        /// </summary>
        internal string Link(string name, string target)
        {
            var path = System.IO.Path.Combine(Path, name);
            using (var process = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + path + "\"")
                { UseShellExecute = false })) process.WaitForExit();
            return path;
        }
        /// <summary>
        /// Read-only attributes are cleared first, because the recursive delete fails on a
        /// read-only file such as the one the uninstall test creates.
        /// </summary>
        public void Dispose()
        {
            foreach (var file in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
                System.IO.File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(Path, true);
        }
    }

    internal static class Verification
    {
        /// <summary>
        /// Builds a verification result with schema 1 and expected protocol 42. The failure stage
        /// and target are filled in only when a failure code is given, and are null otherwise.
        /// </summary>
        internal static Dictionary<string, object> Result(string action, bool trusted,
            bool deploymentTrusted, object actualProtocol, string[] changed, string[] mismatches,
            string failureCode = null)
        {
            return new Dictionary<string, object>
            {
                { "schema", 1 }, { "expectedProtocol", 42 }, { "actualProtocol", actualProtocol },
                { "trusted", trusted }, { "deploymentTrusted", deploymentTrusted }, { "action", action },
                { "changedFiles", changed }, { "mismatchReasons", mismatches },
                { "failureCode", failureCode }, { "failureStage", failureCode == null ? null : "codeTree" },
                { "failureTarget", failureCode == null ? null : "C:\\code" }
            };
        }
        /// <summary>
        /// A trusted "reuse" result at protocol 42 with no changed files or mismatches.
        /// </summary>
        internal static Dictionary<string, object> Reuse()
        { return Result("reuse", true, true, 42, new string[0], new string[0]); }
    }

    /// <summary>
    /// Verify hands back the next queued result, so a test must enqueue one per expected verify. An
    /// empty queue makes Dequeue throw InvalidOperationException.
    /// </summary>
    internal sealed class RecordingInstallOperations : ArkTunNativeDeployment.IInstallOperations
    {
        internal readonly List<string> Calls = new List<string>();
        internal readonly Queue<Dictionary<string, object>> Verifications = new Queue<Dictionary<string, object>>();
        public Dictionary<string, object> Verify(string codeDir, string workDir, string userSid,
            int protocol, Dictionary<string, string> expected)
        { Calls.Add("verify"); return Verifications.Dequeue(); }
        public void RecordVerified(string codeDir, string workDir, string userSid, int protocol,
            Dictionary<string, string> expected, Dictionary<string, object> verifiedResult)
        { Calls.Add("seal"); }
        public void Stop() { Calls.Add("stop"); }
        public void BeginDeployment(string codeDir) { Calls.Add("pending"); }
        public void Start() { Calls.Add("start"); }
        /// <summary>
        /// Unlike the other operations this really copies the file, so the published manifest can
        /// be read back from the code folder. The token keeps only the file name.
        /// </summary>
        public void PublishFile(string source, string destination)
        {
            Calls.Add("publish:" + Path.GetFileName(destination));
            File.Copy(source, destination, true);
        }
        public void DeleteFile(string codeDir, string path) { Calls.Add("delete:" + Path.GetFileName(path)); }
        public void CodeRootAcl(string codeDir) { Calls.Add("codeAcl"); }
        public void RuntimeAcl(string workDir, string userSid) { Calls.Add("runtimeAcl"); }
        public void StateAcl(string path, string userSid) { Calls.Add("stateAcl"); }
        public void DeleteTransient(string workDir, string path) { Calls.Add("transient"); }
        public void Register(string codeDir) { Calls.Add("register"); }
    }

    /// <summary>
    /// By default the service counts as stopped, and a process counts as absent unless its name is
    /// in BusyProcesses. MarkerExists is not recorded in Calls.
    /// </summary>
    internal sealed class FakeIdleProbe : ArkTunNativeDeployment.IInstallationIdleProbe
    {
        internal bool ServiceStopped = true;
        internal readonly HashSet<string> BusyProcesses = new HashSet<string>();
        internal readonly HashSet<string> Markers = new HashSet<string>();
        internal readonly List<string> Calls = new List<string>();
        public bool ServiceStoppedOrAbsent() { Calls.Add("service"); return ServiceStopped; }
        public bool HostCandidatesAbsent(string processName)
        { Calls.Add("process:" + processName); return !BusyProcesses.Contains(processName); }
        public bool MarkerExists(string workDir, string name) { return Markers.Contains(name); }
    }

    internal sealed class FakeShellInspector : ArkTunNativeDeployment.IInstallationShellInspector
    {
        /// <summary>
        /// Each queued dictionary maps a shell name to the PIDs one enumeration reports.
        /// </summary>
        internal readonly Queue<Dictionary<string, int[]>> Enumerations = new Queue<Dictionary<string, int[]>>();
        internal readonly Dictionary<int, string> Classifications = new Dictionary<int, string>();
        private Dictionary<string, int[]> current;
        /// <summary>
        /// A new enumeration is taken on each "powershell" request, or on the first request of any
        /// kind. Once the queue is empty the last one stays current, so later enumerations repeat
        /// the same PIDs.
        /// </summary>
        public int[] ProcessIds(string shell)
        {
            // Each enumeration asks for powershell first, then pwsh.
            if (shell == "powershell" || current == null)
                current = Enumerations.Count > 0 ? Enumerations.Dequeue() : current;
            int[] ids;
            return current != null && current.TryGetValue(shell, out ids) ? ids : new int[0];
        }
        /// <summary>
        /// Only the classification varies, and it is looked up by PID. A PID the test did not
        /// classify throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, object> Inspect(int pid, string shell)
        {
            return new Dictionary<string, object> {
                { "pid", pid }, { "shell", shell }, { "classification", Classifications[pid] },
                { "imageIdentity", "systemPowerShell" }, { "tokenIdentity", "standard" },
                { "coreModule", "notLoaded" } };
        }
    }

    /// <summary>
    /// Verified is null and Proof is "idle" unless a test sets them. The bind token carries the
    /// protocol number it was given.
    /// </summary>
    internal sealed class FakeUpgradeOperations : ArkTunNativeDeployment.IControlledInstallUpgradeOperations
    {
        internal readonly List<string> Calls = new List<string>();
        internal Dictionary<string, object> Verified;
        internal string Proof = "idle";
        public Dictionary<string, object> VerifyDeployment() { Calls.Add("verify"); return Verified; }
        public void AssertRegistration() { Calls.Add("registration"); }
        public void BindIdentity(int deployedProtocol) { Calls.Add("bind:" + deployedProtocol); }
        public string IdleProof() { Calls.Add("proof"); return Proof; }
        public void RecheckBeforeStop() { Calls.Add("recheck"); }
        public void Stop() { Calls.Add("stop"); }
        public void AssertStopped() { Calls.Add("stopped"); }
        public void Dispose() { }
    }

    /// <summary>
    /// Read always returns null; each call only records its kind.
    /// </summary>
    internal sealed class RecordingRegistry : ArkUninstallMaintenance.IRegistry
    {
        internal readonly List<string> Calls = new List<string>();
        public Dictionary<string, object> Read(string sid, string key) { Calls.Add("read"); return null; }
        public void Write(string sid, string key, Dictionary<string, object> values) { Calls.Add("write"); }
        public void Delete(string sid, string key) { Calls.Add("delete"); }
    }
}
