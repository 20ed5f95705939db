/*
 * Installs, updates, verifies, starts, stops and removes a Windows service and its code files,
 * serialising every change through a machine-wide named mutex and printing JSON stage diagnostics
 * to standard output. InstallCore validates inputs, takes the lock and, in prepare mode, proves
 * the installation idle. It does this by checking service state, host processes, PowerShell
 * candidates and runtime marker files, and may stop a running service through a controlled upgrade
 * that exchanges an idle proof with the host over a named pipe. Sources are copied into a hashed
 * snapshot. InstallVerifiedSnapshotMeasured then reuses, updates or installs, publishes the
 * manifest, post-verifies and seals the result. Static shell history, helper registrations and
 * auxiliary diagnostics accumulate for the life of the process.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public static class ArkTunNativeDeployment
{
    /// <summary>
    /// Used both as the SCM service name and as the process name passed to
    /// Process.GetProcessesByName, so host processes and the service share one identity check.
    /// </summary>
    private const string ServiceName = "TalneRia";
    private const string ServiceExe = "TalneRia.exe";
    /// <summary>
    /// Stamped into every shell report and shell identity result, so any consumer of those JSON
    /// records can tell which inspection contract produced them.
    /// </summary>
    internal const string ShellContractScope = "supportedElevatedLegacyHost";
    /// <summary>
    /// Counts the leases held by the current thread only. ClearOrphanedCommandUnderDeploymentLock
    /// refuses to touch the command file when this is zero, so the lock must be taken on the same
    /// thread that later clears the command.
    /// </summary>
    [ThreadStatic] private static int deploymentLeaseDepth;
    /// <summary>
    /// Running total of candidates stored across all history entries. Together with the entry count
    /// it caps the history at 8 entries and 64 candidates; once a report does not fit,
    /// shellHistoryTruncated is set and nothing in this class clears it again.
    /// </summary>
    private static int shellHistoryCandidateCount;
    private static bool shellHistoryTruncated;
    /// <summary>
    /// Hash of this process's own image, computed on the first auxiliary check that reaches the
    /// binaryHash stage and then reused for every later candidate.
    /// </summary>
    private static string auxiliarySelfHash;
    /// <summary>
    /// Created lazily by AuxiliaryCandidateDiagnostic.Finish and read by
    /// InstallationIdleDiagnostic.Details. It is static, so helper observations from every probe in
    /// the process end up in one list.
    /// </summary>
    private static AuxiliaryDiagnostic auxiliaryDiagnostic;
    /// <summary>
    /// The only code file names accepted in the code directory besides trusted-files.json. A fresh
    /// install walks this list, publishing the names present in the expected hashes and deleting
    /// the rest, which is how an unlisted wintun.dll gets removed.
    /// </summary>
    internal static readonly string[] Allowed = {
        "tun_elevated_host.ps1", "TalneRia.exe", "libarknet.dll", "wintun.dll"
    };
    /// <summary>
    /// Runtime files under the work directory that are deleted after new code is published, so a
    /// new host never reads command, status or pid files left by the previous one.
    /// </summary>
    private static readonly string[] Transient = {
        "host.status", "host.command", "host.core-state.command",
        "host.core-state.status", "host.lock", "host.pid", "host.logs.out",
        "host.owner.pid", "host.protocol", "ralnebex.running", "host.warmup.json"
    };
    /// <summary>
    /// Shared across every ObserveInstallationShells call in the process; entries are copies of the
    /// reports with the caller's parent stage added.
    /// </summary>
    private static readonly List<Dictionary<string, object>> shellInspectionHistory =
        new List<Dictionary<string, object>>();

    /// <summary>
    /// Records one entry per top-level deployment stage and forwards each stage to
    /// ArkTunDeploymentDetails for finer timing; Write prints both.
    /// </summary>
    internal sealed class DeploymentTimings
    {
        private readonly ArkTunDeploymentDetails details = new ArkTunDeploymentDetails();
        private readonly List<Dictionary<string, object>> stages =
            new List<Dictionary<string, object>>();
        internal T Run<T>(string stage, Func<T> operation)
        {
            // The stopwatch and the success flag live outside the try block so the finally block
            // can still record a stage that threw. The exception itself keeps propagating to the
            // caller.
            var clock = Stopwatch.StartNew();
            var success = false;
            try
            {
                using (details.Begin(stage))
                {
                    var output = operation();
                    success = true;
                    return output;
                }
            }
            finally
            {
                // Every call appends an entry, even on failure; for example a stage that throws
                // after 12 ms is logged as durationMs 12 with success false.
                stages.Add(new Dictionary<string, object>
                {
                    { "stage", stage }, { "durationMs", clock.ElapsedMilliseconds },
                    { "success", success }
                });
            }
        }
        /// <summary>
        /// Adapts an Action to the generic overload by returning a dummy 0, so both kinds of stage
        /// share one recording path.
        /// </summary>
        internal void Run(string stage, Action operation)
        { Run<int>(stage, () => { operation(); return 0; }); }
        internal void Write()
        {
            // A serialization failure is swallowed so that writing diagnostics can never replace
            // the real result or exception of the install; the detail writer still runs
            // afterwards.
            try
            {
                Console.WriteLine("ARK_TUN_DEPLOYMENT_TIMINGS|" +
                    new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                    { { "schema", 1 }, { "stages", stages.ToArray() } }));
            }
            catch (Exception) { }
            details.Write();
        }
    }

    /// <summary>
    /// Collects per-stage timings and the identity findings for one shell process. Fields start as
    /// unavailable so the report shows which facts were never established.
    /// </summary>
    internal sealed class ShellIdentityDiagnostic
    {
        internal string Image = "unavailable";
        internal string Token = "unavailable";
        internal string Module = "unavailable";
        internal string Invocation = "unavailable";
        internal bool NoProfile;
        internal bool NonInteractive;
        internal bool LegacyDetected;
        internal string Reason = "identityUnavailable";
        private readonly Dictionary<string, long> times = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        private readonly Stopwatch total = Stopwatch.StartNew();
        private long finalRecheckMs;
        internal static readonly string[] Stages = {
            "processOpen", "creationIdentity", "imageIdentity", "imageAcl", "tokenIdentity",
            "commandLine", "coreModules", "identityRecheck"
        };
        /// <summary>
        /// Every stage starts as notExecuted, so stages skipped by an early exception stay visible
        /// in the report.
        /// </summary>
        internal ShellIdentityDiagnostic()
        { foreach (var stage in Stages) statuses[stage] = "notExecuted"; }
        internal T Run<T>(string stage, Func<T> action)
        {
            // The 1500 ms budget is counted from construction. A stage that would start after that
            // point throws before running, so its status stays notExecuted; an earlier legacy
            // finding keeps its reason instead of being overwritten with budgetExceeded.
            if (total.ElapsedMilliseconds > 1500)
            {
                if (!LegacyDetected) Reason = "budgetExceeded";
                throw new IOException("TUN_SHELL_INSPECTION_BUDGET");
            }
            var clock = Stopwatch.StartNew(); var success = false;
            try { var output = action(); success = true; return output; }
            finally { times[stage] = clock.ElapsedMilliseconds;
                statuses[stage] = success ? "success" : "failed"; }
        }
        internal void Run(string stage, Action action)
        { Run<int>(stage, () => { action(); return 0; }); }
        /// <summary>
        /// Freezes the total stopwatch so later final rechecks are counted separately through
        /// finalRecheckMs instead of including idle waiting time.
        /// </summary>
        internal void Stop() { total.Stop(); }
        /// <summary>
        /// Runs outside the budget check, because it is called later by ObserveInstallationShells
        /// after all candidates were inspected. Its time is added to the existing identityRecheck
        /// entry; for example an 8 ms first recheck plus a 5 ms final recheck reports 13.
        /// </summary>
        internal void FinalRecheck(Action action)
        {
            var clock = Stopwatch.StartNew();
            var success = false;
            try { action(); success = true; }
            finally {
                var duration = clock.ElapsedMilliseconds;
                finalRecheckMs += duration;
                long existing;
                times.TryGetValue("identityRecheck", out existing);
                times["identityRecheck"] = existing + duration;
                statuses["identityRecheck"] = success ? "success" : "failed";
            }
        }
        /// <summary>
        /// A legacy finding overrides whatever classification the caller passed. The reason then
        /// distinguishes a loaded core module from a legacy command line.
        /// </summary>
        internal Dictionary<string, object> Result(int pid, string shell, string classification)
        {
            if (LegacyDetected)
            {
                classification = "legacyHostCandidate";
                Reason = Module == "loaded" ? "legacyHostCandidate" : "legacyInvocation";
            }
            var result = ShellIdentity(pid, shell, classification, Image, Token, Module);
            result["reason"] = Reason;
            result["contractScope"] = ShellContractScope;
            // Only a verified non-privileged shell reports identityStatus verified; every other
            // class, including legacy candidates, reports unavailable.
            result["identityStatus"] = classification == "verifiedNonPrivilegedShell" ?
                "verified" : "unavailable";
            result["invocationMode"] = Invocation;
            result["noProfile"] = NoProfile;
            result["nonInteractive"] = NonInteractive;
            // The total stopwatch was stopped at the end of inspection, so the final recheck time
            // is added explicitly to give the full duration.
            result["durationMs"] = total.ElapsedMilliseconds + finalRecheckMs;
            result["stageDurationScope"] = "leaf";
            result["stageDurationsMs"] = times;
            result["stageStatuses"] = statuses;
            return result;
        }
    }

    /// <summary>
    /// Result of one shell observation. SafeToContinue is true only for the safeToContinue verdict,
    /// and EnumerationComplete reflects whether both process enumerations succeeded.
    /// </summary>
    internal sealed class ShellCandidateObservation
    {
        internal bool EnumerationComplete;
        internal bool SafeToContinue;
        internal string Verdict;
        internal string Reason;
        internal int Count;
        internal Dictionary<string, object> Report;
    }

    /// <summary>
    /// Fingerprint joins user SID, token type, elevation and integrity label, so a recheck can
    /// detect any change of the primary token with one string comparison.
    /// </summary>
    private sealed class ShellPrimaryToken
    {
        internal string Identity;
        internal string Fingerprint;
        internal bool NonPrivilegedUser;
    }

    /// <summary>
    /// Excluded is set only for shells classified as verified non-privileged. ConfirmIdentity
    /// reruns the identity checks later, and ReleaseIdentity closes the handles kept open until
    /// then.
    /// </summary>
    internal sealed class ShellIdentityObservation : IDisposable
    {
        internal bool Excluded;
        internal Dictionary<string, object> Diagnostic;
        internal Action ConfirmIdentity;
        internal Action ReleaseIdentity;
        public void Dispose()
        {
            // The delegate is cleared before it is invoked, so a second Dispose call does nothing
            // and the handles are closed only once.
            var release = ReleaseIdentity; ReleaseIdentity = null;
            if (release != null) release();
        }
    }

    /// <summary>
    /// Registration for a helper process started by this program. created is the decimal creation
    /// FILETIME that IsOwnedReadOnlyAuxiliary compares with GetProcessTimes, and role must be one
    /// of the read-only arguments accepted by ReadOnlyAuxiliaryRole.
    /// </summary>
    public sealed class OwnedReadOnlyAuxiliary
    {
        public int pid { get; set; }
        public string created { get; set; }
        public string image { get; set; }
        public string role { get; set; }
    }

    internal sealed class AuxiliaryDiagnostic
    {
        internal readonly List<Dictionary<string, object>> Candidates =
            new List<Dictionary<string, object>>();
        /// <summary>
        /// The candidate list is copied to an array, so later additions do not change a report that
        /// is already being serialized.
        /// </summary>
        internal Dictionary<string, object> Details()
        {
            return new Dictionary<string, object> {
                { "schema", 1 }, { "parentStage", "nativePreparation" },
                { "durationScope", "overlappingDetail" }, { "stageDurationScope", "leaf" },
                { "candidates", Candidates.ToArray() },
                { "derivedMetricsScope", "doNotAddToTotal" } };
        }
    }

    /// <summary>
    /// Times the checks for one helper candidate. Step closes the previous stage as success before
    /// opening the next, and Finish closes the stage still open as success or failed.
    /// </summary>
    internal sealed class AuxiliaryCandidateDiagnostic
    {
        internal static readonly string[] Stages = {
            "registration", "processOpen", "creationIdentity", "imagePath",
            "parentIdentity", "commandRole", "binaryHash", "liveness"
        };
        private readonly Dictionary<string, long> times = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        private readonly Stopwatch total = Stopwatch.StartNew();
        private readonly string parentStage;
        private Stopwatch clock;
        private string stage;
        internal string Role;
        internal string Reason = "probeFailed";
        internal AuxiliaryCandidateDiagnostic(string parent)
        {
            parentStage = parent;
            foreach (var item in Stages) statuses[item] = "notExecuted";
        }
        internal void Step(string name)
        {
            // Reaching a new step implies the previous one passed, which is why it is marked
            // success here without an explicit result.
            if (stage != null) { times[stage] = clock.ElapsedMilliseconds; statuses[stage] = "success"; }
            stage = name; clock = Stopwatch.StartNew();
        }
        internal void Finish(int id, bool success)
        {
            // When a check returns false, Finish runs with success false, so only the stage in
            // progress is marked failed while earlier stages stay success.
            if (stage != null)
            {
                times[stage] = clock.ElapsedMilliseconds; statuses[stage] = success ? "success" : "failed";
            }
            // At most 64 candidates are kept; further observations are dropped without changing
            // any status flag.
            if (auxiliaryDiagnostic == null) auxiliaryDiagnostic = new AuxiliaryDiagnostic();
            if (auxiliaryDiagnostic.Candidates.Count < 64)
                auxiliaryDiagnostic.Candidates.Add(new Dictionary<string, object> {
                    { "pid", id },
                    { "role", Role ?? "unknown" },
                    { "classification", success ? "ownedReadOnlyHelper" : Reason },
                    { "observationParentStage", parentStage },
                    { "status", success ? "success" : "failed" },
                    { "durationMs", total.ElapsedMilliseconds },
                    { "stageDurationsMs", times },
                    { "stageStatuses", statuses } });
        }
    }

    /// <summary>
    /// Outcome and Reason are overwritten by ClearOrphanedCommandUnderDeploymentLock before each
    /// stage, so after a failure they name the stage that did not finish.
    /// </summary>
    internal sealed class OrphanedCommandDiagnostic
    {
        internal static readonly string[] Stages = {
            "commandPresence", "initialIdleProof", "pinCommand", "readCommand",
            "confirmIdleProof", "deleteCommand"
        };
        private readonly Dictionary<string, long> times = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        internal string Outcome = "notExecuted";
        internal string Reason = "notRequired";
        internal long DurationMs;
        internal OrphanedCommandDiagnostic()
        { foreach (var stage in Stages) statuses[stage] = "notExecuted"; }
        /// <summary>
        /// Same recording pattern as the other diagnostics: a stage that throws is stored as failed
        /// with its elapsed time, and the exception keeps propagating.
        /// </summary>
        internal T Run<T>(string stage, Func<T> action)
        {
            var clock = Stopwatch.StartNew(); var success = false;
            try { var output = action(); success = true; return output; }
            finally { times[stage] = clock.ElapsedMilliseconds;
                statuses[stage] = success ? "success" : "failed"; }
        }
        internal Dictionary<string, object> Details()
        {
            return new Dictionary<string, object> {
                { "schema", 1 }, { "parentStage", "installationPreflight" },
                { "durationScope", "inclusive" }, { "stageDurationScope", "leaf" },
                { "derivedMetricsScope", "doNotAddToTotal" }, { "durationMs", DurationMs },
                { "status", Outcome }, { "reason", Reason },
                { "stageDurationsMs", times }, { "stageStatuses", statuses } };
        }
    }

    /// <summary>
    /// Thrown when prepare mode must back off; Details carries the idle diagnostic so the caller
    /// can report which check blocked installation.
    /// </summary>
    public sealed class InstallPreparationDeferredException : IOException
    {
        public readonly Dictionary<string, object> Details;
        public InstallPreparationDeferredException(Dictionary<string, object> details)
            : base("TUN_INSTALL_PREPARATION_BUSY") { Details = details; }
    }

    /// <summary>
    /// Carries the action, the verification result or a synthetic failure, and the
    /// post-verification time, so callers can report what failed after files were already
    /// published.
    /// </summary>
    public sealed class PostVerificationException : IOException
    {
        public readonly string DeploymentAction;
        public readonly Dictionary<string, object> Verification;
        public readonly long PostVerificationDurationMs;
        public PostVerificationException(string action, Dictionary<string, object> verification,
            long durationMs) : base("TUN_DEPLOYMENT_POSTVERIFY_FAILED")
        {
            DeploymentAction = action;
            Verification = verification;
            PostVerificationDurationMs = durationMs;
        }
    }

    /// <summary>
    /// Owns the acquired mutex. Construction raises the thread-static depth and Dispose lowers it
    /// again.
    /// </summary>
    private sealed class DeploymentLease : IDisposable
    {
        private readonly Mutex mutex;
        private bool disposed;
        internal DeploymentLease(Mutex value)
        { mutex = value; deploymentLeaseDepth++; }
        public void Dispose()
        {
            // Dispose is idempotent; the flag is set before releasing so a second call cannot
            // release the mutex twice.
            if (disposed) return;
            disposed = true;
            // The depth is lowered and the mutex disposed even when ReleaseMutex throws, for
            // example when Dispose runs on a thread that does not own the mutex.
            try { mutex.ReleaseMutex(); }
            finally { deploymentLeaseDepth--; mutex.Dispose(); }
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateService(IntPtr manager, string name, string displayName,
        uint access, uint type, uint start, uint error, string binary, string group,
        IntPtr tag, string dependencies, string account, string password);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryServiceConfig(IntPtr service, IntPtr config,
        uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level,
        out ControlledServiceStatus status, uint size, out uint needed);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
        StringBuilder image, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process, out long created,
        out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint timeout);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass,
        IntPtr information, uint size, out uint needed);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass,
        out ControlledProcessBasic information, uint size, out uint returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);
    /// <summary>
    /// Second binding of NtQueryInformationProcess that takes a raw buffer; it is called with
    /// information class 60 to read a process command line as a UNICODE_STRING followed by its
    /// text.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationProcess")]
    private static extern int AuxiliaryCommandLine(IntPtr process, int informationClass,
        IntPtr buffer, uint size, out uint returned);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr value);
    /// <summary>
    /// Mirrors UNICODE_STRING: Length is in bytes, not characters, which is why readers divide it
    /// by two.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AuxiliaryUnicode { internal ushort Length; internal ushort Maximum; internal IntPtr Buffer; }
    /// <summary>
    /// Empty until SetOwnedReadOnlyAuxiliaries supplies registrations, so by default no process
    /// counts as an owned helper.
    /// </summary>
    private static OwnedReadOnlyAuxiliary[] ownedReadOnlyAuxiliaries =
        new OwnedReadOnlyAuxiliary[0];
    /// <summary>
    /// The Orphan* bindings are plain file APIs under other names; they serve both the orphaned
    /// command cleanup and shell image pinning.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle OrphanOpen(
        string path, uint access, uint share, IntPtr security, uint creation, uint flags,
        IntPtr template);
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool OrphanInfo(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        out OrphanFileInfo info);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint OrphanFinalPath(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
    private static extern bool OrphanRead(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        byte[] buffer, uint size, out uint read, IntPtr overlapped);
    [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
    private static extern bool OrphanDispose(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        int informationClass, ref int delete, uint size);
    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION; Attributes, link count and size are the fields the
    /// handle checks read.
    /// </summary>
    private struct OrphanFileInfo
    {
        internal uint Attributes;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Created;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        internal System.Runtime.InteropServices.ComTypes.FILETIME Written;
        internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    /// <summary>
    /// Mirrors PROCESS_BASIC_INFORMATION; ParentId is the inherited-from process id used to match
    /// helpers and host children against their parent.
    /// </summary>
    private struct ControlledProcessBasic
    {
        public IntPtr Exit;
        public IntPtr Peb;
        public IntPtr Affinity;
        public IntPtr Priority;
        public IntPtr ProcessId;
        public IntPtr ParentId;
    }
    /// <summary>
    /// Mirrors SERVICE_STATUS_PROCESS as returned by QueryServiceStatusEx at level 0, giving the
    /// service type, state and process id.
    /// </summary>
    private struct ControlledServiceStatus
    {
        public uint Type;
        public uint State;
        public uint Accepted;
        public uint Win32Exit;
        public uint SpecificExit;
        public uint Checkpoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint Flags;
    }
    /// <summary>
    /// Mirrors the fixed part of QUERY_SERVICE_CONFIG; the string pointers point into the same
    /// buffer that QueryServiceConfig fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceConfig
    {
        public uint Type;
        public uint Start;
        public uint Error;
        public IntPtr Binary;
        public IntPtr Group;
        public uint Tag;
        public IntPtr Dependencies;
        public IntPtr Account;
        public IntPtr DisplayName;
    }
    /// <summary>
    /// The idle logic depends only on these three checks, so InstallationIdle and the preflight can
    /// run with the native probe or with another implementation.
    /// </summary>
    internal interface IInstallationIdleProbe
    {
        bool ServiceStoppedOrAbsent();
        bool HostCandidatesAbsent(string processName);
        bool MarkerExists(string workDir, string name);
    }
    internal interface IInstallationShellInspector
    {
        int[] ProcessIds(string shell);
        Dictionary<string, object> Inspect(int pid, string shell);
    }
    internal interface IInstallationShellProofInspector : IInstallationShellInspector
    {
        ShellIdentityObservation InspectWithProof(int pid, string shell);
    }

    /// <summary>
    /// Values are serialized with ToString, so renaming a member changes the idleReason text in the
    /// diagnostic output.
    /// </summary>
    internal enum InstallationIdleReason
    { idle, deploymentLock, serviceNotStopped, nativeHostCandidate,
      legacyShellCandidate, markerPresent, probeFailed }

    /// <summary>
    /// Stage names from index 3 onward line up with the marker array in InstallationIdle, which
    /// looks them up by position.
    /// </summary>
    internal sealed class InstallationIdleDiagnostic
    {
        internal static readonly string[] Stages = {
            "serviceState", "nativeHostCandidates", "legacyShellCandidates",
            "markerHostLock", "markerHostPid", "markerHostOwnerPid",
            "markerHostProtect", "markerRunning", "markerHostCommand" };
        private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        internal ControlledInstallUpgradeDiagnostic ControlledUpgrade;
        internal InstallationPreflightDiagnostic Preflight;
        internal OrphanedCommandDiagnostic OrphanedCommand;
        /// <summary>
        /// Starts as probeFailed at the deploymentLock stage, so a diagnostic that is written
        /// before any check ran still reports a blocked state.
        /// </summary>
        private InstallationIdleReason reason = InstallationIdleReason.probeFailed;
        private string stage = "deploymentLock";
        private string marker;
        private bool observed;
        internal InstallationIdleDiagnostic()
        {
            foreach (var item in Stages) statuses[item] = "notExecuted";
        }
        /// <summary>
        /// Marks the diagnostic as observed, so Details emits the idle fields even when no probe
        /// ran, as when the lock could not be taken.
        /// </summary>
        internal void Block(InstallationIdleReason value, string failedStage, string markerName)
        {
            observed = true; reason = value; stage = failedStage; marker = markerName;
        }
        /// <summary>
        /// Never throws: a probe returning false records the supplied reason, and a probe that
        /// throws records probeFailed. In both cases the stage name and marker are kept and false
        /// is returned.
        /// </summary>
        internal bool Check(string name, InstallationIdleReason blockedReason,
            string markerName, Func<bool> probe)
        {
            observed = true;
            var clock = Stopwatch.StartNew();
            try
            {
                if (!probe()) { statuses[name] = "failed"; Block(blockedReason, name, markerName); return false; }
                statuses[name] = "success"; return true;
            }
            catch (Exception)
            { statuses[name] = "failed"; Block(InstallationIdleReason.probeFailed, name, markerName); return false; }
            finally { durations[name] = clock.ElapsedMilliseconds; }
        }
        internal void Complete()
        { reason = InstallationIdleReason.idle; stage = "completed"; marker = null; }
        /// <summary>
        /// Without any observed check the idle fields are left out, but sub-diagnostics and the
        /// shared shell history are still added. Durations and statuses are copied so later checks
        /// do not change a returned snapshot.
        /// </summary>
        internal Dictionary<string, object> Details()
        {
            var result = new Dictionary<string, object>();
            if (observed)
            {
                result = new Dictionary<string, object>
                {
                    { "idleReason", reason.ToString() }, { "idleStage", stage },
                    { "idleParentStage", "installationIdleCheck" },
                    { "idleDurationScope", "leaf" },
                    { "idleStageDurationsMs", new Dictionary<string, long>(durations) },
                    { "idleStageStatuses", new Dictionary<string, string>(statuses) }
                };
                if (marker != null) result["idleMarker"] = marker;
            }
            if (ControlledUpgrade != null)
                foreach (var item in ControlledUpgrade.Details()) result[item.Key] = item.Value;
            if (Preflight != null)
                foreach (var item in Preflight.Details()) result[item.Key] = item.Value;
            if (OrphanedCommand != null)
                result["orphanedCommand"] = OrphanedCommand.Details();
            if (auxiliaryDiagnostic != null)
                result["ownedAuxiliaries"] = auxiliaryDiagnostic.Details();
            result["shellInspectionHistory"] = ShellInspectionHistory();
            return result;
        }
        internal void Write()
        {
            // As with the timings, a serialization error is swallowed so diagnostics cannot mask
            // the install outcome.
            try
            {
                Console.WriteLine("ARK_TUN_INSTALL_IDLE|" + new JavaScriptSerializer().Serialize(
                    new Dictionary<string, object>
                    { { "schema", 1 }, { "details", Details() } }));
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Preflight fields use an early prefix so they can be merged into the idle details without
    /// clashing with the later idle check.
    /// </summary>
    internal sealed class InstallationPreflightDiagnostic
    {
        internal static readonly string[] Stages = {
            "serviceState", "nativeHostCandidates", "legacyShellCandidates", "runtimeMarkers" };
        private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        internal Dictionary<string, object> Shells;
        private string serviceState;
        private string marker;
        private string reason = "probeFailed";
        private string stage = "serviceState";
        internal InstallationPreflightDiagnostic()
        {
            foreach (var item in Stages) statuses[item] = "notExecuted";
        }
        internal void ServiceState(bool stopped)
        { serviceState = stopped ? "stoppedOrAbsent" : "runningOrPending"; }
        /// <summary>
        /// The stage name is set before the check runs, so an exception leaves the failing stage
        /// named; any exception becomes probeFailed instead of the blocked reason.
        /// </summary>
        internal bool Check(string name, string blockedReason, Func<bool> action)
        {
            stage = name;
            var clock = Stopwatch.StartNew();
            try
            {
                if (!action()) { reason = blockedReason; statuses[name] = "failed"; return false; }
                statuses[name] = "success"; return true;
            }
            catch (Exception) { reason = "probeFailed"; statuses[name] = "failed"; return false; }
            finally { durations[name] = clock.ElapsedMilliseconds; }
        }
        internal void Marker(string name) { marker = name; }
        /// <summary>
        /// A preflight that passes with a running service ends with runningServiceCandidate,
        /// telling the later steps that the service must still be stopped.
        /// </summary>
        internal void Complete(bool stopped)
        {
            reason = stopped ? "idle" : "runningServiceCandidate";
            stage = "completed";
            marker = null;
        }
        internal Dictionary<string, object> Details()
        {
            var result = new Dictionary<string, object>
            {
                { "earlyReason", reason }, { "earlyStage", stage },
                { "earlyStageDurationsMs", new Dictionary<string, long>(durations) },
                { "earlyStageStatuses", new Dictionary<string, string>(statuses) }
            };
            if (serviceState != null) result["earlyServiceState"] = serviceState;
            if (marker != null) result["earlyMarker"] = marker;
            if (Shells != null) result["shellCandidates"] = Shells;
            return result;
        }
    }

    private sealed class NativeInstallationIdleProbe : IInstallationIdleProbe
    {
        /// <summary>
        /// Label passed to helper and shell diagnostics, so history entries show which caller (idle
        /// check, preflight, orphaned command, recheck) produced them.
        /// </summary>
        private readonly string auxiliaryParentStage;
        internal NativeInstallationIdleProbe() : this("installationIdleCheck") { }
        internal NativeInstallationIdleProbe(string parentStage)
        { auxiliaryParentStage = parentStage; }
        public bool ServiceStoppedOrAbsent()
        {
            // An uninstalled service counts as stopped; StopPending and every state other than
            // Stopped count as not stopped.
            if (!ServiceInstalled()) return true;
            using (var controller = new ServiceController(ServiceName))
            { controller.Refresh(); return controller.Status == ServiceControllerStatus.Stopped; }
        }
        public bool HostCandidatesAbsent(string processName)
        {
            // PowerShell names go through the full shell observation instead of a simple process
            // list, because a shell may be an unrelated user session.
            if (processName == "powershell" || processName == "pwsh")
                return ShellCandidatesExcluded();
            int current;
            // The current process is skipped, so a checker that itself runs under the service
            // image name does not block itself.
            using (var process = Process.GetCurrentProcess()) current = process.Id;
            var candidates = Process.GetProcessesByName(processName);
            try
            {
                // Only TalneRia candidates can be excused as registered read-only helpers. Any
                // other process name counts as busy.
                foreach (var candidate in candidates)
                    if (candidate.Id != current &&
                        (processName != ServiceName ||
                         !IsOwnedReadOnlyAuxiliary(candidate.Id, auxiliaryParentStage))) return false;
            }
            finally { foreach (var candidate in candidates) candidate.Dispose(); }
            return true;
        }
        internal bool ShellCandidatesExcluded()
        {
            var observation = ObserveInstallationShells(
                new NativeInstallationShellInspector(), auxiliaryParentStage);
            return observation.SafeToContinue;
        }
        public bool MarkerExists(string workDir, string name)
        {
            // Reparse points on the marker path throw before the existence test. Errors other than
            // not-found, such as access denied, propagate and become probeFailed in the calling
            // Check.
            var value = Path.Combine(workDir, name);
            ArkTunNativeSecurity.AssertNoReparse(value);
            try { File.GetAttributes(value); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }

    private static bool TrustedMutexSid(string sid)
    {
        // LocalSystem and the builtin Administrators group are the only SIDs accepted as owner or
        // grantee of the deployment mutex.
        return sid == "S-1-5-18" || sid == "S-1-5-32-544";
    }

    private static void AssertDeploymentMutex(Mutex mutex)
    {
        // Reads the actual descriptor of the mutex, which matters when the named mutex already
        // existed and the descriptor passed at creation was not applied.
        var descriptor = new RawSecurityDescriptor(
            mutex.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.Owner == null || !TrustedMutexSid(descriptor.Owner.Value) ||
            descriptor.DiscretionaryAcl == null)
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_LOCK");
        // Every ACE must be a plain non-callback CommonAce. Deny ACEs and zero-mask allow ACEs for
        // other SIDs are tolerated, but an allow ACE with any right for another SID rejects the
        // lock.
        foreach (var item in descriptor.DiscretionaryAcl)
        {
            var ace = item as CommonAce;
            if (ace == null || ace.IsCallback) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_LOCK");
            if (ace.AceQualifier == AceQualifier.AccessAllowed && ace.AccessMask != 0 &&
                !TrustedMutexSid(ace.SecurityIdentifier.Value))
                throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_LOCK");
        }
    }

    internal static IDisposable AcquireDeploymentLock(int timeoutMilliseconds)
    {
        // The wait is limited to 0 through 15000 ms; 0 makes a single attempt, which prepare mode
        // and TryStartIdleService use to fail fast when another deployment holds the lock.
        if (timeoutMilliseconds < 0 || timeoutMilliseconds > 15000)
            throw new ArgumentOutOfRangeException("timeoutMilliseconds");
        var security = new MutexSecurity();
        var administrators = new SecurityIdentifier("S-1-5-32-544");
        security.SetOwner(administrators);
        // Protects the DACL from inheritance and grants full control only to Administrators and
        // LocalSystem.
        security.SetAccessRuleProtection(true, false);
        foreach (var identity in new[] { administrators, new SecurityIdentifier("S-1-5-18") })
            security.AddAccessRule(new MutexAccessRule(identity, MutexRights.FullControl,
                AccessControlType.Allow));
        bool created;
        var mutex = new Mutex(false, "Global\\RalnebexTunDeployment", out created, security);
        var acquired = false;
        try
        {
            AssertDeploymentMutex(mutex);
            // An abandoned mutex still grants ownership, so a previous holder that died without
            // releasing does not block deployment forever.
            try { acquired = mutex.WaitOne(timeoutMilliseconds); }
            catch (AbandonedMutexException) { acquired = true; }
            // A timeout returns null instead of throwing, and callers map null to their own busy
            // error or deferral.
            if (!acquired) { mutex.Dispose(); return null; }
            // Checked again after the wait because the descriptor could have been changed while
            // this thread was waiting.
            AssertDeploymentMutex(mutex);
            return new DeploymentLease(mutex);
        }
        catch
        {
            // Only a mutex this call actually acquired is released before the exception is
            // rethrown.
            if (acquired) mutex.ReleaseMutex();
            mutex.Dispose();
            throw;
        }
    }

    internal static bool InstallationShellCandidatesExcluded(
        IInstallationIdleProbe probe)
    {
        // The native probe runs the full shell observation; any other probe falls back to its own
        // HostCandidatesAbsent for both shell names.
        var native = probe as NativeInstallationIdleProbe;
        return native == null
            ? probe.HostCandidatesAbsent("powershell") && probe.HostCandidatesAbsent("pwsh")
            : native.ShellCandidatesExcluded();
    }
    internal static bool InstallationIdle(string workDir, IInstallationIdleProbe probe)
    { return InstallationIdle(workDir, probe, new InstallationIdleDiagnostic()); }
    internal static bool InstallationIdle(string workDir, IInstallationIdleProbe probe,
        InstallationIdleDiagnostic diagnostic)
    {
        // Checks run in a fixed order and the first failure stops the sequence; the diagnostic
        // then names the failing stage and, for markers, the marker file.
        if (!diagnostic.Check("serviceState", InstallationIdleReason.serviceNotStopped, null,
            delegate { return probe.ServiceStoppedOrAbsent(); }))
            return false;
        if (!diagnostic.Check("nativeHostCandidates", InstallationIdleReason.nativeHostCandidate, null,
            delegate { return probe.HostCandidatesAbsent(ServiceName); }))
            return false;
        if (!diagnostic.Check("legacyShellCandidates", InstallationIdleReason.legacyShellCandidate, null,
            delegate { return InstallationShellCandidatesExcluded(probe); }))
            return false;
        var markers = new[] { "host.lock", "host.pid", "host.owner.pid",
            "host.protect", "ralnebex.running", "host.command" };
        for (int index = 0; index < markers.Length; index++)
        {
            var name = markers[index];
            // Marker index plus 3 gives the stage name: host.lock at index 0 maps to
            // markerHostLock, and host.command at index 5 maps to markerHostCommand.
            if (!diagnostic.Check(InstallationIdleDiagnostic.Stages[index + 3],
                InstallationIdleReason.markerPresent, name,
                delegate { return !probe.MarkerExists(workDir, name); }))
                return false;
        }
        diagnostic.Complete();
        return true;
    }

    /// <summary>
    /// Must be called right after the failing native call, before anything else can overwrite the
    /// last Win32 error.
    /// </summary>
    private static Win32Exception NativeError() { return new Win32Exception(Marshal.GetLastWin32Error()); }

    private static void RequireAdministrator()
    {
        using (var identity = WindowsIdentity.GetCurrent())
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                throw new UnauthorizedAccessException("TUN_ADMINISTRATOR_REQUIRED");
    }

    /// <summary>
    /// Accepts only drive-letter paths such as C:\x or C:/x. UNC paths, relative paths and any
    /// colon after the drive letter are rejected. Trailing backslashes are removed so comparisons
    /// and prefix tests see one spelling; for example C:/x/ becomes C:\x.
    /// </summary>
    private static string Full(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length < 3 || path[1] != ':' ||
            (path[2] != '\\' && path[2] != '/') || !Path.IsPathRooted(path) ||
            path.StartsWith("\\\\", StringComparison.Ordinal) || path.IndexOf(':', 2) >= 0)
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");
        return Path.GetFullPath(path).TrimEnd('\\');
    }

    private static void FixedPaths(string workDir, string codeDir)
    {
        // Both directories must resolve to the fixed paths in ArkTunNativePaths, so callers can
        // only name the standard locations.
        if (!string.Equals(Full(workDir), Full(ArkTunNativePaths.WorkDir), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Full(codeDir), Full(ArkTunNativePaths.CodeDir), StringComparison.OrdinalIgnoreCase))
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");
    }

    private static void ValidateSid(string userSid)
    {
        // Only SIDs with an S-1-5-21 or S-1-12-1 prefix followed by four numeric subauthorities
        // are accepted.
        if (userSid == null || !Regex.IsMatch(userSid,
            "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$"))
            throw new IOException("TUN_INVALID_CALLER_SID");
        var parts = userSid.Split('-');
        // The regex allows digit runs of any length, so each part from index 4 on must also fit in
        // a uint; for example 4294967296 fails here although the regex matched.
        for (int i = 4; i < parts.Length; i++)
        {
            uint _;
            if (!uint.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out _))
                throw new IOException("TUN_INVALID_CALLER_SID");
        }
        // Constructing the SID is kept only for its check: the constructor throws on a form it
        // cannot parse.
        new SecurityIdentifier(userSid);
    }

    private static bool AllowedName(string name)
    {
        // Comparison is ordinal and case-sensitive, so TALNERIA.EXE is not an allowed name.
        foreach (var item in Allowed) if (string.Equals(item, name, StringComparison.Ordinal)) return true;
        return false;
    }
    private static bool CodeFile(string name)
    {
        var extension = Path.GetExtension(name);
        return string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".dll", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".ps1", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The protocol must be exactly 42. The script, the service executable and libarknet.dll are
    /// required; wintun.dll is optional. Every key must be an allowed name and every value 64 hex
    /// characters, the length of a SHA-256 digest in hex.
    /// </summary>
    private static void ValidateExpected(Dictionary<string, string> expected, int protocol)
    {
        if (protocol != 42 || expected == null)
            throw new IOException("TUN_INVALID_DEPLOYMENT_PROTOCOL");
        var required = new[] { "tun_elevated_host.ps1", ServiceExe, "libarknet.dll" };
        foreach (var name in required)
            if (!expected.ContainsKey(name)) throw new IOException("TUN_INSTALL_EXPECTED_HASH_REQUIRED:" + name);
        foreach (var item in expected)
            if (!AllowedName(item.Key) || item.Value == null ||
                !Regex.IsMatch(item.Value, "^[0-9a-fA-F]{64}$"))
                throw new IOException("TUN_INSTALL_INVALID_EXPECTED_HASH");
    }

    private static void AssertHash(string path, string expected)
    {
        ArkTunNativeSecurity.AssertNoReparse(path);
        // Hex case is ignored, so upper-case and lower-case digests of the same content match.
        if (!File.Exists(path) || !string.Equals(ArkTunNativeSecurity.Hash(path), expected,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("TUN_INSTALL_SOURCE_HASH_MISMATCH:" + Path.GetFileName(path));
    }

    private static void ValidateSource(string sourceDir, Dictionary<string, string> expected)
    {
        ArkTunNativeSecurity.AssertNoReparse(sourceDir);
        if (!Directory.Exists(sourceDir)) throw new IOException("TUN_INSTALL_SOURCE_MISSING");
        // Source subdirectories are rejected, and so are code files (.exe, .dll, .ps1) missing
        // from the expected list; other files are tolerated and never copied.
        foreach (var item in Directory.GetFileSystemEntries(sourceDir))
        {
            var name = Path.GetFileName(item);
            if (Directory.Exists(item) || (CodeFile(name) && !expected.ContainsKey(name)))
                throw new IOException("TUN_INSTALL_UNEXPECTED_SOURCE:" + name);
        }
        foreach (var item in expected) AssertHash(Path.Combine(sourceDir, item.Key), item.Value);
    }

    private static void AssertNoUnexpectedCode(string codeDir)
    {
        // A missing code directory counts as empty, which is the normal state before a first
        // install.
        if (!Directory.Exists(codeDir)) return;
        foreach (var item in Directory.GetFileSystemEntries(codeDir))
        {
            var name = Path.GetFileName(item);
            if (Directory.Exists(item))
            {
                // The only subdirectory allowed is state, and the only files allowed are the
                // listed code files and trusted-files.json.
                if (!string.Equals(name, "state", StringComparison.Ordinal))
                    throw new IOException("TUN_UNTRUSTED_CODE_TREE");
                continue;
            }
            if (!AllowedName(name) && name != "trusted-files.json")
                throw new IOException("TUN_UNTRUSTED_CODE_TREE");
        }
    }

    internal static void ClearReadOnly(string path)
    {
        // Clearing the read-only bit lets File.Replace and File.Delete act on a file that a
        // previous deployment marked read-only.
        if (File.Exists(path)) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    }

    private static void Publish(string source, string destination)
    {
        using (ArkTunDeploymentDetails.Target(Path.GetFileName(destination)))
        {
        // The temporary file is created in the destination directory, so the final replace or move
        // stays on the same volume.
        var codeDir = Path.GetDirectoryName(destination);
        ArkTunDeploymentDetails.Run("destinationValidation", delegate
        { ArkTunNativeSecurity.AssertNoReparse(destination); });
        ArkTunDeploymentDetails.Run("oldTargetPreparation", delegate
        {
            // An existing target first gets the code file ACL and loses its read-only bit, so the
            // replace below is not refused by the old file's settings.
            if (File.Exists(destination))
            {
                ArkTunNativeSecurity.SetCodeFileAcl(codeDir, destination);
                ClearReadOnly(destination);
            }
        });
        // A random GUID name keeps concurrent or leftover temporaries apart; File.Copy with
        // overwrite false fails instead of reusing an existing file.
        var temporary = Path.Combine(codeDir, ".native-publish-" + Guid.NewGuid().ToString("N"));
        try
        {
            ArkTunDeploymentDetails.Run("fileCopy", delegate { File.Copy(source, temporary, false); });
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                try
                {
                    ArkTunDeploymentDetails.Run("atomicReplace", delegate
                    {
                        if (File.Exists(destination)) File.Replace(temporary, destination, null);
                        else File.Move(temporary, destination);
                    });
                    ArkTunDeploymentDetails.Run("newTargetAcl", delegate
                    { ArkTunNativeSecurity.SetCodeFileAcl(codeDir, destination); });
                    break;
                }
                catch (IOException ioException)
                {
                    // The low 16 bits of HResult hold the Win32 error. Only 32 and 33, the sharing
                    // and lock violations, are retried, every 25 ms for up to 5 seconds, since a
                    // file still in use may be released shortly.
                    var error = ioException.HResult & 0xffff;
                    if ((error != 32 && error != 33) || DateTime.UtcNow >= deadline)
                        throw;
                    ArkTunDeploymentDetails.Retry();
                    ArkTunDeploymentDetails.Run("retryDelay", delegate { System.Threading.Thread.Sleep(25); });
                }
            }
        }
        finally
        {
            // Runs on every path, so after a successful move nothing is left, and after a failure
            // the copied temporary is removed.
            ArkTunDeploymentDetails.Run("temporaryCleanup", delegate
            { if (File.Exists(temporary)) File.Delete(temporary); });
        }
        }
    }

    private static void DeleteCodeFile(string codeDir, string path)
    {
        using (ArkTunDeploymentDetails.Target(Path.GetFileName(path)))
        {
        ArkTunDeploymentDetails.Run("destinationValidation", delegate
        { ArkTunNativeSecurity.AssertNoReparse(path); });
        // A missing file counts as already deleted, after the reparse check on its path.
        if (!File.Exists(path)) return;
        ArkTunDeploymentDetails.Run("oldTargetPreparation", delegate
        {
            ArkTunNativeSecurity.SetCodeFileAcl(codeDir, path);
            ClearReadOnly(path);
        });
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            try { ArkTunDeploymentDetails.Run("fileDelete", delegate { File.Delete(path); }); return; }
            catch (IOException ioException)
            {
                // Same retry rule as Publish: only sharing and lock violations are retried until
                // the 5 second deadline passes.
                var error = ioException.HResult & 0xffff;
                if ((error != 32 && error != 33) || DateTime.UtcNow >= deadline)
                    throw;
                ArkTunDeploymentDetails.Retry();
                ArkTunDeploymentDetails.Run("retryDelay", delegate { System.Threading.Thread.Sleep(25); });
            }
        }
        }
    }

    public static bool ServiceInstalled()
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            var service = OpenService(manager, ServiceName, 0x0001);
            if (service == IntPtr.Zero)
            {
                // Error 1060 means the service does not exist. Error 1072 means it is marked for
                // deletion and still counts as installed, which lets RemoveService keep waiting
                // until it is gone.
                var error = Marshal.GetLastWin32Error();
                if (error == 1060) return false;
                if (error == 1072) return true;
                throw new Win32Exception(error);
            }
            CloseServiceHandle(service);
            return true;
        }
        finally { CloseServiceHandle(manager); }
    }

    public static bool ServiceRunning()
    {
        if (!ServiceInstalled()) return false;
        using (var controller = new ServiceController(ServiceName))
        { controller.Refresh(); return controller.Status == ServiceControllerStatus.Running; }
    }

    public static void StopService()
    {
        RequireAdministrator();
        if (!ServiceInstalled()) return;
        using (var controller = new ServiceController(ServiceName))
        {
            controller.Refresh();
            // Stop is sent only when the service is not already stopping. WaitForStatus throws a
            // timeout exception when Stopped is not reached within 20 seconds.
            if (controller.Status == ServiceControllerStatus.Stopped) return;
            if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
        }
    }

    internal static void AssertServiceRegistration(string codeDir)
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            var service = OpenService(manager, ServiceName, 0x0001);
            if (service == IntPtr.Zero) throw NativeError();
            try
            {
                uint needed;
                // The first call passes no buffer only to learn the required size; sizes of zero
                // or above 64 KiB are rejected before allocating.
                QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
                if (needed == 0 || needed > 65536) throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
                var buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!QueryServiceConfig(service, buffer, needed, out needed)) throw NativeError();
                    var config = (ServiceConfig)Marshal.PtrToStructure(buffer, typeof(ServiceConfig));
                    var binary = Marshal.PtrToStringUni(config.Binary);
                    var account = Marshal.PtrToStringUni(config.Account);
                    // The binary path must equal the quoted executable path exactly, apart from
                    // letter case; extra arguments or a missing quote reject the registration.
                    // Type must be 0x10 and the account LocalSystem.
                    var expectedBinary = "\"" + Path.Combine(codeDir, ServiceExe) + "\"";
                    if (config.Type != 0x10 ||
                        !string.Equals(binary, expectedBinary, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("TUN_UNTRUSTED_SERVICE_PATH");
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    public static void StartService()
    {
        RequireAdministrator();
        // Waits up to 15 seconds for the lock, checks the manifest and registration, then starts;
        // a busy lock throws instead of starting without it.
        using (var lease = AcquireDeploymentLock(15000))
        {
            if (lease == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
            var codeDir = ArkTunNativePaths.CodeDir;
            ArkTunNativeSecurity.AssertTrustedManifest(codeDir);
            AssertServiceRegistration(codeDir);
            StartVerifiedService();
        }
    }

    public static bool TryStartIdleService()
    {
        RequireAdministrator();
        // A zero wait returns false at once when another deployment holds the lock. Starting also
        // requires the full idle check to pass.
        using (var lease = AcquireDeploymentLock(0))
        {
            if (lease == null || !InstallationIdle(ArkTunNativePaths.WorkDir,
                    new NativeInstallationIdleProbe())) return false;
            var codeDir = ArkTunNativePaths.CodeDir;
            ArkTunNativeSecurity.AssertTrustedManifest(codeDir);
            AssertServiceRegistration(codeDir);
            StartVerifiedService();
            return true;
        }
    }

    private static void StartVerifiedService()
    {
        RequireAdministrator();
        // Each step is timed through ArkTunDeploymentDetails, so a slow stop wait or start call
        // appears as its own stage.
        var service = ArkTunDeploymentDetails.Run("controllerOpen",
            delegate { return new ServiceController(ServiceName); });
        try
        {
            // Returns early when already running, and waits for a pending stop before deciding
            // whether to start.
            if (ArkTunDeploymentDetails.Run("initialStatus", delegate
            { service.Refresh(); return service.Status == ServiceControllerStatus.Running; })) return;
            if (service.Status == ServiceControllerStatus.StopPending)
                ArkTunDeploymentDetails.Run("waitStopped", delegate
                { service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); });
            // Start is called only when the service is not already StartPending; in both cases the
            // wait below requires Running within 20 seconds.
            if (ArkTunDeploymentDetails.Run("statusRefresh", delegate
            { service.Refresh(); return service.Status != ServiceControllerStatus.StartPending; }))
                ArkTunDeploymentDetails.Run("startCall", delegate { service.Start(); });
            ArkTunDeploymentDetails.Run("waitRunning", delegate
            { service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); });
        }
        finally { ArkTunDeploymentDetails.Run("controllerCleanup", delegate { service.Dispose(); }); }
    }

    private static void RemoveService()
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            // Opens with DELETE access only; a missing service counts as already removed.
            var service = OpenService(manager, ServiceName, 0x00010000);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (error == 1060) return;
                throw new Win32Exception(error);
            }
            try
            {
                if (!DeleteService(service))
                {
                    var error = Marshal.GetLastWin32Error();
                    // Error 1072, already marked for deletion, is tolerated because the polling
                    // below waits for the removal to finish either way.
                    if (error != 1072) throw new Win32Exception(error);
                }
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
        // DeleteService only marks the service; it stays visible until all handles close. Polling
        // every 100 ms for up to 10 seconds keeps RegisterService from creating the new service
        // under a name still being deleted.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (ServiceInstalled())
        {
            if (DateTime.UtcNow >= deadline) throw new System.TimeoutException("TUN_SERVICE_REMOVAL_TIMEOUT");
            System.Threading.Thread.Sleep(100);
        }
    }
    private static void RegisterService(string codeDir)
    {
        // Any old registration is removed first, so the new service always gets the quoted binary
        // path and account that AssertServiceRegistration later requires.
        RemoveService();
        var manager = OpenSCManager(null, null, 0x0002);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            // Start type 2 makes the service start automatically, and 0x10 registers it as its own
            // process running as LocalSystem.
            var service = CreateService(manager, ServiceName, "安心加速器 TUN 服务",
                0x0001, 0x10, 2,
                1, "\"" + Path.Combine(codeDir, ServiceExe) + "\"",
                null, IntPtr.Zero, null, "LocalSystem", null);
            if (service == IntPtr.Zero) throw NativeError();
            CloseServiceHandle(service);
        }
        finally { CloseServiceHandle(manager); }
    }

    private static object ResultValue(Dictionary<string, object> result, string key)
    {
        object value;
        // Returns null for a missing result or key, so checks can test types without catching
        // exceptions.
        return result != null && result.TryGetValue(key, out value) ? value : null;
    }

    internal static bool VerifiedForReuse(Dictionary<string, object> result, int protocol)
    {
        var changed = ResultValue(result, "changedFiles") as string[];
        var mismatches = ResultValue(result, "mismatchReasons") as string[];
        // Every field must have the exact boxed type and value. A schema stored as 1L, for
        // example, fails the is-int test; both protocol fields must equal the requested protocol
        // and all failure fields must be absent or null.
        return ResultValue(result, "schema") is int && (int)ResultValue(result, "schema") == 1 &&
            ResultValue(result, "expectedProtocol") is int && (int)ResultValue(result, "expectedProtocol") == protocol &&
            ResultValue(result, "actualProtocol") is int && (int)ResultValue(result, "actualProtocol") == protocol &&
            Equals(ResultValue(result, "trusted"), true) &&
            Equals(ResultValue(result, "deploymentTrusted"), true) &&
            Equals(ResultValue(result, "action"), "reuse") && changed != null && changed.Length == 0 &&
            mismatches != null && mismatches.Length == 0 &&
            ResultValue(result, "failureCode") == null && ResultValue(result, "failureStage") == null &&
            ResultValue(result, "failureTarget") == null;
    }

    private static Dictionary<string, object> PostVerificationFailure(string codeDir, int protocol, string code)
    {
        // Zero durations for every verification stage keep the synthetic failure in the same shape
        // as a real verifier result.
        var zero = new Dictionary<string, object>();
        foreach (var key in new[] { "codeTree", "codeAcl", "manifest", "fileHashes",
            "runtimeTree", "runtimeAcl", "scm" })
            zero[key] = 0L;
        return new Dictionary<string, object>
        {
            { "schema", 1 }, { "trusted", false }, { "action", "fail" },
            { "deploymentTrusted", false }, { "changedFiles", new string[0] },
            { "mismatchReasons", new string[0] }, { "actualProtocol", null },
            { "expectedProtocol", protocol }, { "failureCode", code },
            { "failureStage", "postVerification" }, { "failureTarget", codeDir },
            { "stageDurationsMs", zero }
        };
    }

    private static Dictionary<string, object> VerifyPublishedDeployment(string action,
        string codeDir, string workDir, string userSid, int protocol,
        Dictionary<string, string> expected, IInstallOperations operations, out long durationMs)
    {
        var clock = Stopwatch.StartNew();
        Dictionary<string, object> result;
        // An exception from the verifier becomes a PostVerificationException holding a synthetic
        // error result; durationMs is not needed because the method leaves by throwing.
        try { result = operations.Verify(codeDir, workDir, userSid, protocol, expected); }
        catch (Exception)
        {
            throw new PostVerificationException(action,
                PostVerificationFailure(codeDir, protocol, "TUN_DEPLOYMENT_POSTVERIFY_ERROR"),
                clock.ElapsedMilliseconds);
        }
        durationMs = clock.ElapsedMilliseconds;
        if (!VerifiedForReuse(result, protocol))
        {
            // The verifier's own result is kept only when it reports trusted false with a
            // non-empty failureCode. Any other non-reusable answer is replaced by a protocol
            // failure, so callers always receive a definite failure record.
            if (!(ResultValue(result, "trusted") is bool) || (bool)ResultValue(result, "trusted") ||
                !(ResultValue(result, "failureCode") is string) ||
                string.IsNullOrEmpty((string)ResultValue(result, "failureCode")))
                result = PostVerificationFailure(codeDir, protocol,
                    "TUN_DEPLOYMENT_POSTVERIFY_PROTOCOL");
            throw new PostVerificationException(action, result, durationMs);
        }
        return result;
    }

    private static void RecordVerifiedDeployment(string action, string codeDir,
        string workDir, string userSid, int protocol, Dictionary<string, string> expected,
        Dictionary<string, object> verification, IInstallOperations operations,
        long durationMs)
    {
        try
        {
            // Sealing failures are reported as a manifest-stage failure pointing at
            // trusted-files.json, because sealing writes into that manifest.
            operations.RecordVerified(codeDir, workDir, userSid, protocol, expected,
                verification);
        }
        catch (Exception)
        {
            var failure = PostVerificationFailure(codeDir, protocol,
                "TUN_DEPLOYMENT_VERIFICATION_RECORD_FAILED");
            failure["failureStage"] = "manifest";
            failure["failureTarget"] = Path.Combine(codeDir, "trusted-files.json");
            throw new PostVerificationException(action, failure, durationMs);
        }
    }

    private static Dictionary<string, object> InstallationResult(string action,
        Dictionary<string, object> verification, long durationMs)
    {
        // postverified is always true here, because this result is built only after a verification
        // that passed.
        return new Dictionary<string, object>
        {
            { "schema", 1 },
            { "deploymentAction", action },
            { "postverified", true },
            { "postVerificationDurationMs", durationMs },
            { "verification", verification }
        };
    }

    private static void ReportPlan(string action, string[] changed)
    {
        var plan = new Dictionary<string, object>
        { { "action", action }, { "changedFiles", changed } };
        // Printed before any change is made, so the caller sees the planned action and file list
        // even when a later stage fails.
        Console.WriteLine("ARK_TUN_DEPLOYMENT_PLAN|" + new JavaScriptSerializer().Serialize(plan));
    }

    private static void PublishManifest(string snapshot, string codeDir, string workDir,
        string userSid, int protocol, Dictionary<string, string> expected,
        IInstallOperations operations)
    {
        // Every expected file is hashed again in the code directory, so the manifest is written
        // only for content that actually matches.
        foreach (var entry in expected)
            using (ArkTunDeploymentDetails.Target(entry.Key))
                ArkTunDeploymentDetails.Run("publishedHashes", delegate
                { AssertHash(Path.Combine(codeDir, entry.Key), entry.Value); });
        // An update that drops wintun.dll from the expected set must have deleted it already; a
        // leftover copy stops before the manifest is written.
        if (!expected.ContainsKey("wintun.dll") && File.Exists(Path.Combine(codeDir, "wintun.dll")))
            throw new IOException("TUN_UPDATE_OPTIONAL_LIBRARY_REMAINS");
        using (ArkTunDeploymentDetails.Target("trusted-files.json"))
        {
        ArkTunDeploymentDetails.Run("manifestWrite", delegate
        {
            var manifest = new Dictionary<string, object>();
            manifest["schema"] = 1;
            manifest["userSid"] = userSid;
            manifest["runtimePath"] = workDir;
            manifest["protocol"] = protocol;
            manifest["files"] = expected;
            // Written to the snapshot without a BOM and then published through the same copy and
            // replace path as the code files, so the manifest is replaced last and in one step.
            File.WriteAllText(Path.Combine(snapshot, "trusted-files.json"),
                new JavaScriptSerializer().Serialize(manifest), new System.Text.UTF8Encoding(false));
        });
        var snapshotManifest = Path.Combine(snapshot, "trusted-files.json");
        operations.PublishFile(snapshotManifest, Path.Combine(codeDir, "trusted-files.json"));
        }
    }

    /// <summary>
    /// Separates the install sequence from its side effects; NativeInstallOperations routes each
    /// call to the service, ACL and file helpers.
    /// </summary>
    internal interface IInstallOperations
    {
        Dictionary<string, object> Verify(string codeDir, string workDir, string userSid,
            int protocol, Dictionary<string, string> expected);
        void RecordVerified(string codeDir, string workDir, string userSid, int protocol,
            Dictionary<string, string> expected, Dictionary<string, object> verifiedResult);
        void Stop();
        void BeginDeployment(string codeDir);
        void Start();
        void PublishFile(string source, string destination);
        void DeleteFile(string codeDir, string path);
        void CodeRootAcl(string codeDir);
        void RuntimeAcl(string workDir, string userSid);
        void StateAcl(string path, string userSid);
        void DeleteTransient(string workDir, string path);
        void Register(string codeDir);
    }

    private sealed class NativeInstallOperations : IInstallOperations
    {
        public Dictionary<string, object> Verify(string codeDir, string workDir, string userSid,
            int protocol, Dictionary<string, string> expected)
        { return ArkTunNativeSecurity.Verify(codeDir, workDir, userSid, protocol, expected); }
        public void RecordVerified(string codeDir, string workDir, string userSid,
            int protocol, Dictionary<string, string> expected,
            Dictionary<string, object> verifiedResult)
        {
            ArkTunNativeSecurity.MarkVerifiedManifest(codeDir, workDir, userSid, protocol,
                expected, verifiedResult);
        }
        public void Stop() { StopService(); }
        public void BeginDeployment(string codeDir) { ArkTunNativeSecurity.BeginDeployment(codeDir); }
        public void Start() { StartVerifiedService(); }
        public void PublishFile(string source, string destination) { Publish(source, destination); }
        public void DeleteFile(string codeDir, string path) { DeleteCodeFile(codeDir, path); }
        public void CodeRootAcl(string path) { ArkTunNativeSecurity.SetCodeRootAcl(path); }
        public void RuntimeAcl(string path, string sid) { ArkTunNativeSecurity.SetRuntimeAcl(path, sid); }
        public void StateAcl(string path, string sid) { ArkTunNativeSecurity.SetStateAcl(path, sid); }
        public void DeleteTransient(string root, string path)
        {
            ArkTunRuntimeIO.Delete(root, path);
        }
        public void Register(string codeDir) { RegisterService(codeDir); }
    }

    internal static Dictionary<string, object> InstallVerifiedSnapshot(string snapshot,
        string workDir, string codeDir, string userSid, int protocol,
        Dictionary<string, string> expected, IInstallOperations operations,
        bool startService = true, Action prePublishGuard = null)
    {
        // The timings are written in the finally block, so a failed install still prints how far
        // it got.
        var timings = new DeploymentTimings();
        try
        {
            return InstallVerifiedSnapshotMeasured(snapshot, workDir, codeDir,
                userSid, protocol, expected, operations, timings, startService,
                prePublishGuard);
        }
        finally { timings.Write(); }
    }

    private static Dictionary<string, object> InstallVerifiedSnapshotMeasured(string snapshot,
        string workDir, string codeDir, string userSid, int protocol,
        Dictionary<string, string> expected, IInstallOperations operations,
        DeploymentTimings timings, bool startService, Action prePublishGuard = null)
    {
        var verificationClock = Stopwatch.StartNew();
        // The existing deployment is verified first. Its action field decides between reuse,
        // update and install, and its duration is reported if nothing is published.
        var result = timings.Run("existingVerification",
            delegate { return operations.Verify(codeDir, workDir, userSid, protocol, expected); });
        var verificationDurationMs = verificationClock.ElapsedMilliseconds;
        var action = ResultValue(result, "action") as string;
        var trusted = ResultValue(result, "trusted");
        var deploymentTrusted = ResultValue(result, "deploymentTrusted");
        var changed = ResultValue(result, "changedFiles") as string[];
        var mismatches = ResultValue(result, "mismatchReasons") as string[];
        // The result must carry the expected schema and protocol and correctly typed flags and
        // lists before any of them are trusted for branching.
        if (!(ResultValue(result, "schema") is int) || (int)ResultValue(result, "schema") != 1 ||
            !(ResultValue(result, "expectedProtocol") is int) ||
            (int)ResultValue(result, "expectedProtocol") != protocol ||
            !(trusted is bool) || !(deploymentTrusted is bool) || changed == null || mismatches == null)
            throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
        // Convert.ToString turns a missing failure code into an empty string, so the thrown
        // message is never null.
        if (action == "fail") throw new IOException(Convert.ToString(
            ResultValue(result, "failureCode")));
        if (action == "reuse")
        {
            if (!VerifiedForReuse(result, protocol))
                throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");
            // Reuse changes no files: it seals the existing verification and, when requested,
            // starts the service.
            ReportPlan(action, changed);
            timings.Run("verificationSeal", delegate
            { RecordVerifiedDeployment(action, codeDir, workDir, userSid, protocol,
                expected, result, operations, verificationDurationMs); });
            if (startService) timings.Run("serviceStart", operations.Start);
            return InstallationResult(action, result, verificationDurationMs);
        }
        if (action == "update")
        {
            // An update needs an existing deployment that is no longer fully current but was
            // deployed for the same user SID and runtime path; any other state throws.
            if ((bool)trusted || !(bool)deploymentTrusted ||
                Array.IndexOf(mismatches, "userSid") >= 0 || Array.IndexOf(mismatches, "runtimePath") >= 0)
                throw new IOException("TUN_UPDATE_REQUIRES_TRUSTED_DEPLOYMENT");
            timings.Run("updateValidation", delegate
            {
                // Each changed name must be allowed, unique and either expected or wintun.dll,
                // which may only be deleted. Expected files are hashed in the snapshot before the
                // service is stopped.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var name in changed)
                {
                    if (!AllowedName(name) || !seen.Add(name) ||
                        (!expected.ContainsKey(name) && name != "wintun.dll"))
                        throw new IOException("TUN_UPDATE_INVALID_CHANGED_FILE");
                    if (expected.ContainsKey(name)) AssertHash(Path.Combine(snapshot, name), expected[name]);
                }
            });
            ReportPlan(action, changed);
            // The service stops before the recheck and the pending marker, so the prepare-mode
            // guard sees the state after stopping and before any file changes.
            timings.Run("serviceStop", operations.Stop);
            if (prePublishGuard != null) timings.Run("prePublishRecheck", prePublishGuard);
            timings.Run("deploymentPending", delegate { operations.BeginDeployment(codeDir); });
            timings.Run("publishFiles", delegate
            {
                // Only the changed files are touched: expected names are published from the
                // snapshot and the rest are deleted.
                foreach (var name in changed)
                {
                    var destination = Path.Combine(codeDir, name);
                    if (expected.ContainsKey(name))
                        operations.PublishFile(Path.Combine(snapshot, name), destination);
                    else operations.DeleteFile(codeDir, destination);
                }
            });
            timings.Run("manifest", delegate
            { PublishManifest(snapshot, codeDir, workDir, userSid, protocol, expected, operations); });
            timings.Run("transientCleanup", delegate
            {
                foreach (var name in Transient)
                    operations.DeleteTransient(workDir, Path.Combine(workDir, name));
            });
            // The out argument replaces the earlier verification time, so the result reports the
            // post-verification duration.
            var postverified = timings.Run("postVerification",
                delegate { return VerifyPublishedDeployment(action, codeDir, workDir,
                    userSid, protocol, expected, operations,
                    out verificationDurationMs); });
            timings.Run("verificationSeal", delegate
            { RecordVerifiedDeployment(action, codeDir, workDir, userSid, protocol,
                expected, postverified, operations, verificationDurationMs); });
            if (startService) timings.Run("serviceStart", operations.Start);
            return InstallationResult(action, postverified, verificationDurationMs);
        }
        // Anything other than install at this point, or an install on an already current
        // deployment, is an unknown verifier answer.
        if (action != "install" || (bool)trusted) throw new IOException("TUN_INSTALL_VERIFICATION_PROTOCOL");

        // A fresh install refuses a code directory holding unknown files or subdirectories before
        // anything is stopped or written.
        AssertNoUnexpectedCode(codeDir);
        ReportPlan(action, changed);
        timings.Run("serviceStop", operations.Stop);
        if (prePublishGuard != null) timings.Run("prePublishRecheck", prePublishGuard);
        timings.Run("deploymentPending", delegate { operations.BeginDeployment(codeDir); });
        timings.Run("codeAcl", delegate { operations.CodeRootAcl(codeDir); });
        timings.Run("runtimeAcl", delegate { operations.RuntimeAcl(workDir, userSid); });
        timings.Run("publishFiles", delegate
        {
            // A fresh install walks the whole allowed list, so files missing from the expected set
            // are deleted even if they were never recorded.
            foreach (var name in Allowed)
            {
                var destination = Path.Combine(codeDir, name);
                if (expected.ContainsKey(name)) operations.PublishFile(Path.Combine(snapshot, name), destination);
                else operations.DeleteFile(codeDir, destination);
            }
        });
        timings.Run("manifest", delegate
        { PublishManifest(snapshot, codeDir, workDir, userSid, protocol, expected, operations); });
        timings.Run("stateAcl", delegate
        { operations.StateAcl(Path.Combine(codeDir, "state"), userSid); });
        timings.Run("transientCleanup", delegate
        {
            foreach (var name in Transient)
                operations.DeleteTransient(workDir, Path.Combine(workDir, name));
        });
        // Registration comes after all files and the manifest are in place, because
        // RegisterService replaces the service with one pointing at the published executable.
        timings.Run("scmRegister", delegate { operations.Register(codeDir); });
        var installed = timings.Run("postVerification",
            delegate { return VerifyPublishedDeployment(action, codeDir, workDir,
                userSid, protocol, expected, operations,
                out verificationDurationMs); });
        timings.Run("verificationSeal", delegate
        { RecordVerifiedDeployment(action, codeDir, workDir, userSid, protocol,
            expected, installed, operations, verificationDurationMs); });
        if (startService) timings.Run("serviceStart", operations.Start);
        return InstallationResult(action, installed, verificationDurationMs);
    }

    public static Dictionary<string, object> Install(string sourceDir, string workDir,
        string codeDir, string userSid, int protocol, Dictionary<string, string> expected)
    {
        return InstallCore(sourceDir, workDir, codeDir, userSid, protocol, expected, false);
    }

    public static Dictionary<string, object> PrepareInstall(string sourceDir, string workDir,
        string codeDir, string userSid, int protocol, Dictionary<string, string> expected)
    {
        return InstallCore(sourceDir, workDir, codeDir, userSid, protocol, expected, true);
    }

    private static Dictionary<string, object> InstallCore(string sourceDir, string workDir,
        string codeDir, string userSid, int protocol, Dictionary<string, string> expected,
        bool idleOnly)
    {
        var timings = new DeploymentTimings();
        string snapshot = null;
        IDisposable deploymentLease = null;
        InstallationIdleDiagnostic idleDiagnostic = null;
        try
        {
            // Administrator rights, fixed paths, SID and expected hashes are checked before the
            // paths are normalized; source and code directories must not be equal or nested within
            // each other.
            timings.Run("inputValidation", delegate
            {
                RequireAdministrator(); FixedPaths(workDir, codeDir); ValidateSid(userSid);
                ValidateExpected(expected, protocol);
                sourceDir = Full(sourceDir);
                workDir = Full(workDir);
                codeDir = Full(codeDir);
                if (string.Equals(sourceDir, codeDir, StringComparison.OrdinalIgnoreCase) ||
                    sourceDir.StartsWith(codeDir + "\\", StringComparison.OrdinalIgnoreCase) ||
                    codeDir.StartsWith(sourceDir + "\\", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_PATH");
            });
            if (idleOnly) idleDiagnostic = new InstallationIdleDiagnostic();
            // Prepare mode waits 0 ms and turns a busy lock into a deferral with a deploymentLock
            // reason. A normal install waits up to 15 seconds and throws TUN_DEPLOYMENT_BUSY.
            try { deploymentLease = timings.Run("deploymentLock", delegate
            {
                var lease = AcquireDeploymentLock(idleOnly ? 0 : 15000);
                if (lease == null)
                {
                    if (idleOnly)
                    {
                        idleDiagnostic.Block(
                            InstallationIdleReason.deploymentLock, "deploymentLock", null);
                        throw new InstallPreparationDeferredException(idleDiagnostic.Details());
                    }
                    throw new IOException("TUN_DEPLOYMENT_BUSY");
                }
                return lease;
            }); }
            catch (InstallPreparationDeferredException) { throw; }
            catch (Exception)
            {
                // In prepare mode any lock failure, including an untrusted mutex descriptor,
                // becomes a probeFailed deferral instead of an error.
                if (!idleOnly) throw;
                idleDiagnostic.Block(InstallationIdleReason.probeFailed,
                    "deploymentLock", null);
                throw new InstallPreparationDeferredException(idleDiagnostic.Details());
            }
            if (idleOnly)
            {
                // Under the lock, prepare mode first clears an orphaned command file when that is
                // allowed, then runs the preflight; a failing preflight defers before any snapshot
                // is made.
                idleDiagnostic.Preflight = new InstallationPreflightDiagnostic();
                timings.Run("installationPreflight", delegate
                {
                    idleDiagnostic.OrphanedCommand = new OrphanedCommandDiagnostic();
                    ClearOrphanedCommandUnderDeploymentLock(workDir,
                        new NativeInstallationIdleProbe("orphanedCommand"),
                        idleDiagnostic.OrphanedCommand);
                    if (!InstallationPreflight(workDir,
                        new NativeInstallationIdleProbe("installationPreflight"),
                        new NativeInstallationShellInspector(), idleDiagnostic.Preflight))
                        throw new InstallPreparationDeferredException(idleDiagnostic.Details());
                });
            }
            timings.Run("sourceValidation", delegate
            {
                ValidateSource(sourceDir, expected);
                ArkTunNativeSecurity.AssertNoReparse(codeDir);
                ArkTunNativeSecurity.AssertNoReparse(workDir);
            });
            timings.Run("snapshotRoot", delegate
            {
                // The staging root sits next to the code directory and gets the code root ACL;
                // each run uses its own GUID subdirectory.
                var parent = codeDir + "-Staging";
                ArkTunNativeSecurity.AssertNoReparse(parent);
                ArkTunNativeSecurity.SetCodeRootAcl(parent);
                snapshot = Path.Combine(parent, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(snapshot);
            });
            // The snapshot is taken before the idle check, so a deferral after this point still
            // cleans it up in the finally block.
            PrepareSnapshot(sourceDir, snapshot, expected, timings);
            if (idleOnly)
            {
                var idle = false;
                try
                {
                    timings.Run("installationIdleCheck", delegate
                    {
                        idle = InstallationIdle(workDir, new NativeInstallationIdleProbe(),
                            idleDiagnostic);
                        if (!idle)
                            throw new InstallPreparationDeferredException(idleDiagnostic.Details());
                    });
                }
                catch (InstallPreparationDeferredException)
                {
                    // Only a running service is handled further, by the controlled upgrade; every
                    // other idle failure is rethrown as the deferral.
                    if (!Equals(idleDiagnostic.Details()["idleReason"], "serviceNotStopped")) throw;
                }
                if (!idle)
                {
                    // The controlled upgrade either proves the current deployment reusable and
                    // returns, or stops the service and falls through to the normal install path.
                    idleDiagnostic.ControlledUpgrade = new ControlledInstallUpgradeDiagnostic();
                    try
                    {
                        Dictionary<string, object> reusable;
                        using (var operations = new NativeControlledInstallUpgradeOperations(
                            workDir, codeDir, userSid, protocol, expected))
                        {
                            reusable = timings.Run("installationControlledUpgrade",
                                delegate { return ControlledInstallUpgrade(operations,
                                    protocol, idleDiagnostic.ControlledUpgrade); });
                        }
                        if (reusable != null)
                        {
                            // An eligible reusable deployment is sealed and returned without
                            // publishing anything; the service is left running.
                            ReportPlan("reuse", new string[0]);
                            timings.Run("verificationSeal", delegate
                            { ArkTunNativeSecurity.MarkVerifiedManifest(codeDir, workDir,
                                userSid, protocol, expected, reusable); });
                            return InstallationResult("reuse", reusable,
                                idleDiagnostic.ControlledUpgrade.VerificationDurationMs);
                        }
                    }
                    catch (ControlledUpgradeDeferredException)
                    {
                        // Any deferral inside the controlled upgrade becomes an install deferral
                        // carrying the merged idle details.
                        throw new InstallPreparationDeferredException(
                            idleDiagnostic.Details());
                    }
                }
            }
            Action prePublishGuard = null;
            if (idleOnly)
            {
                // Runs after the service stop in InstallVerifiedSnapshotMeasured and repeats the
                // full idle check, so nothing that became active while stopping can have files
                // replaced under it.
                prePublishGuard = delegate
                {
                    if (!InstallationIdle(workDir,
                        new NativeInstallationIdleProbe("prePublishRecheck"),
                        idleDiagnostic))
                        throw new InstallPreparationDeferredException(idleDiagnostic.Details());
                };
            }
            // Prepare mode does not start the service afterwards; a normal install does.
            return InstallVerifiedSnapshotMeasured(snapshot, workDir, codeDir, userSid,
                protocol, expected, new NativeInstallOperations(), timings, !idleOnly,
                prePublishGuard);
        }
        finally
        {
            // Cleanup order: delete the snapshot, release the lock, then write timings and idle
            // details. Nested finally blocks make each step run even if the previous one throws.
            try { if (snapshot != null) timings.Run("snapshotCleanup", delegate
            {
                ArkTunNativeSecurity.AssertNoReparse(snapshot);
                if (Directory.Exists(snapshot)) Directory.Delete(snapshot, true);
            }); }
            finally
            {
                try { if (deploymentLease != null) deploymentLease.Dispose(); }
                finally { timings.Write();
                if (idleDiagnostic != null) idleDiagnostic.Write(); }
            }
        }
    }

    internal static void PrepareSnapshot(string sourceDir, string snapshot,
        Dictionary<string, string> expected, DeploymentTimings timings)
    {
        // Only the expected files are copied, and copying with overwrite false means a fresh GUID
        // directory never silently mixes in other files.
        timings.Run("snapshotCopy", delegate
        {
            foreach (var item in expected)
            {
                var destination = Path.Combine(snapshot, item.Key);
                File.Copy(Path.Combine(sourceDir, item.Key), destination, false);
                ClearReadOnly(destination);
            }
        });
        // Hashes are checked after the ACL is applied, so the content checked is exactly what will
        // later be published from this snapshot.
        timings.Run("snapshotAcl", delegate { ArkTunNativeSecurity.SetCodeAcl(snapshot); });
        timings.Run("snapshotHashes", delegate
        {
            foreach (var item in expected) AssertHash(Path.Combine(snapshot, item.Key), item.Value);
        });
    }

    private static string StateFilePath(string path, string codeDir)
    {
        // The file must sit directly in the state directory and be named like
        // blocklist.json.12.345.tmp: a first number with no leading zero, then any digits.
        var stateDir = Path.Combine(Full(codeDir), "state");
        path = Full(path);
        if (!string.Equals(Path.GetDirectoryName(path), stateDir, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(path), @"^blocklist\.json\.[1-9][0-9]*\.[0-9]+\.tmp$"))
            throw new IOException("TUN_UNTRUSTED_STATE_PATH");
        return path;
    }

    public static void PrepareStateFile(string path, string codeDir, string userSid)
    {
        RequireAdministrator();
        FixedPaths(ArkTunNativePaths.WorkDir, codeDir);
        ValidateSid(userSid);
        path = StateFilePath(path, codeDir);
        var stateDir = Path.Combine(Full(codeDir), "state");
        ArkTunNativeSecurity.AssertNoReparse(stateDir);
        ArkTunNativeSecurity.AssertNoReparse(path);
        if (!File.Exists(path)) throw new IOException("TUN_STATE_FILE_MISSING");
        // The new descriptor has inheritance disabled and Administrators as owner. It grants full
        // control to Administrators and LocalSystem and read and execute to the given user.
        var owner = new SecurityIdentifier("S-1-5-32-544");
        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(owner);
        foreach (var identity in new[] { owner, new SecurityIdentifier("S-1-5-18") })
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(userSid),
            FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        ArkTunRuntimeIO.ApplyAcl(stateDir, path, security.GetSecurityDescriptorBinaryForm());
    }

    public static void Uninstall(string workDir, string codeDir,
        string updateCacheRoot = null, string userSid = null)
    {
        RequireAdministrator();
        using (var lease = AcquireDeploymentLock(15000))
        {
            if (lease == null) throw new IOException("TUN_DEPLOYMENT_BUSY");
            FixedPaths(workDir, codeDir);
            // Passing an update cache root selects current-user removal: the directory ACL and
            // reparse preparation is skipped, and deletion goes through
            // ArkUninstallProductData.Removal, which also removes the runtime tree, state tree and
            // update caches.
            var currentUserOnly = updateCacheRoot != null;
            if (!currentUserOnly)
            {
                ArkTunNativeSecurity.AssertNoReparse(codeDir);
                ArkTunNativeSecurity.AssertNoReparse(workDir);
                if (Directory.Exists(codeDir)) ArkTunNativeSecurity.SetCodeRootAcl(codeDir);
            }
            // The service is stopped and unregistered before any file is deleted, so no running
            // service holds the files open.
            StopService();
            RemoveService();
            var removal = currentUserOnly ? new ArkUninstallProductData.Removal(15000) : null;
            Action<string> removeFile = currentUserOnly ?
                new Action<string>(removal.DeleteFile) :
                delegate (string path) { DeleteCodeFile(codeDir, path); };
            foreach (var name in Allowed) removeFile(Path.Combine(codeDir, name));
            removeFile(Path.Combine(codeDir, "trusted-files.json"));
            if (currentUserOnly)
            {
                removal.DeleteTree(workDir);
                removal.DeleteTree(Path.Combine(codeDir, "state"));
                var cacheError = removal.DeleteUpdateCaches(updateCacheRoot, userSid);
                // A cache removal error is printed to standard error and does not fail the
                // uninstall.
                if (cacheError != null) Console.Error.WriteLine(cacheError);
            }
        }
    }

    /// <summary>
    /// Reason carries a short code that ControlledInstallUpgradeDiagnostic records and the install
    /// path reports as its deferral reason.
    /// </summary>
    internal sealed class ControlledUpgradeDeferredException : IOException
    {
        internal readonly string Reason;
        internal ControlledUpgradeDeferredException(string reason)
            : base("TUN_INSTALL_PREPARATION_BUSY") { Reason = reason; }
    }

    internal sealed class ControlledInstallUpgradeDiagnostic
    {
        internal static readonly string[] Stages = {
            "trustedDeployment", "serviceRegistration", "serviceIdentity", "hostIdleProof",
            "preStopRecheck", "serviceStop", "postStopRecheck"
        };
        private readonly Dictionary<string, long> durations = new Dictionary<string, long>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        private string reason = "probeFailed";
        private string stage = "trustedDeployment";
        internal ControlledInstallUpgradeDiagnostic()
        {
            foreach (var item in Stages) statuses[item] = "notExecuted";
        }
        /// <summary>
        /// Sets the stage before running so a failure names it. A deferral keeps its own reason;
        /// any other exception becomes a deferral with the stage's fallback reason.
        /// </summary>
        internal T Run<T>(string name, string failure, Func<T> operation)
        {
            stage = name;
            var clock = Stopwatch.StartNew();
            try
            {
                var result = operation();
                statuses[name] = "success";
                return result;
            }
            catch (ControlledUpgradeDeferredException exception)
            {
                statuses[name] = "failed";
                reason = exception.Reason;
                throw;
            }
            catch (Exception)
            {
                statuses[name] = "failed";
                reason = failure;
                throw new ControlledUpgradeDeferredException(failure);
            }
            finally { durations[name] = clock.ElapsedMilliseconds; }
        }
        internal void Run(string name, string failure, Action operation)
        {
            Run<int>(name, failure, delegate { operation(); return 0; });
        }
        internal void Complete(bool required)
        {
            reason = required ? "completed" : "notRequired";
            stage = "completed";
        }
        /// <summary>
        /// Reports the time of the initial trustedDeployment verification, capped at int.MaxValue,
        /// or 0 when that stage never ran.
        /// </summary>
        internal int VerificationDurationMs
        {
            get
            {
                long duration;
                if (!durations.TryGetValue("trustedDeployment", out duration)) return 0;
                return (int)Math.Min(duration, int.MaxValue);
            }
        }
        internal Dictionary<string, object> Details()
        {
            return new Dictionary<string, object> {
                { "controlledUpgradeAttempted", true },
                { "controlledUpgradeReason", reason },
                { "controlledUpgradeStage", stage },
                { "controlledUpgradeStageDurationsMs", new Dictionary<string, long>(durations) },
                { "controlledUpgradeStageStatuses", new Dictionary<string, string>(statuses) }
            };
        }
    }

    /// <summary>
    /// ControlledInstallUpgrade calls these in declaration order, and each later step relies on
    /// state set by BindIdentity.
    /// </summary>
    internal interface IControlledInstallUpgradeOperations : IDisposable
    {
        Dictionary<string, object> VerifyDeployment();
        void AssertRegistration();
        void BindIdentity(int deployedProtocol);
        string IdleProof();
        void RecheckBeforeStop();
        void Stop();
        void AssertStopped();
    }

    /// <summary>
    /// Holds an open process handle for the object's lifetime, so later liveness and exit checks
    /// refer to the process that was checked and not to a reused pid.
    /// </summary>
    private sealed class ControlledProcess : IDisposable
    {
        private readonly IntPtr handle;
        internal readonly int Id;
        internal readonly int ParentId;
        internal readonly long CreationTicks;
        internal ControlledProcess(int id, string expectedImage)
        {
            Id = id;
            handle = OpenProcess(0x00100000 | 0x0400, false, id);
            if (handle == IntPtr.Zero) throw NativeError();
            try
            {
                var image = new StringBuilder(32768);
                var length = (uint)image.Capacity;
                // The image must be the expected executable, and the basic information must report
                // the same pid; a mismatch defers with identityMismatch.
                if (!QueryFullProcessImageName(handle, 0, image, ref length) ||
                    !string.Equals(Full(image.ToString()), Full(expectedImage), StringComparison.OrdinalIgnoreCase))
                    throw new ControlledUpgradeDeferredException("identityMismatch");
                long created, exited, kernel, user;
                if (!GetProcessTimes(handle, out created, out exited, out kernel, out user))
                    throw NativeError();
                // Creation time is kept in ticks so host children can be ordered against the
                // service process and matched with the proof's processStartedUtcTicks.
                CreationTicks = DateTime.FromFileTimeUtc(created).Ticks;
                ControlledProcessBasic basic;
                uint returned;
                if (NtQueryInformationProcess(handle, 0, out basic,
                    (uint)Marshal.SizeOf(typeof(ControlledProcessBasic)), out returned) != 0 ||
                    basic.ProcessId.ToInt64() != id)
                    throw new ControlledUpgradeDeferredException("identityMismatch");
                // checked throws on a parent id that does not fit in int instead of wrapping to a
                // wrong value.
                ParentId = checked((int)basic.ParentId.ToInt64());
                AssertSystemToken(handle);
                AssertAlive();
            }
            catch { CloseHandle(handle); throw; }
        }
        internal void AssertAlive()
        {
            // A zero-timeout wait returns WAIT_TIMEOUT (0x102) only while the process runs; any
            // other result means it has exited or the handle failed.
            if (WaitForSingleObject(handle, 0) != 0x00000102)
                throw new ControlledUpgradeDeferredException("serviceChanged");
        }
        internal void WaitExited()
        {
            // After a stop request the process gets 5 seconds to exit; a signaled handle returns
            // 0.
            if (WaitForSingleObject(handle, 5000) != 0)
                throw new ControlledUpgradeDeferredException("postStopBusy");
        }
        public void Dispose() { CloseHandle(handle); }
    }

    private sealed class NativeControlledInstallUpgradeOperations :
        IControlledInstallUpgradeOperations
    {
        private readonly string workDir, codeDir, userSid;
        private readonly int protocol;
        private int deployedProtocol;
        private readonly Dictionary<string, string> expected;
        private ControlledProcess serviceProcess, hostProcess;

        internal NativeControlledInstallUpgradeOperations(string work, string code,
            string sid, int version, Dictionary<string, string> hashes)
        { workDir = work; codeDir = code; userSid = sid; protocol = version; expected = hashes; }

        public Dictionary<string, object> VerifyDeployment()
        {
            return ArkTunNativeSecurity.Verify(codeDir, workDir, userSid,
                protocol, expected);
        }

        public void AssertRegistration() { AssertServiceRegistration(codeDir); }

        public void BindIdentity(int installedProtocol)
        {
            // The deployed protocol must lie between 30 and the requested protocol; with protocol
            // 42, 29 and 43 are both rejected as unsupportedHost.
            if (installedProtocol < 30 ||
                installedProtocol > protocol)
                throw new ControlledUpgradeDeferredException("unsupportedHost");
            deployedProtocol = installedProtocol;
            var parent = ControlledServicePid();
            serviceProcess = new ControlledProcess(parent, Path.Combine(codeDir, ServiceExe));
            int current;
            using (var process = Process.GetCurrentProcess()) current = process.Id;
            var candidates = Process.GetProcessesByName(ServiceName);
            try
            {
                // Apart from this process, the SCM-reported service process and registered
                // read-only helpers, exactly one TalneRia process may exist. It must be a child of
                // the service and must have started after it. A second match, or a process with
                // any other parent, counts as an identity mismatch.
                foreach (var candidate in candidates)
                {
                    // The current process, the SCM service process and registered helpers are
                    // skipped; every other process under the service name is opened and checked.
                    if (candidate.Id == current || candidate.Id == parent ||
                        IsOwnedReadOnlyAuxiliary(candidate.Id, "installationControlledUpgrade")) continue;
                    var process = new ControlledProcess(candidate.Id, Path.Combine(codeDir, ServiceExe));
                    // A host must be a child of the service created no earlier than the service; a
                    // second such process also defers, so exactly one host is bound.
                    if (process.ParentId != parent || process.CreationTicks < serviceProcess.CreationTicks ||
                        hostProcess != null)
                    { process.Dispose(); throw new ControlledUpgradeDeferredException("identityMismatch"); }
                    hostProcess = process;
                }
            }
            finally { foreach (var candidate in candidates) candidate.Dispose(); }
            // With no host child found, there is nobody to ask for an idle proof.
            if (hostProcess == null) throw new ControlledUpgradeDeferredException("proofUnavailable");
        }

        private static string Nonce()
        {
            // 32 random bytes become 64 lower-case hex characters, which
            // ValidateControlledIdleProof requires the host to echo back.
            var randomBytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(randomBytes);
            return BitConverter.ToString(randomBytes).Replace("-", "").ToLowerInvariant();
        }

        public string IdleProof()
        {
            // Liveness is checked before and after the exchange, so a proof from a process that
            // exited or was replaced in between is not accepted.
            serviceProcess.AssertAlive(); hostProcess.AssertAlive();
            var reason = ExchangeControlledIdleProof(hostProcess.Id, hostProcess.CreationTicks,
                deployedProtocol, Nonce());
            serviceProcess.AssertAlive(); hostProcess.AssertAlive();
            return reason;
        }

        public void RecheckBeforeStop()
        {
            // Everything checked earlier is repeated just before stopping: an update-eligible
            // verification with the same deployed protocol, registration, liveness and the same
            // SCM pid.
            AssertControlledUpgradeRecheck(VerifyDeployment(), protocol, deployedProtocol);
            AssertRegistration();
            serviceProcess.AssertAlive(); hostProcess.AssertAlive();
            if (ControlledServicePid() != serviceProcess.Id)
                throw new ControlledUpgradeDeferredException("serviceChanged");
            var probe = new NativeInstallationIdleProbe("installationControlledUpgrade");
            if (!InstallationShellCandidatesExcluded(probe))
                throw new ControlledUpgradeDeferredException("pendingCommand");
            // Marker files map to reasons: host.owner.pid gives ownerPresent, host.command gives
            // pendingCommand, and host.protect or ralnebex.running give activeSession.
            foreach (var marker in new[] { "host.owner.pid", "host.protect",
                "ralnebex.running", "host.command" })
                if (probe.MarkerExists(workDir, marker))
                    throw new ControlledUpgradeDeferredException(
                        marker == "host.owner.pid" ? "ownerPresent" :
                        marker == "host.command" ? "pendingCommand" : "activeSession");
            // A fresh idle proof is the last check, so the host is asked again right before the
            // stop.
            var reason = IdleProof();
            if (reason != "idle") throw new ControlledUpgradeDeferredException(ControlledProofReason(reason));
        }
        public void Stop() { StopService(); }
        public void AssertStopped()
        {
            // Both processes must exit within 5 seconds each, then the full idle check must pass
            // with the service stopped.
            serviceProcess.WaitExited(); hostProcess.WaitExited();
            if (!InstallationIdle(workDir, new NativeInstallationIdleProbe()))
                throw new ControlledUpgradeDeferredException("postStopBusy");
        }
        public void Dispose()
        {
            if (hostProcess != null) hostProcess.Dispose();
            if (serviceProcess != null) serviceProcess.Dispose();
        }
    }

    /// <summary>
    /// Maps host reasons to deferral reasons. For example activeCore becomes activeSession,
    /// pendingCommand stays pendingCommand, and any reason not listed becomes proofUnavailable.
    /// </summary>
    private static string ControlledProofReason(string reason)
    {
        if (reason == "activeCore" || reason == "protectMarker" || reason == "runningMarker") return "activeSession";
        return reason == "ownerPresent" || reason == "pendingCommand" || reason == "probeFailed" || reason == "unsupportedHost" ? reason : "proofUnavailable";
    }

    internal static string ValidateControlledIdleProof(Dictionary<string, object> value,
        string nonce, int processId, long creationTicks, int protocol)
    {
        // Any envelope mismatch means the host does not support this proof: wrong schema, nonce,
        // pid, start ticks, protocol, capability, proof version or lock flag all defer with
        // unsupportedHost.
        if (value == null || !Equals(ResultValue(value, "schema"), 1) ||
            !Equals(ResultValue(value, "nonce"), nonce) ||
            !(ResultValue(value, "hostPid") is int) || (int)value["hostPid"] != processId ||
            !((ResultValue(value, "processStartedUtcTicks") is long) || (ResultValue(value, "processStartedUtcTicks") is int)) ||
            Convert.ToInt64(value["processStartedUtcTicks"], CultureInfo.InvariantCulture) != creationTicks ||
            !Equals(ResultValue(value, "protocol"), protocol) ||
            !Equals(ResultValue(value, "capability"), "deployment-lock-v1") ||
            !Equals(ResultValue(value, "installIdleProof"), 1) ||
            !Equals(ResultValue(value, "allMutationsDeploymentLocked"), true))
            throw new ControlledUpgradeDeferredException("unsupportedHost");
        if (!(ResultValue(value, "idle") is bool) || !(ResultValue(value, "reason") is string))
            throw new ControlledUpgradeDeferredException("proofUnavailable");
        var reason = (string)value["reason"];
        // The idle flag and the reason must agree. idle true with reason busy, or idle false with
        // reason idle, becomes probeFailed, while idle false with activeCore passes activeCore
        // through.
        if ((bool)value["idle"]) return reason == "idle" ? "idle" : "probeFailed";
        return reason == "idle" ? "probeFailed" : reason;
    }

    private static int ControlledServicePid()
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw NativeError();
        try
        {
            // Status queries need only query-status access; the level-0 query returns the process
            // id together with the state.
            var service = OpenService(manager, ServiceName, 0x0004);
            if (service == IntPtr.Zero) throw NativeError();
            try
            {
                ControlledServiceStatus status;
                uint needed;
                if (!QueryServiceStatusEx(service, 0, out status,
                    (uint)Marshal.SizeOf(typeof(ControlledServiceStatus)), out needed))
                    throw NativeError();
                // The service must be an own-process service in the running state (4), with a pid
                // that fits in int; anything else means the service changed.
                if (status.Type != 0x10 ||
                    status.State != 4 ||
                    status.ProcessId == 0 || status.ProcessId > 0x7fffffff)
                    throw new ControlledUpgradeDeferredException("serviceChanged");
                return (int)status.ProcessId;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    private static void AssertSystemToken(IntPtr process)
    {
        const uint TOKEN_QUERY = 0x0008;
        IntPtr token;
        if (!OpenProcessToken(process, TOKEN_QUERY, out token)) throw NativeError();
        try
        {
            const int TokenUser = 1;
            uint needed;
            // Called without a buffer first to learn the size, capped at 64 KiB like the other
            // token reads.
            GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out needed);
            if (needed == 0 || needed > 65536)
                throw new ControlledUpgradeDeferredException("identityMismatch");
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!GetTokenInformation(token, TokenUser, buffer, needed, out needed))
                    throw NativeError();
                // The TOKEN_USER buffer starts with a pointer to the SID; only LocalSystem is
                // accepted as the service or host account.
                var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
                if (sid.Value != "S-1-5-18")
                    throw new ControlledUpgradeDeferredException("identityMismatch");
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { CloseHandle(token); }
    }

    internal static string ExchangeControlledIdleProof(int processId, long creationTicks,
        int protocol, string nonce)
    {
        // The pipe name includes the host pid, and Anonymous impersonation gives the server no
        // usable identity of this client.
        using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".",
            "RalnebexTunInstallIdle-v1-" + processId.ToString(CultureInfo.InvariantCulture),
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Anonymous))
        {
            pipe.Connect(1500);
            uint serverPid;
            // The process at the other end of the pipe must be the bound host, so a different
            // process serving the same pipe name is refused.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid) ||
                serverPid != processId)
                throw new ControlledUpgradeDeferredException("identityMismatch");
            // Started after connect, so writing and reading share one 1500 ms budget; the connect
            // has its own 1500 ms timeout.
            var clock = Stopwatch.StartNew();
            var request = Encoding.ASCII.GetBytes(nonce + "\n");
            // Never outlive this bounded helper. A suspended host must not turn
            // the exchange into an indefinite pipe write.
            var writeResult = pipe.BeginWrite(request, 0, request.Length, null, null);
            try {
                if (!writeResult.AsyncWaitHandle.WaitOne(1500)) {
                    // Dispose severs a blocked host write. EndWrite prevents an
                    // abandoned pending operation using a disposed pipe.
                    pipe.Dispose();
                    // EndWrite after Dispose only finishes the pending operation; its exception is
                    // ignored because the method already leaves with a deferral.
                    try { pipe.EndWrite(writeResult); } catch { }
                    throw new ControlledUpgradeDeferredException("proofUnavailable");
                }
                pipe.EndWrite(writeResult);
            } finally { writeResult.AsyncWaitHandle.Close(); }
            var response = new List<byte>();
            var buffer = new byte[1024];
            var complete = false;
            while (!complete)
            {
                // Each read waits only for the time left in the shared budget. Once it is used up,
                // the exchange defers with proofUnavailable.
                var remaining = 1500 - (int)clock.ElapsedMilliseconds;
                if (remaining <= 0) throw new ControlledUpgradeDeferredException("proofUnavailable");
                var readResult = pipe.BeginRead(buffer, 0, buffer.Length, null, null);
                int read;
                try {
                    if (!readResult.AsyncWaitHandle.WaitOne(remaining)) {
                        pipe.Dispose();
                        try { pipe.EndRead(readResult); } catch { }
                        throw new ControlledUpgradeDeferredException("proofUnavailable");
                    }
                    read = pipe.EndRead(readResult);
                } finally { readResult.AsyncWaitHandle.Close(); }
                // Zero bytes means the host closed the pipe before sending a full line.
                if (read == 0) throw new ControlledUpgradeDeferredException("proofUnavailable");
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] == 10)
                    {
                        // The newline must be the last byte of the chunk that contains it, so
                        // trailing bytes after the response defer. The body may be at most 1023
                        // bytes, which with the newline fills the 1024-byte buffer.
                        if (i != read - 1) throw new ControlledUpgradeDeferredException("proofUnavailable");
                        complete = true; break;
                    }
                    if (response.Count >= 1023)
                        throw new ControlledUpgradeDeferredException("proofUnavailable");
                    response.Add(buffer[i]);
                }
            }
            // Strict UTF-8 decoding throws on invalid bytes. The JSON reader is also capped at
            // 1024 characters and depth 8, and a non-object result becomes null, which the
            // validator rejects.
            var parsed = new JavaScriptSerializer { MaxJsonLength = 1024, RecursionLimit = 8 }
                .DeserializeObject(new UTF8Encoding(false, true).GetString(response.ToArray()))
                as Dictionary<string, object>;
            return ValidateControlledIdleProof(parsed, nonce, processId,
                creationTicks, protocol);
        }
    }

    internal static void AssertControlledUpgradeRecheck(Dictionary<string, object> verified,
        int protocol, int deployedProtocol)
    {
        // The recheck must still describe an eligible update with the same deployed protocol that
        // BindIdentity accepted; a reuse answer at this point is treated as a change.
        if (!ControlledDeploymentEligible(verified, protocol) ||
            !Equals(ResultValue(verified, "action"), "update") ||
            !Equals(ResultValue(verified, "actualProtocol"), deployedProtocol))
            throw new ControlledUpgradeDeferredException("serviceChanged");
    }

    internal static Dictionary<string, object> ControlledInstallUpgrade(
        IControlledInstallUpgradeOperations operations, int protocol,
        ControlledInstallUpgradeDiagnostic diagnostic)
    {
        // Each stage runs through the diagnostic, so any failure becomes a
        // ControlledUpgradeDeferredException with that stage's fallback reason and stops the
        // sequence.
        var verified = diagnostic.Run("trustedDeployment", "untrustedDeployment",
            delegate {
            var result = operations.VerifyDeployment();
            if (!ControlledDeploymentEligible(result, protocol))
                throw new ControlledUpgradeDeferredException("untrustedDeployment");
            return result;
        });
        // A reusable deployment is returned at once and the service keeps running; the caller
        // seals it without publishing.
        if (Equals(ResultValue(verified, "action"), "reuse"))
        {
            diagnostic.Complete(false);
            return verified;
        }
        diagnostic.Run("serviceRegistration", "untrustedDeployment",
            delegate { operations.AssertRegistration(); });
        diagnostic.Run("serviceIdentity", "identityMismatch", delegate
            { operations.BindIdentity((int)ResultValue(verified, "actualProtocol")); });
        diagnostic.Run("hostIdleProof", "proofUnavailable", delegate
        {
            var reason = operations.IdleProof();
            if (reason != "idle")
                throw new ControlledUpgradeDeferredException(ControlledProofReason(reason));
        });
        diagnostic.Run("preStopRecheck", "serviceChanged", delegate
            { operations.RecheckBeforeStop(); });
        diagnostic.Run("serviceStop", "stopFailed", delegate { operations.Stop(); });
        diagnostic.Run("postStopRecheck", "postStopBusy",
            delegate { operations.AssertStopped(); });
        // Returning null tells InstallCore that the service has stopped and the normal update or
        // install path should continue.
        diagnostic.Complete(true);
        return null;
    }

    private static bool ControlledDeploymentEligible(Dictionary<string, object> result, int protocol)
    {
        // Eligibility needs schema 1, the expected protocol, an int actual protocol within 30
        // through the requested protocol, and deploymentTrusted true.
        if (result == null || !Equals(ResultValue(result, "schema"), 1) ||
            !Equals(ResultValue(result, "expectedProtocol"), protocol) ||
            !(ResultValue(result, "actualProtocol") is int) ||
            !Equals(ResultValue(result, "deploymentTrusted"), true)) return false;
        var actual = (int)result["actualProtocol"];
        if (actual < 30 || actual > protocol) return false;
        var olderProtocol = actual != protocol;
        var changed = ResultValue(result, "changedFiles") as string[];
        var mismatches = ResultValue(result, "mismatchReasons") as string[];
        if (changed == null || mismatches == null) return false;
        if (Equals(ResultValue(result, "action"), "reuse")) return VerifiedForReuse(result, protocol);
        // An update needs trusted false and at least one change, where an older protocol counts as
        // a change even with no changed files.
        if (!Equals(ResultValue(result, "action"), "update") ||
            !Equals(ResultValue(result, "trusted"), false) ||
            (changed.Length == 0 && !olderProtocol)) return false;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in changed)
            if (!AllowedName(name) || !names.Add(name)) return false;
        // There must be one file:name reason per changed file plus exactly one protocol reason
        // when the protocol is older. For example, protocol 42 over 40 with libarknet.dll changed
        // needs exactly protocol and file:libarknet.dll.
        if (mismatches.Length != changed.Length + (olderProtocol ? 1 : 0)) return false;
        var files = new HashSet<string>(StringComparer.Ordinal);
        var seenProtocol = false;
        foreach (var reason in mismatches)
        {
            if (reason == "protocol")
            {
                if (!olderProtocol || seenProtocol) return false;
                seenProtocol = true;
            }
            else if (reason == null || !reason.StartsWith("file:", StringComparison.Ordinal) ||
                !names.Contains(reason.Substring(5)) || !files.Add(reason.Substring(5))) return false;
        }
        return seenProtocol == olderProtocol && files.Count == changed.Length;
    }

    internal static Dictionary<string, object> ShellInspectionHistory()
    {
        return new Dictionary<string, object> {
            { "schema", 1 }, { "parentStage", "nativePreparation" },
            { "durationScope", "overlappingDetail" }, { "truncated", shellHistoryTruncated },
            { "observations", shellInspectionHistory.ToArray() },
            { "derivedMetricsScope", "doNotAddToTotal" } };
    }

    /// <summary>
    /// Sorted by pid so both enumerations and the inspection order are deterministic; at most 4096
    /// distinct pids are accepted.
    /// </summary>
    private static SortedDictionary<int, string> EnumerateInstallationShells(
        IInstallationShellInspector inspector)
    {
        var shells = new SortedDictionary<int, string>();
        foreach (var shell in new[] { "powershell", "pwsh" })
            foreach (var pid in inspector.ProcessIds(shell))
            {
                if (pid <= 0 || (shells.Count >= 4096 && !shells.ContainsKey(pid)))
                    throw new IOException("TUN_SHELL_ENUMERATION_UNAVAILABLE");
                // The same pid under both shell names between the two lookups means the process
                // list changed, so enumeration fails.
                if (shells.ContainsKey(pid) && shells[pid] != shell)
                    throw new IOException("TUN_SHELL_ENUMERATION_CHANGED");
                if (!shells.ContainsKey(pid)) shells.Add(pid, shell);
            }
        return shells;
    }

    internal static ShellCandidateObservation ObserveInstallationShells(
        IInstallationShellInspector inspector)
    { return ObserveInstallationShells(inspector, "installationPreflight"); }

    internal static ShellCandidateObservation ObserveInstallationShells(
        IInstallationShellInspector inspector, string parentStage)
    {
        var clock = Stopwatch.StartNew();
        var shells = new SortedDictionary<int, string>();
        var complete = true;
        var enumerated = true;
        var excluded = true;
        var reason = "candidateUnknown";
        // A failed first enumeration leaves an empty set and marks the observation incomplete, so
        // the verdict can only be unknown or blocked.
        try { shells = EnumerateInstallationShells(inspector); }
        catch (Exception) { complete = false; enumerated = false; reason = "enumerationUnavailable"; }
        var candidates = new List<Dictionary<string, object>>();
        var proofs = new List<ShellIdentityObservation>();
        var classes = new[] { "legacyHostCandidate", "noLegacyEvidence", "unreadableShell",
            "exitedBeforeInspection", "verifiedNonPrivilegedShell" };
        var counts = new Dictionary<string, int>();
        foreach (var key in classes) counts[key] = 0;
        foreach (var shell in shells)
        {
            // At most 32 candidates are inspected, within 2500 ms; the rest are left uninspected
            // and the report shows truncated.
            if (candidates.Count >= 32 || clock.ElapsedMilliseconds > 2500)
            { complete = false; reason = "budgetExceeded"; break; }
            var proven = false;
            Dictionary<string, object> candidate;
            try
            {
                // Only a proof inspector can exclude a shell. With a plain inspector every
                // candidate stays unproven, so any shell present leads to at best an unknown
                // verdict.
                var proofInspector = inspector as IInstallationShellProofInspector;
                if (proofInspector == null)
                {
                    candidate = inspector.Inspect(shell.Key, shell.Value);
                    proofs.Add(null);
                }
                else
                {
                    var proof = proofInspector.InspectWithProof(shell.Key, shell.Value);
                    proofs.Add(proof);
                    candidate = proof.Diagnostic;
                    proven = proof.Excluded;
                }
            }
            catch (Exception)
            {
                // An exception before the proof was added would leave the lists misaligned; a null
                // placeholder keeps proofs[i] paired with candidates[i].
                if (proofs.Count == candidates.Count) proofs.Add(null);
                candidate = ShellIdentity(shell.Key, shell.Value, "unreadableShell",
                    "unavailable", "unavailable", "unavailable");
            }
            var classification = (string)candidate["classification"];
            // A classification outside the known five is replaced by unreadableShell, so the
            // counts dictionary never receives an unknown key.
            if (!counts.ContainsKey(classification))
            {
                candidate = ShellIdentity(shell.Key, shell.Value, "unreadableShell",
                    "unavailable", "unavailable", "unavailable");
                classification = "unreadableShell";
            }
            // Any unavailable identity field makes the observation incomplete even when its class
            // looks acceptable.
            if (classification == "unreadableShell" || classification == "exitedBeforeInspection" ||
                Equals(candidate["imageIdentity"], "unavailable") ||
                Equals(candidate["tokenIdentity"], "unavailable") ||
                Equals(candidate["coreModule"], "unavailable"))
                complete = false;
            if (!proven) excluded = false;
            counts[classification]++;
            candidates.Add(candidate);
        }
        try
        {
            var again = EnumerateInstallationShells(inspector);
            // A second enumeration must list the same pids under the same names; otherwise a shell
            // may have started or ended during inspection.
            if (again.Count != shells.Count) { complete = false; reason = "changedEnumeration"; }
            else
                foreach (var shell in shells)
                    if (!again.ContainsKey(shell.Key) || again[shell.Key] != shell.Value)
                    { complete = false; reason = "changedEnumeration"; break; }
        }
        catch (Exception) { complete = false; enumerated = false; reason = "enumerationUnavailable"; }
        try
        {
            // Retained proofs are confirmed again after the second enumeration. A confirmation
            // failure downgrades the candidate, and the budget still applies here.
            for (int index = 0; index < proofs.Count; index++)
            {
                var proof = proofs[index];
                if (proof == null) continue;
                if (clock.ElapsedMilliseconds > 2500)
                { complete = false; excluded = false; reason = "budgetExceeded"; break; }
                if (proof.ConfirmIdentity != null) proof.ConfirmIdentity();
                candidates[index] = proof.Diagnostic;
                if (!proof.Excluded) excluded = false;
            }
        }
        catch (Exception) { complete = false; excluded = false; reason = "candidateUnknown"; }
        finally { foreach (var proof in proofs) if (proof != null) proof.Dispose(); }
        // Counts are rebuilt because confirmation may have changed classifications since the first
        // pass.
        foreach (var key in classes) counts[key] = 0;
        foreach (var candidate in candidates)
        {
            var classification = (string)candidate["classification"];
            counts[classification]++;
            if (classification == "unreadableShell" || classification == "exitedBeforeInspection")
                complete = false;
        }
        // Any legacy candidate blocks; only a complete run with both enumerations and every shell
        // excluded yields safeToContinue. For example, no shells with both enumerations succeeding
        // gives safeToContinue with reason noCandidates.
        var verdict = counts["legacyHostCandidate"] != 0 ? "blocked" :
            complete && enumerated && excluded ? "safeToContinue" : "unknown";
        if (verdict == "blocked") reason = "legacyHostCandidate";
        else if (verdict == "safeToContinue")
            reason = shells.Count == 0 ? "noCandidates" : "nonPrivilegedPrimaryToken";
        var report = new Dictionary<string, object> {
            { "schema", 1 }, { "complete", complete }, { "totalCount", shells.Count },
            { "inspectedCount", candidates.Count }, { "truncated", shells.Count > candidates.Count },
            { "classificationCounts", counts }, { "candidates", candidates.ToArray() },
            { "verdict", verdict }, { "reason", reason }, { "contractScope", ShellContractScope },
            { "durationMs", clock.ElapsedMilliseconds } };
        // The history keeps at most 8 entries and 64 candidates in total; a report that does not
        // fit sets the truncated flag and is dropped.
        if (shellInspectionHistory.Count < 8 && shellHistoryCandidateCount + candidates.Count <= 64)
        {
            var entry = new Dictionary<string, object>(report);
            entry["observationParentStage"] = parentStage;
            shellInspectionHistory.Add(entry);
            shellHistoryCandidateCount += candidates.Count;
        }
        else shellHistoryTruncated = true;
        return new ShellCandidateObservation
        {
            EnumerationComplete = enumerated, SafeToContinue = verdict == "safeToContinue",
            Verdict = verdict, Reason = reason, Count = shells.Count, Report = report
        };
    }

    public static Dictionary<string, object> InspectInstallationShells()
    {
        var observation = ObserveInstallationShells(new NativeInstallationShellInspector(),
            "readOnlyShellInspection");
        return new Dictionary<string, object> {
            { "schema", 1 }, { "verdict", observation.Verdict }, { "reason", observation.Reason },
            { "contractScope", ShellContractScope }, { "durationMs", observation.Report["durationMs"] },
            { "shellCandidates", observation.Report },
            { "shellInspectionHistory", ShellInspectionHistory() } };
    }

    private static Dictionary<string, object> ShellIdentity(int pid, string shell,
        string classification, string image, string token, string module)
    {
        return new Dictionary<string, object> {
            { "pid", pid }, { "shell", shell }, { "classification", classification },
            { "imageIdentity", image }, { "tokenIdentity", token }, { "coreModule", module } };
    }

    internal static bool InstallationPreflight(string workDir, IInstallationIdleProbe probe,
        IInstallationShellInspector shells, InstallationPreflightDiagnostic diagnostic)
    {
        var stopped = false;
        // This stage only records whether the service is stopped and never blocks; only an
        // exception fails it with probeFailed.
        if (!diagnostic.Check("serviceState", "probeFailed", delegate
        {
            stopped = probe.ServiceStoppedOrAbsent();
            diagnostic.ServiceState(stopped);
            return true;
        })) return false;
        // With the service running its host is expected, so the host process check is skipped and
        // runs only when the service is stopped.
        if (stopped && !diagnostic.Check("nativeHostCandidates", "nativeHostCandidate",
            delegate { return probe.HostCandidatesAbsent(ServiceName); })) return false;
        if (!diagnostic.Check("legacyShellCandidates", "legacyShellCandidate", delegate
        {
            var observation = ObserveInstallationShells(shells);
            diagnostic.Shells = observation.Report;
            // An incomplete enumeration throws, so the stage fails with probeFailed rather than
            // legacyShellCandidate.
            if (!observation.EnumerationComplete)
                throw new IOException("TUN_SHELL_ENUMERATION_UNAVAILABLE");
            return observation.SafeToContinue;
        })) return false;
        if (!diagnostic.Check("runtimeMarkers", "markerPresent", delegate
        {
            // A running service keeps host.lock and host.pid, so only the owner, protect, running
            // and command markers are checked then.
            var markers = stopped
                ? new[] { "host.lock", "host.pid", "host.owner.pid", "host.protect",
                    "ralnebex.running", "host.command" }
                : new[] { "host.owner.pid", "host.protect", "ralnebex.running", "host.command" };
            foreach (var marker in markers)
            {
                // The marker is recorded before each test, so a blocking or failing test names it;
                // it is cleared after all pass.
                diagnostic.Marker(marker);
                if (probe.MarkerExists(workDir, marker)) return false;
            }
            diagnostic.Marker(null);
            return true;
        })) return false;
        diagnostic.Complete(stopped);
        return true;
    }

    internal static void SetOwnedReadOnlyAuxiliaries(OwnedReadOnlyAuxiliary[] values)
    {
        // Null or more than 32 registrations replaces the list with an empty one, so no helper is
        // excused.
        ownedReadOnlyAuxiliaries = values != null && values.Length <= 32
            ? values : new OwnedReadOnlyAuxiliary[0];
    }

    /// <summary>
    /// Only these exact role arguments, matched case-sensitively, can excuse a helper process.
    /// </summary>
    private static bool ReadOnlyAuxiliaryRole(string role)
    {
        return role == "--verify" || role == "--inspect-adapters" || role == "--running-adapter" ||
            role == "--process-alive" || role == "--probe-conflicts" ||
            role == "--inspect-installation-shells";
    }

    private static string[] AuxiliaryArguments(IntPtr process)
    {
        uint size;
        // The first call only learns the required size; sizes below the header or above 128 KiB
        // are rejected.
        AuxiliaryCommandLine(process, 60, IntPtr.Zero, 0, out size);
        if (size < Marshal.SizeOf(typeof(AuxiliaryUnicode)) || size > 131072)
            throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            uint returned;
            if (AuxiliaryCommandLine(process, 60, buffer, size, out returned) != 0 || returned > size)
                throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
            var command = (AuxiliaryUnicode)Marshal.PtrToStructure(buffer, typeof(AuxiliaryUnicode));
            // The string buffer must lie inside the returned block, with an even, non-zero byte
            // length, before it is read.
            var offset = command.Buffer.ToInt64() - buffer.ToInt64();
            if ((command.Length & 1) != 0 || command.Length == 0 || offset < 0 ||
                offset + command.Length > size)
                throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
            int count;
            var argv = CommandLineToArgvW(Marshal.PtrToStringUni(command.Buffer, command.Length / 2), out count);
            if (argv == IntPtr.Zero) throw new IOException("TUN_AUXILIARY_COMMAND_UNAVAILABLE");
            try
            {
                // A helper command line must be exactly the image and one role; any other argument
                // count yields an empty array, which the caller rejects.
                if (count != 2) return new string[0];
                return new[] {
                    Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv)),
                    Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, IntPtr.Size)) };
            }
            finally { LocalFree(argv); }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    internal static string AuxiliaryImageHash(string path)
    {
        ArkTunNativeSecurity.AssertNoReparse(path);
        // Returns upper-case hex without dashes; both sides of the comparison come from this
        // method, so the format matches.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    internal static bool IsOwnedReadOnlyAuxiliary(int id)
    { return IsOwnedReadOnlyAuxiliary(id, "installationIdleCheck"); }

    /// <summary>
    /// Every check runs against one open handle. The registration gives pid, creation time, image
    /// and role. The process must match all of them, have the same parent as this process, take
    /// exactly that role argument, and run a binary with the same hash as this one. Any failure
    /// returns false, so the process is then treated as a foreign TalneRia instance.
    /// </summary>
    internal static bool IsOwnedReadOnlyAuxiliary(int id, string parentStage)
    {
        var diagnostic = new AuxiliaryCandidateDiagnostic(parentStage);
        var owned = false;
        var process = IntPtr.Zero;
        try
        {
            diagnostic.Step("registration");
            OwnedReadOnlyAuxiliary registration = null;
            foreach (var item in ownedReadOnlyAuxiliaries)
            {
                // Two registrations for the same pid make the entry ambiguous, so the candidate is
                // refused.
                if (item == null || item.pid != id) continue;
                if (registration != null) { diagnostic.Reason = "registrationInvalid"; return false; }
                registration = item;
            }
            if (registration == null || !ReadOnlyAuxiliaryRole(registration.role))
            { diagnostic.Reason = "unregisteredCandidate"; return false; }
            diagnostic.Role = registration.role;
            diagnostic.Step("processOpen");
            process = OpenProcess(0x00100000 | 0x1000, false, id);
            if (process == IntPtr.Zero) return false;
            diagnostic.Step("creationIdentity");
            long expectedCreated, created, exited, kernel, user;
            // NumberStyles.None accepts digits only; the registered creation time must equal the
            // real one, and the process must still be running.
            if (!long.TryParse(registration.created, NumberStyles.None, CultureInfo.InvariantCulture,
                    out expectedCreated) ||
                !GetProcessTimes(process, out created, out exited, out kernel, out user) ||
                created != expectedCreated || WaitForSingleObject(process, 0) != 0x102)
            { diagnostic.Reason = "creationMismatch"; return false; }
            diagnostic.Step("imagePath");
            var imageName = new StringBuilder(32768);
            var length = (uint)imageName.Capacity;
            // A failed image query returns with the default probeFailed reason.
            if (!QueryFullProcessImageName(process, 0, imageName, ref length)) return false;
            var image = Full(imageName.ToString());
            if (!string.Equals(image, Full(registration.image), StringComparison.OrdinalIgnoreCase))
            { diagnostic.Reason = "imageMismatch"; return false; }
            diagnostic.Step("parentIdentity");
            using (var current = Process.GetCurrentProcess())
            {
                ControlledProcessBasic candidateBasic, currentBasic;
                uint returned;
                var basicSize = (uint)Marshal.SizeOf(typeof(ControlledProcessBasic));
                // The helper must share this process's parent, and that parent must be non-zero.
                if (NtQueryInformationProcess(process, 0, out candidateBasic, basicSize, out returned) != 0 ||
                    NtQueryInformationProcess(current.Handle, 0, out currentBasic, basicSize, out returned) != 0 ||
                    candidateBasic.ProcessId.ToInt64() != id ||
                    candidateBasic.ParentId != currentBasic.ParentId ||
                    candidateBasic.ParentId == IntPtr.Zero)
                { diagnostic.Reason = "parentMismatch"; return false; }
                diagnostic.Step("commandRole");
                var arguments = AuxiliaryArguments(process);
                // The first argument must resolve to the same image and the second must be exactly
                // the registered role.
                if (arguments.Length != 2 || arguments[1] != registration.role ||
                    !string.Equals(Full(arguments[0]), image, StringComparison.OrdinalIgnoreCase))
                { diagnostic.Reason = "roleMismatch"; return false; }
                diagnostic.Step("binaryHash");
                if (auxiliarySelfHash == null)
                    auxiliarySelfHash = AuxiliaryImageHash(current.MainModule.FileName);
            }
            if (!string.Equals(auxiliarySelfHash, AuxiliaryImageHash(image), StringComparison.Ordinal))
            { diagnostic.Reason = "imageMismatch"; return false; }
            diagnostic.Step("liveness");
            // One last liveness check, so a helper that exited during the checks does not count as
            // owned.
            owned = WaitForSingleObject(process, 0) == 0x102;
            return owned;
        }
        catch (Exception) { return false; }
        finally
        {
            if (process != IntPtr.Zero) CloseHandle(process);
            // The handle is closed before recording, and a recording failure cannot change the
            // returned result.
            try { diagnostic.Finish(id, owned); } catch (Exception) { }
        }
    }

    internal static bool NonPrivilegedShellPrimaryToken(string user, int type, int elevated, uint integrity)
    {
        // Accepts a domain or cloud user SID with a primary token (type 1), no elevation and
        // integrity up to 8192, the medium level; a high level of 12288 is rejected.
        return user != null &&
            Regex.IsMatch(user, "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$") &&
            type == 1 && elevated == 0 && integrity <= 8192;
    }

    private static T ShellTokenValue<T>(IntPtr token, int informationClass, Func<IntPtr, T> read)
    {
        uint size;
        // Sizes are learned with a null buffer first and capped at 64 KiB, as in
        // AssertSystemToken.
        GetTokenInformation(token, informationClass, IntPtr.Zero, 0, out size);
        if (size == 0 || size > 65536) throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (!GetTokenInformation(token, informationClass, buffer, size, out size)) throw NativeError();
            return read(buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static ShellPrimaryToken ReadShellPrimaryToken(IntPtr process)
    {
        IntPtr token;
        if (!OpenProcessToken(process, 0x0008, out token)) throw NativeError();
        try
        {
            var user = ShellTokenValue(token, 1,
                value => new SecurityIdentifier(Marshal.ReadIntPtr(value)).Value);
            // Token classes read: 1 user, 8 token type, 20 elevation, 25 integrity label.
            var type = ShellTokenValue(token, 8, value => Marshal.ReadInt32(value));
            var elevated = ShellTokenValue(token, 20, value => Marshal.ReadInt32(value));
            var label = ShellTokenValue(token, 25,
                value => new SecurityIdentifier(Marshal.ReadIntPtr(value)).Value);
            // The integrity level is the last subauthority of an S-1-16 label SID; any other label
            // fails the inspection.
            var parts = label.Split('-');
            uint integrity;
            if (!label.StartsWith("S-1-16-", StringComparison.Ordinal) ||
                !uint.TryParse(parts[parts.Length - 1], out integrity))
                throw new IOException("TUN_SHELL_TOKEN_UNAVAILABLE");
            return new ShellPrimaryToken
            {
                Identity = user == "S-1-5-18" ? "system" :
                    elevated != 0 || integrity > 8192 ? "elevated" : "standard",
                NonPrivilegedUser = NonPrivilegedShellPrimaryToken(user, type, elevated, integrity),
                Fingerprint = user + ":" + type.ToString() + ":" + elevated.ToString() + ":" + label
            };
        }
        finally { CloseHandle(token); }
    }

    private static bool TrustedShellPrincipal(string sid)
    {
        // LocalSystem, Administrators and one fixed service SID are the only owners or grantees
        // allowed to hold write rights on a shell image path.
        return sid == "S-1-5-18" || sid == "S-1-5-32-544" ||
            sid == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    }

    private static void AssertShellAcl(string path, bool directory, bool ancestor)
    {
        var sections = AccessControlSections.Access | AccessControlSections.Owner;
        CommonObjectSecurity security = directory
            ? (CommonObjectSecurity)Directory.GetAccessControl(path, sections)
            : File.GetAccessControl(path, sections);
        var owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
        if (!TrustedShellPrincipal(owner)) throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        // Ancestor directories are tested with a narrower mask than the image file, so only those
        // rights count for directories.
        var writeRights = ancestor ? 0x100D0040u : 0x500D0156u;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
            var identity = rule.IdentityReference.Value;
            // The creator owner placeholder (S-1-3-4) is checked as the actual owner, since that
            // is whom it grants rights to.
            if (identity == "S-1-3-4") identity = owner;
            if (rule.AccessControlType == AccessControlType.Allow && !TrustedShellPrincipal(identity) &&
                ((uint)rule.FileSystemRights & writeRights) != 0)
                throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        }
    }

    private static void PinShellImage(string path, List<SafeFileHandle> pins)
    {
        // Directories are pushed leaf first, so they are popped and opened from the drive root
        // down.
        var directories = new Stack<string>();
        for (var folder = new DirectoryInfo(Path.GetDirectoryName(path)); folder != null; folder = folder.Parent)
            directories.Push(folder.FullName);
        while (directories.Count != 0)
        {
            var directory = directories.Pop();
            // Each directory is opened, checked by handle and by ACL, and kept open; a handle that
            // fails a check is closed before rethrowing.
            var handle = OrphanOpen(directory, 0x80, 3, IntPtr.Zero, 3, 0x02200080, IntPtr.Zero);
            try
            {
                AssertShellHandle(handle, directory, true);
                AssertShellAcl(directory, true, true);
                pins.Add(handle);
            }
            catch { handle.Dispose(); throw; }
        }
        // The image is opened last, with a different access mask and share mode from the
        // directories, then checked in the same way.
        var file = OrphanOpen(path, 0x80000080, 1, IntPtr.Zero, 3, 0x02200080, IntPtr.Zero);
        try
        {
            AssertShellHandle(file, path, false);
            AssertShellAcl(path, false, false);
            pins.Add(file);
        }
        catch { file.Dispose(); throw; }
    }

    private static void AssertShellHandle(SafeFileHandle handle, string expected, bool directory)
    {
        OrphanFileInfo info;
        // The handle must not be a reparse point, its directory bit must match what is expected,
        // and a file must still have at least one link.
        if (handle.IsInvalid || !OrphanInfo(handle, out info) || (info.Attributes & 0x400) != 0 ||
            ((info.Attributes & 0x10) != 0) != directory || (!directory && info.Links == 0))
            throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
        var builder = new StringBuilder(32768);
        var length = OrphanFinalPath(handle, builder, (uint)builder.Capacity, 0);
        var actual = builder.ToString();
        // The final path is returned with a \\?\ prefix, which is removed before comparing with
        // the expected path.
        if (actual.StartsWith("\\\\?\\", StringComparison.Ordinal)) actual = actual.Substring(4);
        if (length == 0 || length >= builder.Capacity ||
            !string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("TUN_SHELL_IMAGE_UNTRUSTED");
    }

    private static string ShellImageClass(string actual, string shell)
    {
        // Only the 64-bit and 32-bit Windows PowerShell images under the Windows directory count
        // as systemPowerShell.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var native = Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        var wow = Path.Combine(windows, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");
        if (shell == "powershell" &&
            (string.Equals(actual, native, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(actual, wow, StringComparison.OrdinalIgnoreCase)))
            return "systemPowerShell";
        // pwsh must be pwsh.exe in a direct subfolder of a PowerShell folder next to the code
        // directory's parent, for example <parent>\PowerShell\7\pwsh.exe.
        var pwshRoot = Path.Combine(Path.GetDirectoryName(ArkTunNativePaths.CodeDir), "PowerShell");
        var folder = Path.GetDirectoryName(actual);
        if (shell == "pwsh" &&
            string.Equals(Path.GetFileName(actual), "pwsh.exe", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetDirectoryName(folder), pwshRoot, StringComparison.OrdinalIgnoreCase))
            return "programFilesPwsh";
        return "otherPath";
    }

    private static string ShellImagePath(IntPtr process)
    {
        var image = new StringBuilder(32768);
        var length = (uint)image.Capacity;
        // A length that fills the whole buffer could be truncated, so it is refused like a failed
        // query.
        if (!QueryFullProcessImageName(process, 0, image, ref length) || length == 0 ||
            length >= image.Capacity)
            throw new IOException("TUN_SHELL_IMAGE_UNAVAILABLE");
        return Full(image.ToString());
    }

    private static string[] ShellArguments(IntPtr process)
    {
        uint size;
        AuxiliaryCommandLine(process, 60, IntPtr.Zero, 0, out size);
        if (size < Marshal.SizeOf(typeof(AuxiliaryUnicode)) || size > 131072)
            throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            uint returned;
            if (AuxiliaryCommandLine(process, 60, buffer, size, out returned) != 0 || returned > size)
                throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
            var command = (AuxiliaryUnicode)Marshal.PtrToStructure(buffer, typeof(AuxiliaryUnicode));
            var offset = command.Buffer.ToInt64() - buffer.ToInt64();
            if ((command.Length & 1) != 0 || command.Length == 0 || offset < 0 ||
                offset + command.Length > size)
                throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
            int count;
            var argv = CommandLineToArgvW(Marshal.PtrToStringUni(command.Buffer, command.Length / 2), out count);
            // Between 1 and 4096 arguments are accepted, and every one is copied before the argv
            // block is freed.
            if (argv == IntPtr.Zero || count < 1 || count > 4096)
                throw new IOException("TUN_SHELL_COMMAND_UNAVAILABLE");
            try
            {
                var arguments = new string[count];
                for (int index = 0; index < count; index++)
                    arguments[index] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size));
                return arguments;
            }
            finally { LocalFree(argv); }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static bool LegacyShellIndicator(string value)
    {
        // Any argument containing one of these names, in any letter case, marks the shell as a
        // legacy host candidate.
        foreach (var indicator in new[] { "tun_elevated_host.ps1", ServiceName, "libarknet",
            "RalneBexNative", "host.command", "host.lock", "host.protect", "ralnebex.running" })
            if (value.IndexOf(indicator, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    internal static bool ClassifyShellInvocation(string[] arguments, string actualImage,
        ShellIdentityDiagnostic diagnostic)
    {
        // The first argument must resolve to the actual image; otherwise the command line cannot
        // be attributed to this process.
        if (arguments == null || arguments.Length == 0 ||
            !string.Equals(Full(arguments[0]), actualImage, StringComparison.OrdinalIgnoreCase))
            return false;
        diagnostic.Invocation = "interactive";
        for (int index = 1; index < arguments.Length; index++)
        {
            var argument = arguments[index];
            if (string.IsNullOrEmpty(argument)) return false;
            if (LegacyShellIndicator(argument))
            { diagnostic.LegacyDetected = true; diagnostic.Reason = "legacyInvocation"; return false; }
            var option = argument.ToLowerInvariant();
            // A version option must be followed by a number of one to three parts such as 5 or
            // 7.2.1.
            if (option == "-version" || option == "-v")
            {
                if (++index >= arguments.Length ||
                    !Regex.IsMatch(arguments[index], "^[0-9]+(?:\\.[0-9]+){0,2}$")) return false;
            }
            else if (option == "-s" || option == "-servermode") diagnostic.Invocation = "server";
            else if (option == "-noprofile" || option == "-nop") diagnostic.NoProfile = true;
            else if (option == "-noninteractive" || option == "-noni") diagnostic.NonInteractive = true;
            else if (option == "-nologo" || option == "-nol" || option == "-noexit" ||
                option == "-noe" || option == "-sta" || option == "-mta") { }
            else if (option == "-executionpolicy" || option == "-ep" || option == "-windowstyle" ||
                option == "-w" || option == "-inputformat" || option == "-outputformat" ||
                option == "-workingdirectory" || option == "-wd")
            {
                if (++index >= arguments.Length || string.IsNullOrEmpty(arguments[index])) return false;
                if (LegacyShellIndicator(arguments[index]))
                { diagnostic.LegacyDetected = true; diagnostic.Reason = "legacyInvocation"; return false; }
            }
            else if (option == "-file" || option == "-f" || option == "-command" || option == "-c" ||
                option == "-encodedcommand" || option == "-enc" || option == "-ec" || option == "-e")
            {
                // Server mode combined with a file or command option is not accepted.
                if (diagnostic.Invocation == "server") return false;
                diagnostic.Invocation = option == "-file" || option == "-f" ? "file" :
                    option == "-command" || option == "-c" ? "command" : "encodedCommand";
                if (++index >= arguments.Length || string.IsNullOrEmpty(arguments[index])) return false;
                if (diagnostic.Invocation == "encodedCommand")
                {
                    // An encoded command must be the final argument and valid base64 of strict
                    // UTF-16LE text; the decoded text is also scanned for legacy names.
                    if (index != arguments.Length - 1) return false;
                    string decoded;
                    try
                    {
                        decoded = new UnicodeEncoding(false, false, true).GetString(
                            Convert.FromBase64String(arguments[index]));
                    }
                    catch (Exception) { return false; }
                    if (LegacyShellIndicator(decoded))
                    { diagnostic.LegacyDetected = true; diagnostic.Reason = "legacyInvocation"; return false; }
                }
                // Everything after a file or command option belongs to the script, so it is only
                // scanned for legacy names and the method returns true.
                for (; index < arguments.Length; index++)
                    if (LegacyShellIndicator(arguments[index]))
                    { diagnostic.LegacyDetected = true; diagnostic.Reason = "legacyInvocation"; return false; }
                return true;
            }
            else
            {
                // An unknown option ends the check: in server mode it records
                // unsupportedShellMode, otherwise the invocation becomes unavailable.
                if (diagnostic.Invocation == "server") diagnostic.Reason = "unsupportedShellMode";
                else diagnostic.Invocation = "unavailable";
                return false;
            }
        }
        // Reaching the end with only known switches means an interactive or server shell without a
        // script.
        return true;
    }

    private static string ShellModules(int pid, long creation)
    {
        using (var process = Process.GetProcessById(pid))
        {
            // The creation time must match the handle's, so module data from a process that
            // replaced the pid is not used.
            if (process.HasExited || process.StartTime.ToUniversalTime().ToFileTimeUtc() != creation)
                throw new IOException("TUN_SHELL_PROCESS_CHANGED");
            foreach (ProcessModule module in process.Modules)
                if (string.Equals(Path.GetFileName(module.FileName), "libarknet.dll",
                    StringComparison.OrdinalIgnoreCase)) return "loaded";
            return "notObserved";
        }
    }

    private static bool SameShellArguments(string[] left, string[] right)
    {
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++)
            if (left[index] != right[index]) return false;
        return true;
    }

    private static void ConfirmShellPins(string image, List<SafeFileHandle> pins)
    {
        // Rebuilds the same root-first chain as PinShellImage and checks it against the pins in
        // the same order.
        var directories = new Stack<string>();
        for (var folder = new DirectoryInfo(Path.GetDirectoryName(image)); folder != null; folder = folder.Parent)
            directories.Push(folder.FullName);
        // The number of pins must match the current chain length plus the image, so a changed
        // directory depth fails.
        if (pins.Count != directories.Count + 1) throw new IOException("TUN_SHELL_IMAGE_CHANGED");
        var index = 0;
        while (directories.Count != 0)
        {
            var directory = directories.Pop();
            AssertShellHandle(pins[index++], directory, true);
            AssertShellAcl(directory, true, true);
        }
        AssertShellHandle(pins[index], image, false);
        AssertShellAcl(image, false, false);
    }

    private static void AssertOrphanHandle(SafeFileHandle handle, string expected, bool directory)
    {
        OrphanFileInfo info;
        // The command file must have exactly one link and at most 64 bytes, and it must not be a
        // reparse point.
        if (handle.IsInvalid || !OrphanInfo(handle, out info) || (info.Attributes & 0x400) != 0 ||
            ((info.Attributes & 0x10) != 0) != directory ||
            (!directory && (info.Links != 1 || info.SizeHigh != 0 || info.SizeLow > 64)))
            throw new IOException("TUN_ORPHAN_COMMAND_IDENTITY_UNAVAILABLE");
        var builder = new StringBuilder(32768);
        var length = OrphanFinalPath(handle, builder, (uint)builder.Capacity, 0);
        var actual = builder.ToString();
        if (actual.StartsWith("\\\\?\\", StringComparison.Ordinal)) actual = actual.Substring(4);
        if (length == 0 || length >= builder.Capacity ||
            !string.Equals(actual.TrimEnd('\\'), expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("TUN_ORPHAN_COMMAND_IDENTITY_UNAVAILABLE");
    }

    private static void OrphanCommandIdleProof(string workDir, IInstallationIdleProbe probe)
    {
        // Same idle requirements as InstallationIdle except the host.command marker, which is the
        // file this cleanup may remove.
        if (!probe.ServiceStoppedOrAbsent() || !probe.HostCandidatesAbsent(ServiceName) ||
            !InstallationShellCandidatesExcluded(probe))
            throw new IOException("TUN_ORPHAN_COMMAND_BUSY");
        foreach (var marker in new[] { "host.lock", "host.pid", "host.owner.pid",
            "host.protect", "ralnebex.running" })
            if (probe.MarkerExists(workDir, marker)) throw new IOException("TUN_ORPHAN_COMMAND_BUSY");
    }

    internal static void ClearOrphanedCommandUnderDeploymentLock(string workDir,
        IInstallationIdleProbe probe, OrphanedCommandDiagnostic diagnostic)
    {
        var clock = Stopwatch.StartNew();
        var pins = new List<SafeFileHandle>();
        try
        {
            // Runs only under a deployment lease held on this thread; otherwise it records
            // deploymentLockMissing and leaves the file untouched.
            if (deploymentLeaseDepth <= 0)
            {
                diagnostic.Outcome = "failed";
                diagnostic.Reason = "deploymentLockMissing";
                return;
            }
            diagnostic.Outcome = "failed";
            diagnostic.Reason = "presenceUnavailable";
            // No command file means nothing to do; the outcome returns to notExecuted and
            // notRequired.
            if (!diagnostic.Run("commandPresence",
                delegate { return probe.MarkerExists(workDir, "host.command"); }))
            {
                diagnostic.Outcome = "notExecuted";
                diagnostic.Reason = "notRequired";
                return;
            }
            diagnostic.Outcome = "failed";
            diagnostic.Reason = "idleUnconfirmed";
            // The idle proof runs before the file is opened, and again after reading; either one
            // throwing leaves the command in place.
            diagnostic.Run("initialIdleProof", delegate { OrphanCommandIdleProof(workDir, probe); return 0; });
            var leaf = diagnostic.Run("pinCommand", delegate
            {
                var directories = new Stack<string>();
                for (var folder = new DirectoryInfo(workDir); folder != null; folder = folder.Parent)
                    directories.Push(folder.FullName);
                while (directories.Count != 0)
                {
                    var directory = directories.Pop();
                    var handle = OrphanOpen(directory, 0x80, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                    // Each handle is added before its check, so the finally block closes it even
                    // when the check throws.
                    pins.Add(handle);
                    AssertOrphanHandle(handle, directory, true);
                }
                var path = Path.Combine(workDir, "host.command");
                // The command file is opened with no sharing, so no other handle can reach it
                // while it is read and marked for deletion.
                var command = OrphanOpen(path, 0x80010080, 0, IntPtr.Zero, 3, 0x00200080, IntPtr.Zero);
                pins.Add(command);
                AssertOrphanHandle(command, path, false);
                return command;
            });
            diagnostic.Reason = "commandNotSafeToDiscard";
            diagnostic.Run("readCommand", delegate
            {
                // Reading 65 bytes detects a file longer than 64 bytes, which is rejected.
                var buffer = new byte[65];
                uint read;
                if (!OrphanRead(leaf, buffer, (uint)buffer.Length, out read, IntPtr.Zero) || read > 64)
                    throw new IOException("TUN_ORPHAN_COMMAND_UNREADABLE");
                var command = new UTF8Encoding(false, true).GetString(buffer, 0, (int)read)
                    .TrimStart('\uFEFF').Trim();
                if (command.StartsWith("REQUEST|", StringComparison.Ordinal))
                {
                    // A request line such as REQUEST|12-345-6|STOP reduces to STOP. A request
                    // whose first number starts with 0, or that names another verb, counts as a
                    // pending intent and stays.
                    var match = Regex.Match(command,
                        @"^REQUEST\|[1-9][0-9]{0,9}-[0-9]{1,20}-[0-9]{1,10}\|(EXIT|STOP|PING|TRAFFIC)$");
                    if (!match.Success) throw new IOException("TUN_ORPHAN_COMMAND_PENDING_INTENT");
                    command = match.Groups[1].Value;
                }
                // Only EXIT, STOP, PING and TRAFFIC may be discarded; any other content is left
                // for the host.
                if (command != "EXIT" && command != "STOP" && command != "PING" && command != "TRAFFIC")
                    throw new IOException("TUN_ORPHAN_COMMAND_PENDING_INTENT");
                return 0;
            });
            diagnostic.Reason = "idleChanged";
            diagnostic.Run("confirmIdleProof", delegate { OrphanCommandIdleProof(workDir, probe); return 0; });
            diagnostic.Reason = "deleteUnavailable";
            diagnostic.Run("deleteCommand", delegate
            {
                // Sets the delete disposition (class 4) on the open handle, so the file is removed
                // when the pinned handles close in the finally block.
                var disposition = 1;
                if (!OrphanDispose(leaf, 4, ref disposition, 4))
                    throw new IOException("TUN_ORPHAN_COMMAND_DELETE_UNAVAILABLE");
                return 0;
            });
            diagnostic.Outcome = "success";
            diagnostic.Reason = "orphanedStopOrReadOnlyCommandCleared";
        }
        catch (Exception) { }
        finally
        {
            // Pins are closed in reverse order, so the command file closes before its directories.
            try { for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose(); }
            finally { diagnostic.DurationMs = clock.ElapsedMilliseconds; }
        }
    }

    private sealed class NativeInstallationShellInspector : IInstallationShellProofInspector
    {
        public int[] ProcessIds(string shell)
        {
            var processes = Process.GetProcessesByName(shell);
            var ids = new List<int>();
            // Each Process object is disposed after its id is read; only ids are returned.
            try { foreach (var process in processes) ids.Add(process.Id); }
            finally { foreach (var process in processes) process.Dispose(); }
            return ids.ToArray();
        }

        public Dictionary<string, object> Inspect(int pid, string shell)
        {
            // The proof is disposed immediately, so a plain Inspect never keeps handles open.
            using (var observation = InspectWithProof(pid, shell)) return observation.Diagnostic;
        }

        public ShellIdentityObservation InspectWithProof(int pid, string shell)
        {
            var diagnostic = new ShellIdentityDiagnostic();
            var pins = new List<SafeFileHandle>();
            var process = IntPtr.Zero;
            var classification = "unreadableShell";
            var retained = false;
            var proof = new ShellIdentityObservation();
            // Closes all pins and the process handle. It runs at the end unless the shell was
            // verified, in which case it is deferred to the observation's Dispose.
            Action release = delegate
            {
                try { for (int index = pins.Count - 1; index >= 0; index--) pins[index].Dispose(); }
                finally
                {
                    if (process != IntPtr.Zero) { CloseHandle(process); process = IntPtr.Zero; }
                }
            };
            try
            {
                process = diagnostic.Run("processOpen", delegate
                {
                    // The process handle is kept open until release, so every later check reads
                    // the same process.
                    var handle = OpenProcess(0x00100000 | 0x1000 | 0x0400 | 0x0010, false, pid);
                    if (handle == IntPtr.Zero) throw NativeError();
                    return handle;
                });
                long created = 0;
                diagnostic.Run("creationIdentity", delegate
                {
                    long exited, kernel, user;
                    if (!GetProcessTimes(process, out created, out exited, out kernel, out user) ||
                        WaitForSingleObject(process, 0) != 0x102)
                        throw new IOException("TUN_SHELL_PROCESS_CHANGED");
                });
                var image = diagnostic.Run("imageIdentity", delegate
                {
                    var path = ShellImagePath(process);
                    diagnostic.Image = ShellImageClass(path, shell);
                    return path;
                });
                // Image pinning runs only for the known PowerShell locations; other images are
                // classified without pins.
                if (diagnostic.Image != "otherPath")
                    diagnostic.Run("imageAcl", delegate { PinShellImage(image, pins); });
                var token = diagnostic.Run("tokenIdentity", delegate
                {
                    var primary = ReadShellPrimaryToken(process);
                    diagnostic.Token = primary.Identity;
                    return primary;
                });
                string[] arguments = null;
                var invocation = false;
                diagnostic.Run("commandLine", delegate
                {
                    arguments = ShellArguments(process);
                    invocation = ClassifyShellInvocation(arguments, image, diagnostic);
                });
                diagnostic.Module = diagnostic.Run("coreModules",
                    delegate { return ShellModules(pid, created); });
                if (diagnostic.Module == "loaded") diagnostic.LegacyDetected = true;
                // Compares creation time, liveness, image path, token fingerprint, arguments and
                // the pinned path chain with the first reading, and notes a newly loaded core
                // module.
                Action recheck = delegate
                {
                    var modules = ShellModules(pid, created);
                    if (modules == "loaded") { diagnostic.LegacyDetected = true; diagnostic.Module = "loaded"; }
                    long again, exited, kernel, user;
                    // During the final recheck a core module loaded after verification fails the
                    // recheck, which downgrades the shell.
                    if (!GetProcessTimes(process, out again, out exited, out kernel, out user) ||
                        again != created || WaitForSingleObject(process, 0) != 0x102 ||
                        !string.Equals(image, ShellImagePath(process), StringComparison.OrdinalIgnoreCase) ||
                        ReadShellPrimaryToken(process).Fingerprint != token.Fingerprint ||
                        (modules == "loaded" && proof.Excluded) ||
                        !SameShellArguments(arguments, ShellArguments(process)))
                        throw new IOException("TUN_SHELL_PROCESS_CHANGED");
                    if (diagnostic.Image != "otherPath") ConfirmShellPins(image, pins);
                };
                diagnostic.Run("identityRecheck", recheck);
                // Classification order: legacy evidence first, then unknown invocation or unlisted
                // image, then a privileged token; only the rest is verified.
                if (diagnostic.LegacyDetected)
                {
                    classification = "legacyHostCandidate";
                    diagnostic.Reason = diagnostic.Module == "loaded" ? "legacyHostCandidate" : "legacyInvocation";
                }
                else if (!invocation || diagnostic.Image == "otherPath")
                {
                    classification = "noLegacyEvidence";
                    if (diagnostic.Reason != "unsupportedShellMode") diagnostic.Reason = "candidateUnknown";
                }
                else if (!token.NonPrivilegedUser)
                {
                    classification = "noLegacyEvidence";
                    diagnostic.Reason = "privilegedToken";
                }
                else
                {
                    classification = "verifiedNonPrivilegedShell";
                    diagnostic.Reason = "nonPrivilegedPrimaryToken";
                    proof.Excluded = true;
                    // ConfirmIdentity reruns the recheck later; a failure downgrades the shell to
                    // legacy or unreadable and rebuilds the diagnostic.
                    proof.ConfirmIdentity = delegate
                    {
                        try { diagnostic.FinalRecheck(recheck); }
                        catch (Exception)
                        {
                            proof.Excluded = false;
                            classification = diagnostic.LegacyDetected ? "legacyHostCandidate" : "unreadableShell";
                            if (!diagnostic.LegacyDetected) diagnostic.Reason = "identityUnavailable";
                        }
                        finally { proof.Diagnostic = diagnostic.Result(pid, shell, classification); }
                    };
                    proof.ReleaseIdentity = release;
                    retained = true;
                }
            }
            catch (ArgumentException)
            {
                // Process.GetProcessById throws ArgumentException when the pid no longer exists,
                // so this path means the shell exited before inspection.
                classification = "exitedBeforeInspection";
                diagnostic.Reason = "identityUnavailable";
            }
            catch (Exception)
            {
                // A legacy finding made before the failure is kept, so a crash late in inspection
                // cannot hide it.
                if (diagnostic.LegacyDetected)
                {
                    classification = "legacyHostCandidate";
                    diagnostic.Reason = diagnostic.Module == "loaded" ? "legacyHostCandidate" : "legacyInvocation";
                }
                else if (diagnostic.Reason != "budgetExceeded") diagnostic.Reason = "identityUnavailable";
            }
            finally
            {
                // The budget stopwatch stops before the result is built; the handles are released
                // unless a verified proof keeps them.
                diagnostic.Stop();
                if (!retained) release();
            }
            // This first diagnostic is replaced when ConfirmIdentity later runs for a verified
            // shell.
            proof.Diagnostic = diagnostic.Result(pid, shell, classification);
            return proof;
        }
    }
}
