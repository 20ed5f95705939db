/*
 * Runs a long-lived host process that drives a native tunnel core through command files in a work
 * directory. Run polls "host.command", strips an optional REQUEST|id| prefix, and dispatches
 * through Execute and ExecuteCore. A CommandDeadline timer bounds each command, and replies reach
 * "host.status" through WriteStatus. Two background listeners answer side queries: a core-state
 * sideband file and a per-process named pipe that reports whether installation may proceed. The
 * core flags and the conflict-adapter state are guarded by installationStateGate, diagnostics pass
 * through a bounded queue to a writer thread, and every runtime file read pins and validates its
 * ancestor directories first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace ArkTunHostImplementation {
    /// <summary>
    /// One instance holds all host state. Fields are shared between the Run loop thread, the two
    /// listener threads, the diagnostic and stderr threads and the deadline timer callback, so the
    /// locks and volatile flags below decide which thread may touch what.
    /// </summary>
    internal sealed class Host {
        /// <summary>
        /// workDir and codeDir are full paths with any trailing backslash trimmed, so the exact
        /// string comparisons in RuntimeRead and ValidateReadHandle line up; stateDir sits under
        /// codeDir and is passed to the native core.
        /// </summary>
        private readonly string workDir; private readonly string codeDir; private readonly string stateDir;
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetStdHandle(int kind, IntPtr handle);

        /// <summary>
        /// The 16 MB limit matches the size cap StartCore uses when it reads the start
        /// configuration.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 100 };
        /// <summary>
        /// Restarted on each command; Run polls every 25 ms for one second after a command and
        /// every 200 ms after that.
        /// </summary>
        private readonly Stopwatch activity = Stopwatch.StartNew();
        /// <summary>
        /// Limits the owner-process liveness check in Run to one check every 200 ms.
        /// </summary>
        private readonly Stopwatch ownerProbe = Stopwatch.StartNew();
        /// <summary>
        /// statusLock serializes reply publication and the startup metric fields; diagnosticGate
        /// guards the two diagnostic queues and the drop counter; installationStateGate guards the
        /// core flags and conflict state, and the probes only try it without waiting;
        /// installationPipeGate guards the installationPipe reference so StopInstallationListener
        /// can cancel it.
        /// </summary>
        private readonly object statusLock = new object();
        private readonly object diagnosticGate = new object();
        private readonly object installationStateGate = new object();
        private readonly object installationPipeGate = new object();
        /// <summary>
        /// Unmanaged UTF-8 strings handed to the native configuration; they must stay allocated
        /// while the client exists and are freed by StopCoreLocked after the native stop.
        /// </summary>
        private readonly List<IntPtr> configurationPointers = new List<IntPtr>();
        private string request = "";
        /// <summary>
        /// Reason text that InitializeValidatedLibrary leaves behind when it returns false;
        /// StartCore publishes it as the error reply.
        /// </summary>
        private string loadError = "LOAD_FAILED";
        private string lastCoreStateDiagnostic = "";
        private readonly int protocol;
        /// <summary>
        /// diagnosticQueue holds at most 128 lines awaiting the writer thread, and lines beyond
        /// that only increase diagnosticDropped; diagnosticRecent always keeps the newest 16 lines
        /// for the startup snapshot.
        /// </summary>
        private readonly Queue<string> diagnosticQueue = new Queue<string>();
        private readonly Queue<string> diagnosticRecent = new Queue<string>();
        /// <summary>
        /// A disable begun by BEGIN_CONFLICT_TUN that still waits for commit or rollback.
        /// completedConflictToken and completedConflictOutcome remember the last finished token, so
        /// a repeated COMMIT or ROLLBACK for it gets a consistent answer.
        /// </summary>
        private PendingConflictDisable pendingConflictDisable;
        private Guid completedConflictToken = Guid.Empty;
        private string completedConflictOutcome;
        /// <summary>
        /// A pending disable older than this is rolled back by the Run loop, and a commit that
        /// arrives later is refused.
        /// </summary>
        private const int ConflictDisableLeaseMs = 45000;
        private const int InstallationIoTimeoutMs = 1000;
        /// <summary>
        /// The sideband listener is only started when the protocol given to the constructor is at
        /// least this value.
        /// </summary>
        private const int CoreStateSidebandProtocol = 41;
        private const string CoreStateCommandFile = "host.core-state.command";
        private const string CoreStateStatusFile = "host.core-state.status";
        private bool loaded;
        private bool ready;
        private bool clientCreated;
        private bool coreStarted;
        /// <summary>
        /// Set when a native stop returned non-zero or threw, or the running marker could not be
        /// deleted. It makes CoreStateStatus report unknown and InstallationIdleReason report
        /// probeFailed, and it blocks conflict commands and SAFE repairs.
        /// </summary>
        private bool installationCoreUncertain;
        /// <summary>
        /// These volatile flags are read by the listener threads without holding
        /// installationStateGate.
        /// </summary>
        private volatile bool coreMutationPending;
        private volatile bool installationListenerStopping;
        private volatile bool primaryCommandInProgress;
        private volatile bool coreStateListenerStopping;
        private Thread installationListener;
        private Thread coreStateListener;
        private NamedPipeServerStream installationPipe;
        private readonly long processStartedUtcTicks;
        /// <summary>
        /// Handles held open on codeDir's ancestors and on the DLL file from verification onward.
        /// They are released when the library did not end up loaded, and when Run exits.
        /// </summary>
        private List<SafeFileHandle> libraryPins;
        /// <summary>
        /// Default deadline for every command. WarmupTimeoutMs replaces it once a warm-up is armed
        /// and also caps PROBE timeouts.
        /// </summary>
        internal const int CommandTimeoutMs = 90000;
        internal const int WarmupTimeoutMs = 10000;
        /// <summary>
        /// Deadline of the command now running on the Run thread. WriteStatusFor uses it for
        /// tracing, and the timer callback compares it with itself to decide whether a read-only
        /// timeout reply is still relevant.
        /// </summary>
        private volatile CommandDeadline activeCommand;
        /// <summary>
        /// Last bypass content that the native core accepted while started. It lets an identical
        /// BYPASS skip the native call, and every stop or mutating command clears it.
        /// </summary>
        private string appliedBypass;
        /// <summary>
        /// startup holds per-stage metrics for the START request being handled; cleanup holds the
        /// outcome of the last StopCoreLocked; both are written into host.startup.json.
        /// </summary>
        private Dictionary<string, object> startup;
        private Dictionary<string, object> cleanup;
        private readonly object kernelStderrGate = new object();
        /// <summary>
        /// Holds one unfinished line of captured stderr, up to 8192 chars. Truncated marks that
        /// characters were dropped, and Dirty marks text not yet emitted as a diagnostic.
        /// </summary>
        private readonly StringBuilder kernelStderrLine = new StringBuilder();
        private bool kernelStderrTruncated;
        private bool kernelStderrDirty;
        private volatile bool diagnosticsEnabled;
        private long diagnosticDropped;
        private Thread diagnosticWriter;
        private AnonymousPipeServerStream kernelStderrPipe;
        private Thread kernelStderrReader;
        /// <summary>
        /// The startup timers and the current stage name are set by BeginStartup and Measure and
        /// cleared by WriteStatusFor once the START reply is published.
        /// </summary>
        private Stopwatch startupTimer;
        private Stopwatch startupStageTimer;
        private string startupRequest;
        private string startupStage;

        /// <summary>
        /// Sequential layout so GetFileInformationByHandle can fill it; ValidateReadHandle reads
        /// only Attributes and Links.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct FileInformation { public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; public uint Volume,SizeHigh,SizeLow,Links,IndexHigh,IndexLow; }
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern SafePipeHandle CreateNamedPipe(string name,uint openMode,uint pipeMode,uint maxInstances,uint outputSize,uint inputSize,uint timeout,ref PipeSecurityAttributes attributes);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CancelIoEx(SafePipeHandle handle,IntPtr overlapped);
        /// <summary>
        /// Sequential layout so a raw security descriptor pointer can be passed to CreateNamedPipe.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct PipeSecurityAttributes { public int Length; public IntPtr Descriptor; [MarshalAs(UnmanagedType.Bool)] public bool Inherit; }
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileInformation info);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] private static extern uint GetFinalPathNameByHandle(SafeFileHandle file,StringBuilder name,uint length,uint flags);

        /// <summary>
        /// The process start time in UTC ticks, together with the pid and protocol, identifies this
        /// process instance in the core-state reply and in the installation pipe answer.
        /// </summary>
        public Host(string work, string code,int version) { workDir = Path.GetFullPath(work).TrimEnd('\\'); codeDir = Path.GetFullPath(code).TrimEnd('\\'); stateDir = Path.Combine(codeDir, "state"); protocol=version; using(Process current=Process.GetCurrentProcess()) processStartedUtcTicks=current.StartTime.ToUniversalTime().Ticks; }
        private string PathFor(string name) { return Path.Combine(workDir, name); }
        /// <summary>
        /// Reports false for an absent file. A present file is passed through
        /// ArkTunNativeSecurity.AssertNoReparse before true is returned.
        /// </summary>
        private bool Exists(string name) {
            string path=PathFor(name);
            if (!File.Exists(path)) return false;
            ArkTunNativeSecurity.AssertNoReparse(path);
            return true;
        }
        private string Read(string name, int limit) { return RuntimeRead(PathFor(name), limit); }
        /// <summary>
        /// Reads at most 128 bytes and trims the text. A missing file or directory yields an empty
        /// string; other errors, such as an oversized file, propagate.
        /// </summary>
        private string ReadOptional(string name) { try { return Read(name,128).Trim(); } catch(FileNotFoundException) { return ""; } catch(DirectoryNotFoundException) { return ""; } }
        private bool Logging { get { return ArkTunRuntimeIO.CaptureEnabled(workDir); } }
        private void Write(string name, string value) { ArkTunRuntimeIO.Write(workDir,PathFor(name),value,false); }
        private void Delete(string name) { ArkTunRuntimeIO.Delete(workDir,PathFor(name)); }
        /// <summary>
        /// Does nothing while diagnostics are off. The message is cut at 8192 chars with a marker
        /// and prefixed with an ISO UTC timestamp. The line always enters diagnosticRecent,
        /// evicting the oldest at 16, but once the writer queue holds 128 lines it only increments
        /// diagnosticDropped.
        /// </summary>
        private void Diagnostic(string message) {
            if(!diagnosticsEnabled)return; string clean=message??"";
            if(clean.Length>8192)clean=clean.Substring(0,8192)+"...[truncated]";
            string line=DateTime.UtcNow.ToString("o")+" "+clean;
            lock(diagnosticGate){while(diagnosticRecent.Count>=16)diagnosticRecent.Dequeue();diagnosticRecent.Enqueue(line);if(diagnosticQueue.Count>=128){diagnosticDropped++;return;} diagnosticQueue.Enqueue(line);}
        }
        /// <summary>
        /// Logs the core flags and marker files only when that combination differs from the last
        /// one logged, so a repeated identical state yields one line. Any exception, for example
        /// from Exists, is swallowed.
        /// </summary>
        private void DiagnosticCoreState(string stage,string command) {
            if(!diagnosticsEnabled)return;
            try {
                string observed="stage="+stage+" command="+command+" ready="+ready+" loaded="+loaded+" clientCreated="+clientCreated+" coreStarted="+coreStarted+" runningMarker="+Exists("ralnebex.running")+" protectMarker="+Exists("host.protect");
                if(observed==lastCoreStateDiagnostic)return; lastCoreStateDiagnostic=observed;
                Diagnostic("native-core-state "+observed+" hostPid="+Process.GetCurrentProcess().Id+" processStartedUtcTicks="+processStartedUtcTicks+" protocol="+protocol+" requestId="+request);
            } catch { }
        }
        /// <summary>
        /// Commands with an empty verb are not traced. Run passes a verb only for BYPASS and
        /// CORE_STATE, and the sideband listener always passes CORE_STATE.
        /// </summary>
        private void DiagnosticCommand(string verb,string id,string stage,Stopwatch watch,string outcome) {
            if(!diagnosticsEnabled||verb.Length==0)return;
            Diagnostic("native-host-command verb="+verb+" requestId="+id+" stage="+stage+" elapsedMs="+watch.ElapsedMilliseconds+(outcome.Length==0?"":" outcome="+outcome));
        }
        /// <summary>
        /// Every 200 ms the writer thread rereads the logging setting and discards everything while
        /// logging is off. While it is on, it seeds the buffer once from the existing
        /// host.launch.log (up to 256 KB, errors ignored), appends sanitized queued lines and a
        /// drop notice, trims the buffer, and rewrites the whole file. A failed write leaves
        /// pending set, so the next cycle retries.
        /// </summary>
        private void StartDiagnosticWriter() {
            RefreshDiagnosticSetting();
            diagnosticWriter=new Thread(delegate(){
                StringBuilder buffer=new StringBuilder(); bool baseline=false; bool pending=false; long droppedWritten=0;
                while(true) {
                    Thread.Sleep(200);
                    RefreshDiagnosticSetting();
                    if(!diagnosticsEnabled) {
                        lock(diagnosticGate){diagnosticQueue.Clear();diagnosticRecent.Clear();}
                        buffer.Length=0; baseline=false; pending=false; continue;
                    }
                    // RuntimeRead returns an empty string for a launch log that starts with
                    // ArkEncryptedLog's magic, so such content is not carried into the rewritten
                    // file.
                    if(!baseline) { try{buffer.Append(Read("host.launch.log",262144));}catch{} baseline=true; }
                    List<string> drained=new List<string>(); long droppedNow;
                    lock(diagnosticGate){while(diagnosticQueue.Count>0)drained.Add(diagnosticQueue.Dequeue()); droppedNow=diagnosticDropped;}
                    foreach(string line in drained){buffer.AppendLine(NativeLogSanitizer.Clean(line)); pending=true;}
                    // droppedWritten counts drops already reported. For example, a counter of 130
                    // against 128 written appends "dropped 2", and droppedWritten becomes 130.
                    if(droppedNow!=droppedWritten) {
                        buffer.AppendLine(DateTime.UtcNow.ToString("o")+" diagnostic queue full: dropped "+(droppedNow-droppedWritten));
                        droppedWritten=droppedNow; pending=true;
                    }
                    // A 70000-char buffer keeps its last 65536 chars, then discards everything up
                    // to and including the first newline so the file never starts mid-line. If
                    // that window has no newline, the buffer is left empty.
                    if(buffer.Length>65536) {
                        string text=buffer.ToString(buffer.Length-65536,65536); int lineBreak=text.IndexOf('\n');
                        buffer.Length=0; if(lineBreak>=0) buffer.Append(text.Substring(lineBreak+1)); pending=true;
                    }
                    if(pending) {try{WriteDiagnosticBatch(buffer.ToString()); pending=false;}catch{}}
                }
            });
            diagnosticWriter.IsBackground=true; diagnosticWriter.Start();
        }
        /// <summary>
        /// Logging is checked again at write time, so a batch built just before logging was
        /// switched off is not written.
        /// </summary>
        private void WriteDiagnosticBatch(string content) {
            if(Logging) ArkTunRuntimeIO.Write(workDir,PathFor("host.launch.log"),content,false);
        }
        /// <summary>
        /// Switching diagnostics off clears the partial stderr line and both queues, so text
        /// captured earlier does not reappear after logging is switched on again; the drop counter
        /// is left as it is.
        /// </summary>
        private void RefreshDiagnosticSetting() {
            diagnosticsEnabled=Logging; if(diagnosticsEnabled) return;
            lock(kernelStderrGate){kernelStderrLine.Length=0;kernelStderrDirty=false;kernelStderrTruncated=false;}
            lock(diagnosticGate){diagnosticQueue.Clear();diagnosticRecent.Clear();}
        }
        /// <summary>
        /// Emits the unfinished stderr line tagged partial or truncated and clears Dirty, so the
        /// same text is not emitted twice. The buffer is kept, so the full line is still logged
        /// when its newline arrives.
        /// </summary>
        private void SnapshotPendingKernelStderr() {
            lock(kernelStderrGate) { if(!kernelStderrDirty || kernelStderrLine.Length==0) return;
                Diagnostic("kernel-stderr: "+kernelStderrLine+(kernelStderrTruncated?"...[truncated]":"...[partial]")); kernelStderrDirty=false; }
        }
        /// <summary>
        /// Returns the newest 16 lines and the drop count, or an empty list and 0 while logging is
        /// off. Pending stderr is flushed first, so the snapshot includes the latest partial line.
        /// </summary>
        private Dictionary<string,object> DiagnosticSnapshot() {
            RefreshDiagnosticSetting();
            if(!diagnosticsEnabled) return new Dictionary<string,object>{{"lines",new List<string>()},{"dropped",0L}};
            SnapshotPendingKernelStderr();
            List<string> lines; long dropped; lock(diagnosticGate){lines=new List<string>(diagnosticRecent);dropped=diagnosticDropped;}
            return new Dictionary<string,object>{{"lines",lines},{"dropped",dropped}};
        }
        /// <summary>
        /// Creates an inbound anonymous pipe and points the standard handle selected by -12 at its
        /// client end, then a background thread reads whatever is written there. Any setup failure
        /// only produces a diagnostic, and the host keeps running without capture.
        /// </summary>
        private void CaptureKernelStderr() {
            try {
                kernelStderrPipe=new AnonymousPipeServerStream(PipeDirection.In,HandleInheritability.None);
                if(!SetStdHandle(-12,kernelStderrPipe.ClientSafePipeHandle.DangerousGetHandle())) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                kernelStderrReader=new Thread(delegate(){
                    // Decodes UTF-8 in 4096-char chunks. Each newline emits one diagnostic with a
                    // trailing CR removed; a line longer than 8192 chars keeps its first 8192 and
                    // is marked truncated. While diagnostics are off, chunks are discarded along
                    // with any partial line.
                    try { using(StreamReader reader=new StreamReader(kernelStderrPipe,new UTF8Encoding(false,false),true,4096)) { char[] chunk=new char[4096]; int count; while((count=reader.Read(chunk,0,chunk.Length))>0) lock(kernelStderrGate){ if(!diagnosticsEnabled) { kernelStderrLine.Length=0;kernelStderrDirty=false;kernelStderrTruncated=false; continue; } for(int i=0;i<count;i++){ char ch=chunk[i]; if(ch=='\n'){ Diagnostic("kernel-stderr: "+kernelStderrLine.ToString().TrimEnd('\r')+(kernelStderrTruncated?"...[truncated]":"")); kernelStderrLine.Length=0; kernelStderrTruncated=false; kernelStderrDirty=false; } else if(kernelStderrLine.Length<8192) {kernelStderrLine.Append(ch); kernelStderrDirty=true;} else if(!kernelStderrTruncated) {kernelStderrTruncated=true;kernelStderrDirty=true;} } }
                            // Runs once the stream ends, so a last line without a newline is still
                            // reported.
                            SnapshotPendingKernelStderr(); } } catch(Exception exception){Diagnostic("kernel-stderr-capture-failed:"+exception.Message);}
                }); kernelStderrReader.IsBackground=true; kernelStderrReader.Start();
            } catch(Exception exception) { Diagnostic("kernel-stderr-capture-failed:"+exception.Message); }
        }

        /// <summary>
        /// Startup order: reparse checks on the three directories, then host.lock (holding the pid)
        /// and host.protocol, the READY reply, and then the diagnostic writer, the installation
        /// listener, the optional sideband listener and stderr capture. The loop runs while
        /// host.lock exists, so deleting that file from outside ends the host. Returns 0 on a
        /// normal exit, and 1 after an exception once it has tried to publish ERROR with the
        /// message.
        /// </summary>
        public int Run() {
            try {
                ArkTunNativeSecurity.AssertNoReparse(workDir); ArkTunNativeSecurity.AssertNoReparse(codeDir); ArkTunNativeSecurity.AssertNoReparse(stateDir);
                Write("host.lock", Process.GetCurrentProcess().Id.ToString()); Write("host.protocol",protocol.ToString());
                // A failed READY publication is only logged; the host still starts.
                try { WriteStatus("READY"); } catch (StatusPublicationException exception) { Diagnostic("status-publication-failed:"+exception.InnerException.Message); }
                StartDiagnosticWriter();
                StartInstallationListener();
                if(protocol>=CoreStateSidebandProtocol) { coreStateListener=new Thread(CoreStateListenLoop); coreStateListener.IsBackground=true; coreStateListener.Start(); }
                CaptureKernelStderr();
                Diagnostic("native-host-started");
                DiagnosticCoreState("host-started","NONE");
                while (Exists("host.lock")) {
                    // The lease is enforced here on every cycle, so an abandoned pending disable
                    // is rolled back even when no further commands arrive.
                    if (pendingConflictDisable!=null && pendingConflictDisable.Age.ElapsedMilliseconds>=ConflictDisableLeaseMs) RollbackPendingConflictDisable();
                    string text;
                    // TryReadCommand returns false while the command file is locked by another
                    // process, so the same file is tried again on the next cycle.
                    if (Exists("host.command") && TryReadCommand("host.command",1048576,out text)) {
                        // While this flag is set, the sideband reply answers busy instead of
                        // reading core flags mid-command.
                        primaryCommandInProgress=true;
                        try {
                            // The command file is deleted before execution, so a command runs at
                            // most once. For example, "REQUEST|17-3|STOP" sets request to "17-3"
                            // and command to "STOP". A malformed REQUEST prefix is dropped with no
                            // reply.
                            string command = text.Trim().TrimStart('\uFEFF'); Delete("host.command"); activity.Restart(); request=""; if (command.StartsWith("REQUEST|", StringComparison.Ordinal)) { string[] r=command.Split(new[]{'|'},3); if (r.Length!=3 || !IsRequestId(r[1])) continue; request=r[1]; command=r[2]; }
                            // EXIT rolls back any pending disable, stops the core and deletes
                            // host.lock under its own deadline, then leaves the loop; the finally
                            // block below then performs its own cleanup.
                            if (command=="EXIT") { using(new CommandDeadline(this,request)) { RollbackPendingConflictDisable(); ResetAfterFailure(); Delete("host.lock"); } break; }
                            bool bypassCommand=command.StartsWith("BYPASS|",StringComparison.Ordinal);
                            string verb=bypassCommand?"BYPASS":command=="CORE_STATE"?"CORE_STATE":"";
                            // The deadline is read-only for commands that MutatesCore does not
                            // list, and for BYPASS. On timeout, a read-only command only gets an
                            // error reply, while any other command makes the process exit.
                            // Publication failures are logged here; any other exception from
                            // Execute propagates to the catch below.
                            using(CommandDeadline deadline=new CommandDeadline(this,request,!MutatesCore(command)||bypassCommand,verb)) { activeCommand=deadline; try { Execute(command); } catch (StatusPublicationException exception) { Diagnostic("status-publication-failed:"+exception.InnerException.Message); } finally { activeCommand=null; } }
                        } finally { primaryCommandInProgress=false; }
                    }
                    // If host.owner.pid names a process that has exited and host.protect is
                    // absent, the host rolls back, stops the core, deletes its files and leaves
                    // the loop. With host.protect present it only deletes the pid file and keeps
                    // running. A missing, non-numeric or zero pid is ignored.
                    if (ownerProbe.ElapsedMilliseconds>=200) { ownerProbe.Restart(); int ownerPid; if (int.TryParse(ReadOptional("host.owner.pid"), out ownerPid) && ownerPid>0 && !IsAlive(ownerPid)) { Diagnostic("owner-exited:"+ownerPid); if(!Exists("host.protect")) { using(new CommandDeadline(this,"")) { RollbackPendingConflictDisable(); ResetAfterFailure(); Delete("host.owner.pid"); Delete("host.lock"); break; } } Delete("host.owner.pid"); } }
                    Thread.Sleep(activity.ElapsedMilliseconds<1000?25:200);
                }
                return 0;
            } catch (Exception exception) { Diagnostic("native-host-failed:"+exception.Message); try { WriteStatus("ERROR|"+exception.Message); } catch {} return 1; }
            finally { coreStateListenerStopping=true; if(coreStateListener != null)coreStateListener.Join(250); StopInstallationListener(); RollbackPendingConflictDisable(); using(new CommandDeadline(this,"")) ResetAfterFailure(); ReleaseLibraryPins(); try{Delete("host.lock");}catch{} }
        }

        /// <summary>
        /// Accepts 1 to 64 characters of digits and hyphens, for example "1712-5"; this also keeps
        /// '|' out of REPLY lines.
        /// </summary>
        private static bool IsRequestId(string value) { return Regex.IsMatch(value,"^[0-9-]{1,64}$"); }

        /// <summary>
        /// Every 50 ms, consumes host.core-state.command (at most 128 bytes) and answers only
        /// "REQUEST|id|CORE_STATE", writing the reply to host.core-state.status. Any other content
        /// is deleted without a reply. An exception is traced when an id had been parsed, and the
        /// loop continues either way.
        /// </summary>
        private void CoreStateListenLoop() {
            while(!coreStateListenerStopping) {
                string id=""; Stopwatch watch=null;
                try {
                    string text;
                    if(Exists(CoreStateCommandFile)&&TryReadCommand(CoreStateCommandFile,128,out text)) {
                        Delete(CoreStateCommandFile);
                        string[] fields=text.Trim().TrimStart('\uFEFF').Split(new[]{'|'},3);
                        if(fields.Length==3&&fields[0]=="REQUEST"&&IsRequestId(fields[1])&&fields[2]=="CORE_STATE") {
                            watch=Stopwatch.StartNew(); id=fields[1];
                            DiagnosticCommand("CORE_STATE",id,"received-sideband",watch,"");
                            string observed=ReplyCoreStateSideband(id); DiagnosticCommand("CORE_STATE",id,"reply-published",watch,observed);
                        }
                    }
                } catch(Exception exception) {
                    if(id.Length>0) DiagnosticCommand("CORE_STATE",id,"reply-failed",watch,exception.GetType().Name);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Takes installationStateGate only if it is free. The answer stays CORE_STATE_BUSY while
        /// the listener is stopping, a primary command is running or queued, a core mutation or
        /// conflict disable is pending, or host.lock is gone. The returned trace value is "busy" or
        /// the last reply field, such as "running".
        /// </summary>
        private string ReplyCoreStateSideband(string id) {
            string answer="ERROR|CORE_STATE_BUSY";
            if(Monitor.TryEnter(installationStateGate)) {
                try { if(!coreStateListenerStopping&&!primaryCommandInProgress&&!coreMutationPending&&pendingConflictDisable==null&&Exists("host.lock")&&!Exists("host.command")) answer=CoreStateStatus(); }
                finally { Monitor.Exit(installationStateGate); }
            }
            WriteReply(CoreStateStatusFile,id,answer);
            return answer=="ERROR|CORE_STATE_BUSY" ? "busy" : answer.Substring(answer.LastIndexOf('|')+1);
        }

        /// <summary>
        /// An uncertain core gives unknown; all three flags set gives running; all three clear
        /// gives empty; any mix gives unknown, for example a client created without a started core.
        /// Reply form: "OK|CORE_STATE|pid|ticks|protocol|state".
        /// </summary>
        private string CoreStateStatus() {
            string state=installationCoreUncertain ? "unknown" : coreStarted&&ready&&clientCreated ? "running" : !coreStarted&&!ready&&!clientCreated ? "empty" : "unknown";
            return "OK|CORE_STATE|"+Process.GetCurrentProcess().Id+"|"+processStartedUtcTicks+"|"+protocol+"|"+state;
        }

        /// <summary>
        /// An ArgumentException means no such process, so the result is false. A Win32Exception
        /// counts as alive, so an access error does not tear the host down.
        /// </summary>
        private static bool IsAlive(int pid) {
            try { using(Process process=Process.GetProcessById(pid)) return !process.HasExited; }
            catch(ArgumentException) { return false; }
            catch(System.ComponentModel.Win32Exception) { return true; }
        }
        /// <summary>
        /// Decides the deadline mode: a listed command that times out makes the process exit.
        /// BYPASS is listed, but Run still gives it a read-only deadline.
        /// </summary>
        private static bool MutatesCore(string command) {
            return command=="STOP"||command.StartsWith("STOP|",StringComparison.Ordinal)||
                command=="PROTECT"||command=="EXIT"||command.StartsWith("START|",StringComparison.Ordinal)||
                command.StartsWith("NODE|",StringComparison.Ordinal)||command.StartsWith("MODE|",StringComparison.Ordinal)||
                command.StartsWith("BYPASS|",StringComparison.Ordinal)||command.StartsWith("REPAIR_TUN|",StringComparison.Ordinal);
        }

        /// <summary>
        /// Commands that must hold the deployment lock and set coreMutationPending while they run.
        /// STOP and EXIT are not in this list.
        /// </summary>
        private static bool RequiresDeploymentLock(string command) {
            return command=="PROTECT"||command.StartsWith("START|",StringComparison.Ordinal)||
                command.StartsWith("NODE|",StringComparison.Ordinal)||command.StartsWith("MODE|",StringComparison.Ordinal)||
                command.StartsWith("BYPASS|",StringComparison.Ordinal)||command.StartsWith("REPAIR_TUN|",StringComparison.Ordinal)||
                command.StartsWith("DISABLE_CONFLICT_TUN|",StringComparison.Ordinal)||
                command.StartsWith("BEGIN_CONFLICT_TUN|",StringComparison.Ordinal)||
                command.StartsWith("ROLLBACK_CONFLICT_TUN|",StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns a stateChanged error when nothing is pending. Otherwise it clears the pending
        /// entry first, restores the adapters, and records the token and outcome, so a later COMMIT
        /// or ROLLBACK with that token gets a matching reply. Callers in Run ignore the return
        /// value.
        /// </summary>
        private string RollbackPendingConflictDisable() {
            lock(installationStateGate) {
                if(pendingConflictDisable==null) return "ERROR|CONFLICT_TUN|stateChanged||";
                PendingConflictDisable pending=pendingConflictDisable; pendingConflictDisable=null;
                completedConflictToken=pending.Token;
                completedConflictOutcome=ArkTunNativeAdapters.RestoreDisabled(pending.Adapters,Diagnostic) ? "rolledBack":"rollbackFailed";
                Diagnostic("conflict-tun:"+completedConflictOutcome);
                return completedConflictOutcome=="rolledBack"?"OK":"ERROR|CONFLICT_TUN|rollbackFailed||";
            }
        }

        /// <summary>
        /// Expects a 32-hex-digit GUID after the first '|'. For the last completed token it replays
        /// the outcome: ROLLBACK after a lease rollback gets OK, COMMIT after a rollback gets
        /// stateChanged, and rollbackFailed is always reported. An unknown token gets stateChanged,
        /// and a commit past the lease is rolled back and answered with timeout.
        /// </summary>
        private void FinishConflictDisable(string command,bool commit) {
            Guid token;
            if(!Guid.TryParseExact(command.Substring(command.IndexOf('|')+1),"N",out token) || token==Guid.Empty) { WriteStatus("ERROR|CONFLICT_TUN|invalidTarget||"); return; }
            string requestedOutcome=commit?"committed":"rolledBack";
            if(token==completedConflictToken) { WriteStatus(completedConflictOutcome==requestedOutcome?"OK":completedConflictOutcome=="rollbackFailed"?"ERROR|CONFLICT_TUN|rollbackFailed||":"ERROR|CONFLICT_TUN|stateChanged||"); return; }
            if(pendingConflictDisable==null || token!=pendingConflictDisable.Token) { WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return; }
            if(!commit) { WriteStatus(RollbackPendingConflictDisable()); return; }
            if(pendingConflictDisable.Age.ElapsedMilliseconds>=ConflictDisableLeaseMs) {
                string timedOut=RollbackPendingConflictDisable();
                WriteStatus(timedOut=="OK"?"ERROR|CONFLICT_TUN|timeout||":timedOut);
                return;
            }
            // The reply and final pending-set mutation must settle together.
            activeCommand.Settle(delegate{WriteStatus("OK");pendingConflictDisable=null;completedConflictToken=token;completedConflictOutcome=requestedOutcome;Diagnostic("conflict-tun:committed");});
        }

        /// <summary>
        /// Builds a descriptor with inherited rules blocked that grants full control only to two
        /// well-known SIDs. Its binary form is copied to unmanaged memory for CreateNamedPipe and
        /// freed once the call returns. The handle is then wrapped as an already-connected-capable
        /// server stream.
        /// </summary>
        private NamedPipeServerStream CreateInstallationPipe() {
            PipeSecurity security=new PipeSecurity(); security.SetAccessRuleProtection(true,false);
            foreach(string sid in new[]{"S-1-5-32-544","S-1-5-18"}) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
            byte[] descriptor=security.GetSecurityDescriptorBinaryForm(); IntPtr pointer=Marshal.AllocHGlobal(descriptor.Length);
            try {
                Marshal.Copy(descriptor,0,pointer,descriptor.Length);
                PipeSecurityAttributes attributes=new PipeSecurityAttributes{Length=Marshal.SizeOf(typeof(PipeSecurityAttributes)),Descriptor=pointer,Inherit=false};
                // The name ends with this process id, giving each host its own pipe; one instance
                // with 1024-byte buffers.
                SafePipeHandle handle=CreateNamedPipe(@"\\.\pipe\RalnebexTunInstallIdle-v1-"+Process.GetCurrentProcess().Id,0x40080003,8|0|0,1,1024,1024,1000,ref attributes);
                // The last error is read before Dispose so the thrown code belongs to
                // CreateNamedPipe.
                if(handle.IsInvalid) { int win32=Marshal.GetLastWin32Error(); handle.Dispose(); throw new System.ComponentModel.Win32Exception(win32); }
                try { return new NamedPipeServerStream(PipeDirection.InOut,true,false,handle); } catch { handle.Dispose(); throw; }
            } finally { Marshal.FreeHGlobal(pointer); }
        }
        private void StartInstallationListener() { installationListener=new Thread(InstallationListenLoop); installationListener.IsBackground=true; installationListener.Start(); }
        /// <summary>
        /// Cancels outstanding I/O and then disposes, swallowing both errors; a null pipe is
        /// ignored.
        /// </summary>
        private static void CancelInstallationPipe(NamedPipeServerStream pipe) { if(pipe==null) return; try { CancelIoEx(pipe.SafePipeHandle,IntPtr.Zero); } catch {} try { pipe.Dispose(); } catch {} }
        /// <summary>
        /// The flag is set before cancelling under the gate, so the listener either sees it before
        /// publishing a new pipe or has its published pipe cancelled here; the join waits up to 250
        /// ms.
        /// </summary>
        private void StopInstallationListener() { installationListenerStopping=true; lock(installationPipeGate) CancelInstallationPipe(installationPipe); try{if(installationListener!=null)installationListener.Join(250);}catch{} }
        /// <summary>
        /// Returns true only when the operation finished in time and the listener is not stopping;
        /// otherwise it cancels the pipe. A negative remaining time is clamped to 0, which makes
        /// the wait an immediate check.
        /// </summary>
        private bool WaitInstallationIo(NamedPipeServerStream pipe,IAsyncResult operation,int timeout) { if(operation.AsyncWaitHandle.WaitOne(Math.Max(0,timeout))&&!installationListenerStopping)return true; CancelInstallationPipe(pipe); return false; }
        /// <summary>
        /// Serves one client per pipe instance: create it, publish it under the gate, wait for a
        /// connection in 100 ms slices so a stop is noticed, answer, dispose, and pause 25 ms
        /// before the next instance. Errors are swallowed and the loop carries on.
        /// </summary>
        private void InstallationListenLoop() {
            while(!installationListenerStopping) {
                NamedPipeServerStream pipe=null;
                try {
                    pipe=CreateInstallationPipe();
                    lock(installationPipeGate) { if(installationListenerStopping) { pipe.Dispose(); break; } installationPipe=pipe; }
                    IAsyncResult connection=pipe.BeginWaitForConnection(null,null);
                    using(connection.AsyncWaitHandle) {
                        while(!connection.AsyncWaitHandle.WaitOne(100)) { if(installationListenerStopping) { CancelInstallationPipe(pipe); return; } }
                        pipe.EndWaitForConnection(connection);
                    }
                    if(!installationListenerStopping) AnswerInstallationIdle(pipe);
                } catch(Exception) {
                } finally { lock(installationPipeGate) { if(ReferenceEquals(installationPipe,pipe)) installationPipe=null; } CancelInstallationPipe(pipe); }
                if(!installationListenerStopping)Thread.Sleep(25);
            }
        }
        /// <summary>
        /// The client must send exactly 65 bytes, 64 hex characters followed by byte 10, within
        /// 1000 ms in total; otherwise the connection closes with no reply. The reply is one JSON
        /// line echoing the nonce with the pid, start ticks and protocol, and idle is true only
        /// when the reason is "idle". A reply over 1024 bytes is not sent.
        /// </summary>
        private void AnswerInstallationIdle(NamedPipeServerStream pipe) {
            byte[] nonce=new byte[65]; int read=0; Stopwatch watch=Stopwatch.StartNew();
            while(read<nonce.Length) {
                IAsyncResult operation=pipe.BeginRead(nonce,read,nonce.Length-read,null,null);
                WaitHandle wait=operation.AsyncWaitHandle;
                try {
                    // The remaining budget shrinks with each partial read. After a failed wait,
                    // EndRead still completes the cancelled operation, and its error is ignored.
                    if(!WaitInstallationIo(pipe,operation,InstallationIoTimeoutMs-(int)watch.ElapsedMilliseconds)) { try{pipe.EndRead(operation);}catch{} return; }
                    int count=pipe.EndRead(operation); if(count==0) return; read+=count;
                } finally { if(wait!=null)wait.Dispose(); }
            }
            if(nonce[64]!=10) return;
            for(int index=0;index<64;index++)if(!((nonce[index]>='0'&&nonce[index]<='9')||(nonce[index]>='A'&&nonce[index]<='F')||(nonce[index]>='a'&&nonce[index]<='f'))) return;
            string id=Encoding.ASCII.GetString(nonce,0,64); string state=InstallationIdleReason();
            JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=1024,RecursionLimit=8};
            Dictionary<string,object> envelope=new Dictionary<string,object>{{"schema",1},{"nonce",id},{"hostPid",Process.GetCurrentProcess().Id},{"processStartedUtcTicks",processStartedUtcTicks},{"protocol",protocol},{"capability","deployment-lock-v1"},{"installIdleProof",1},{"allMutationsDeploymentLocked",true},{"idle",state=="idle"},{"reason",state}};
            byte[] answer=Encoding.UTF8.GetBytes(serializer.Serialize(envelope)+"\n"); if(answer.Length>1024) return;
            IAsyncResult write=pipe.BeginWrite(answer,0,answer.Length,null,null);
            WaitHandle waitWrite=write.AsyncWaitHandle;
            try { if(!WaitInstallationIo(pipe,write,InstallationIoTimeoutMs)) { try{pipe.EndWrite(write);}catch{} return; } pipe.EndWrite(write); }
            finally { if(waitWrite!=null)waitWrite.Dispose(); }
        }
        /// <summary>
        /// Opens handles root-first on every ancestor of workDir and validates each one as a
        /// directory whose final path equals its name. On failure, the handles opened so far are
        /// disposed in reverse and the exception is rethrown.
        /// </summary>
        private List<SafeFileHandle> PinInstallationRuntime() {
            List<SafeFileHandle> pins=new List<SafeFileHandle>();
            try {
                Stack<string> ancestors=new Stack<string>();
                for(DirectoryInfo directory=new DirectoryInfo(workDir);directory!=null;directory=directory.Parent)ancestors.Push(directory.FullName);
                foreach(string directory in ancestors) {
                    SafeFileHandle guard=CreateFile(directory,0x80,3,IntPtr.Zero,3,0x02000000|0x00200000,IntPtr.Zero);
                    pins.Add(guard); ValidateReadHandle(guard,directory,true);
                }
                return pins;
            } catch { for(int index=pins.Count-1;index>=0;index--) pins[index].Dispose(); throw; }
        }

        /// <summary>
        /// Checks in order: gate contention gives pendingCommand; stopping or uncertain gives
        /// probeFailed; a loaded core gives activeCore; an active command or pending work gives
        /// pendingCommand; then the marker files, the first one present deciding the reason. Only
        /// when none exist is "idle" returned, and any exception gives probeFailed.
        /// </summary>
        private string InstallationIdleReason() {
            if(!Monitor.TryEnter(installationStateGate)) return "pendingCommand";
            try {
                if(installationListenerStopping) return "probeFailed"; if(installationCoreUncertain)return "probeFailed";
                if(ready||clientCreated)return "activeCore"; if(activeCommand!=null||coreMutationPending||pendingConflictDisable!=null)return "pendingCommand";
                List<SafeFileHandle> pins=PinInstallationRuntime();
                try {
                    string[] named=new[]{"host.protect","ralnebex.running","host.owner.pid","host.command"};
                    string[] reasons=new[]{"protectMarker","runningMarker","ownerPresent","pendingCommand"};
                    // GetAttributes serves as an existence test while the ancestor pins are held.
                    // Only not-found exceptions mean absent; any other error reaches the outer
                    // catch and yields probeFailed.
                    for(int index=0;index<named.Length;index++) { try{File.GetAttributes(PathFor(named[index]));return reasons[index];}catch(FileNotFoundException){}catch(DirectoryNotFoundException){} }
                } finally { for(int index=pins.Count-1;index>=0;index--)pins[index].Dispose(); }
                return "idle";
            } catch { return "probeFailed"; } finally { Monitor.Exit(installationStateGate); }
        }

        /// <summary>
        /// Suppresses the reply when the current read-only command has already timed out, because
        /// the timer callback already published the timeout reply for that request.
        /// </summary>
        private void WriteStatus(string value) {
            CommandDeadline deadline=activeCommand;
            if(deadline!=null&&deadline.ReadOnly&&deadline.TimedOut) return;
            WriteStatusFor(value,request,true);
        }
        /// <summary>
        /// Under statusLock: when this reply ends the START request that BeginStartup opened,
        /// host.startup.json is written first and the startup state is cleared, so only the first
        /// terminal reply writes it. The reply is then published, and it is traced only when the
        /// active deadline has the same request id.
        /// </summary>
        private void WriteStatusFor(string value,string id,bool includeMetrics) {
            lock(statusLock) {
                // Startup segmentation is best-effort. A malformed native diagnostic
                // payload must never prevent the mandatory terminal command status.
                if(includeMetrics && startup != null && string.Equals(startupRequest, id, StringComparison.Ordinal)) {
                    // A stage that is still current means the reply is published from inside it;
                    // for example, a timeout during coreStart records coreStart as failed with its
                    // elapsed time.
                    if(startupStage!=null)startup[startupStage]=new Dictionary<string,object>{{"status","failed"},{"durationMs",startupStageTimer.ElapsedMilliseconds},{"success",false}};
                    try {
                    Dictionary<string, object> diagnostics=DiagnosticSnapshot(); string cleanResult=NativeLogSanitizer.Clean(value);
                    if(cleanResult.Length>2048)cleanResult=cleanResult.Substring(0,2048)+"...[truncated]";
                    Dictionary<string, object> snapshot=new Dictionary<string, object> {
                        {"schemaVersion",2},
                        {"requestId",id},
                        {"hostPid",Process.GetCurrentProcess().Id},
                        {"success",value=="OK"},
                        {"durationMs",startupTimer.ElapsedMilliseconds},
                        {"stages",startup},
                        {"result",cleanResult},
                        {"cleanup",cleanup},{"diagnostics",diagnostics}
                    };
                    string encoded=json.Serialize(snapshot);
                    List<string> boundedDiagnostics=(List<string>)diagnostics["lines"];
                    // Drops the oldest diagnostic lines one at a time until the UTF-8 JSON is at
                    // most 60000 bytes or no lines remain. The list is the same object held in the
                    // snapshot, so serializing again picks up each removal.
                    while(Encoding.UTF8.GetByteCount(encoded)>60000 && boundedDiagnostics.Count>0) { boundedDiagnostics.RemoveAt(0); encoded=json.Serialize(snapshot); }
                    Write("host.startup.json",encoded);
                    } catch {}
                    // Cleared whether or not the file write succeeded.
                    startup=null; startupTimer=null; startupStageTimer=null; startupRequest=null; startupStage=null;
                }
                CommandDeadline current=activeCommand; if(current!=null&&!current.Matches(id))current=null;
                try { WriteReply("host.status",id,value); if(current!=null) current.Trace("reply-published",value.StartsWith("OK",StringComparison.Ordinal)?"ok":"error"); }
                catch(StatusPublicationException exception) { if(current!=null) current.Trace("reply-failed",exception.InnerException.GetType().Name); throw; }
            }
        }
        /// <summary>
        /// Sanitizes the value and prefixes "REPLY|id|" when an id is given, for example
        /// "REPLY|17|OK". The write is atomic and retried up to 100 times 5 ms apart on
        /// sharing-conflict errors. Any final failure becomes StatusPublicationException, which
        /// command handlers rethrow instead of trying another reply.
        /// </summary>
        private void WriteReply(string file,string id,string value) {
            value=NativeLogSanitizer.Clean(value); string content=String.IsNullOrEmpty(id)?value:"REPLY|"+id+"|"+value;
            try {
                for(int attempt=0;;attempt++) {
                    try { ArkTunRuntimeIO.WriteAtomic(workDir,PathFor(file),content); break; }
                    catch(System.ComponentModel.Win32Exception exception) { if(!SharingConflict(exception.NativeErrorCode) || attempt>=100) throw; Thread.Sleep(5); }
                }
            } catch(Exception exception) { throw new StatusPublicationException(exception); }
        }
        /// <summary>
        /// Records the stage in startup only while a START is being measured; otherwise it just
        /// runs the action. Success means a bool true, an int 0, or any other value returned
        /// without throwing: StopCore wrapped to return 0 succeeds, and NewConfig returning 3
        /// fails. The current stage is registered so WriteStatusFor can mark it failed if a reply
        /// goes out mid-stage.
        /// </summary>
        private T Measure<T>(string name,Func<T> action) {
            Stopwatch watch=Stopwatch.StartNew(); bool success=false;
            lock(statusLock) { if(startup!=null) { startupStage=name; startupStageTimer=watch; } }
            try { T value=action(); success=value is bool?(bool)(object)value:value is int?(int)(object)value==0:true; return value; }
            finally { lock(statusLock) { if(startup!=null) { startup[name]=new Dictionary<string,object>{{"status",success?"success":"failed"},{"durationMs",watch.ElapsedMilliseconds},{"success",success}}; startupStage=null; startupStageTimer=null; } } }
        }

        /// <summary>
        /// StopCoreLocked expects installationStateGate to be held; this wrapper takes it.
        /// </summary>
        private void StopCore() { lock(installationStateGate) StopCoreLocked(); }
        /// <summary>
        /// With a client present: unsubscribes logging (failure only logged), calls the native
        /// stop, clears the client flags even on a non-zero code while marking the core uncertain,
        /// and frees the configuration strings. If a native call throws, the core is marked
        /// uncertain, cleanup records resourcesReleased as !clientCreated, and the exception
        /// propagates. The finally always clears ready and deletes the running marker.
        /// </summary>
        private void StopCoreLocked() {
            appliedBypass=null;
            Stopwatch watch=Stopwatch.StartNew(); int? nativeCode=null; string error="";
            try {
                if(clientCreated) {
                    try { try { RalneBexNative.UnsubscribeLog(); } catch(Exception exception){Diagnostic("kernel-log-unsubscribe-failed:"+exception.Message);} int code=RalneBexNative.StopCore(); nativeCode=code; if(code!=0) error=RalneBexNative.LastError(); clientCreated=false; coreStarted=false; if(code!=0) installationCoreUncertain=true; foreach(IntPtr pointer in configurationPointers) if(pointer!=IntPtr.Zero) Marshal.FreeHGlobal(pointer); configurationPointers.Clear(); if(code!=0) Diagnostic("stop code="+code+": "+error); }
                    catch { installationCoreUncertain=true; throw; }
                }
                cleanup=new Dictionary<string,object>{{"resourcesReleased",true},{"nativeCode",nativeCode},{"durationMs",watch.ElapsedMilliseconds},{"error",NativeLogSanitizer.StatusDetail(error)}};
                // Also covers the path with no client, so coreStarted cannot stay set on its own.
                if(!clientCreated) coreStarted=false;
                Diagnostic("core-cleanup:resourcesReleased=true nativeCode="+nativeCode);
            } catch(Exception exception) {
                cleanup=new Dictionary<string,object>{{"resourcesReleased",!clientCreated},{"nativeCode",nativeCode},{"durationMs",watch.ElapsedMilliseconds},{"error",NativeLogSanitizer.StatusDetail(exception.Message)}};
                Diagnostic("core-cleanup:resourcesReleased="+!clientCreated+" error="+exception.Message);
                throw;
            } finally { ready=false; try{Delete("ralnebex.running");}catch { installationCoreUncertain=true; throw; } }
        }
        /// <summary>
        /// Stop errors are only logged here, so cleanup paths keep going.
        /// </summary>
        private void ResetAfterFailure() { try { StopCore(); } catch (Exception exception) { Diagnostic("cleanup exception:"+exception.Message); } }
        /// <summary>
        /// The field is cleared before the handles are disposed in reverse, so a second call finds
        /// nothing to release.
        /// </summary>
        private void ReleaseLibraryPins() { List<SafeFileHandle> pins=libraryPins; libraryPins=null; if(pins!=null)for(int index=pins.Count-1;index>=0;index--)pins[index].Dispose(); }
        // Pin every trusted parent before DLL verification.
        private List<SafeFileHandle> PinLibrary(string dll) {
            // Ancestors of codeDir are opened root-first, then the DLL itself must validate as a
            // regular file with a single link whose final path matches. Every handle stays open in
            // libraryPins until released.
            List<SafeFileHandle> pins=new List<SafeFileHandle>();
            try {
                Stack<string> ancestors=new Stack<string>();
                for(DirectoryInfo directory=new DirectoryInfo(codeDir);directory!=null;directory=directory.Parent)ancestors.Push(directory.FullName);
                foreach(string directory in ancestors) {
                    SafeFileHandle guard=CreateFile(directory,0x80,3,IntPtr.Zero,3,0x02000000|0x00200000,IntPtr.Zero);
                    pins.Add(guard); ValidateReadHandle(guard,directory,true);
                }
                SafeFileHandle file=OpenReadLeaf(dll); pins.Add(file); ValidateReadHandle(file,dll,false); return pins;
            }
            catch { for(int index=pins.Count-1;index>=0;index--) pins[index].Dispose(); throw; }
        }
        /// <summary>
        /// Only codeDir\libarknet.dll is accepted, compared as a full path ignoring case. Pins are
        /// acquired once and reused; if trusted resolution fails before a load, the pins are
        /// released so a later attempt starts again.
        /// </summary>
        private string VerifyLibrary(string requested) {
            string expected=Path.Combine(codeDir,"libarknet.dll");
            if(!String.Equals(Path.GetFullPath(requested),expected,StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_LIBRARY_PATH");
            if(libraryPins==null)libraryPins=PinLibrary(expected);
            try { return ArkTunNativeSecurity.ResolveTrustedLibrary(requested,codeDir); }
            catch { if(!loaded) ReleaseLibraryPins(); throw; }
        }
        /// <summary>
        /// Returns true once loaded. It refuses to run without pins, so only a DLL that
        /// VerifyLibrary pinned is loaded. The DLL search is restricted and codeDir added before
        /// LoadLibraryEx; on failure the Win32 code and message go into loadError and the result is
        /// false.
        /// </summary>
        private bool LoadValidatedLibrary(string dll) {
            if(loaded) return true;
            if(libraryPins==null) throw new IOException("TUN_UNTRUSTED_LIBRARY_IDENTITY");
            if(!RalneBexNative.SetDefaultDllDirectories(0x1000|0x400))
                throw new IOException("TUN_UNTRUSTED_DLL_SEARCH");
            if(RalneBexNative.AddDllDirectory(codeDir)==IntPtr.Zero) throw new IOException("TUN_UNTRUSTED_DLL_DIRECTORY");
            if(RalneBexNative.LoadLibraryEx(dll,IntPtr.Zero,0x800|0x400|0x100)==IntPtr.Zero) { int error=Marshal.GetLastWin32Error(); loadError="DLL_LOAD_FAILED:"+error+"|"+new System.ComponentModel.Win32Exception(error).Message; return false; }
            loaded=true;
            return true;
        }
        /// <summary>
        /// True while a core is loaded or either marker file exists; an existing marker is also
        /// passed through AssertNoReparse. Errors other than not-found propagate.
        /// </summary>
        private bool WarmBlocked() {
            if(ready||clientCreated)return true;
            foreach(string name in new[]{"host.protect","ralnebex.running"}) { string path=PathFor(name); try { File.GetAttributes(path); ArkTunNativeSecurity.AssertNoReparse(path); return true; } catch(FileNotFoundException){continue;} catch(DirectoryNotFoundException){continue;} }
            return false;
        }
        /// <summary>
        /// Records duration and success for a warm-up stage; a result that is not bool counts as
        /// success unless the action throws.
        /// </summary>
        private T MeasureWarm<T>(Dictionary<string,object> stages,string name,Func<T> action){
            Stopwatch watch=Stopwatch.StartNew(); bool success=false;
            try { T value=action(); success=!(value is bool)||(bool)(object)value; return value; }
            finally { stages[name]=new Dictionary<string,object>{{"durationMs",watch.ElapsedMilliseconds},{"success",success}}; }
        }
        /// <summary>
        /// Checks for a block before and after taking the deployment lock with no wait; a null lock
        /// counts as busy and the result is deferred. It then arms the 10 s deadline and verifies,
        /// checks again, and loads, so a start or protect that began meanwhile defers the load. No
        /// native client is created here.
        /// </summary>
        private string WarmDllResult(Dictionary<string,object> stages) {
            if(WarmBlocked()) return "OK|DEFERRED";
            using(IDisposable deployment=ArkTunNativeDeployment.AcquireDeploymentLock(0)) {
                if(deployment==null||WarmBlocked())return "OK|DEFERRED";
                // ArmIdleWarm changes this command's timer, so a deadline is required. Once armed,
                // a timeout makes the process exit instead of only failing the reply.
                if(activeCommand==null)throw new IOException("TUN_COMMAND_CONTEXT_REQUIRED");
                activeCommand.ArmIdleWarm();
                string dll=MeasureWarm(stages,"fullVerification",delegate{return VerifyLibrary(Path.Combine(codeDir,"libarknet.dll"));});
                if(WarmBlocked())return "OK|DEFERRED";
                if(!MeasureWarm(stages,"dllLoad",delegate{return LoadValidatedLibrary(dll);})) throw new IOException("TUN_DLL_LOAD_FAILED");
                return "OK|WARMED";
            }
        }

        /// <summary>
        /// Maps the response to warmed, deferred or failed, writes host.warmup.json on a
        /// best-effort basis, then publishes the status. Pins are released unless the load
        /// succeeded.
        /// </summary>
        private void WarmDll() {
            Stopwatch watch=Stopwatch.StartNew(); Dictionary<string,object> stages=new Dictionary<string,object>(); string response="ERROR|TUN_DLL_WARMUP_FAILED";
            try { response=WarmDllResult(stages);} catch(Exception exception) { Diagnostic("dll-warmup-failed:"+exception.Message); }
            finally { if(!loaded) ReleaseLibraryPins(); }
            string observed=response=="OK|WARMED"?"warmed":response=="OK|DEFERRED"?"deferred":"failed";
            try { Write("host.warmup.json",json.Serialize(new Dictionary<string,object>{{"requestId",request},{"hostPid",Process.GetCurrentProcess().Id},{"result",observed},{"success",observed=="warmed"},{"durationMs",watch.ElapsedMilliseconds},{"stages",stages}})); } catch {}
            WriteStatus(response);
        }
        /// <summary>
        /// Returns true at once when ready. loadError is set before each failure point. The native
        /// strings are registered in configurationPointers before NewConfig, and clientCreated is
        /// set before it too, so a failed init's ResetAfterFailure calls the native stop and frees
        /// them. A failed log subscription is not fatal.
        /// </summary>
        private bool InitializeValidatedLibrary(string dll) {
            if(ready) return true;
            loadError="DLL_NOT_FOUND";
            if(!File.Exists(dll)) return false;
            if(!Measure("dllLoad",delegate{return LoadValidatedLibrary(dll);})) return false;
            SingConfig cfg=default(SingConfig); cfg.data_path=RalneBexNative.AllocUtf8(stateDir); cfg.log_level=RalneBexNative.AllocUtf8("info");
            configurationPointers.Add(cfg.data_path); configurationPointers.Add(cfg.log_level);
            // TLS checking is relaxed only when host.tls_insecure holds exactly "1" after
            // trimming.
            cfg.log_max_size=2; cfg.log_max_backups=3; cfg.log_enabled=0; cfg.tls_insecure=ReadOptional("host.tls_insecure")=="1"?1:0;
            try {
                clientCreated=true; int code=Measure("clientInit",delegate{return RalneBexNative.NewConfig(ref cfg);});
                if(code!=0) { loadError="INIT_FAILED:"+code+"|"+RalneBexNative.LastError(); ResetAfterFailure(); return false; }
            } catch(Exception exception) { loadError="INIT_FAILED:|"+exception.Message; ResetAfterFailure(); return false; }
            try { RalneBexNative.SubscribeLog(Path.Combine(stateDir,"ralnebex-callback.log"),PathFor("host.log_enabled")); }
            catch(Exception exception) { Diagnostic("kernel log subscription failed:"+exception.Message); }
            ready=true;
            return true;
        }

        /// <summary>
        /// Zero publishes OK. Otherwise the native LastError text is used, or the code itself when
        /// that text is blank, and the optional reset runs before the reply. For example, result 5
        /// with an empty error gives "ERROR|SING:5|5".
        /// </summary>
        private void NativeResult(int result, bool reset) {
            if (result==0) WriteStatus("OK");
            else {
                string detail=RalneBexNative.LastError(); if(String.IsNullOrWhiteSpace(detail)) detail=result.ToString();
                Diagnostic("native-command-failed:SING:"+result+"|"+detail);
                if (reset) ResetAfterFailure();
                WriteStatus("ERROR|SING:"+result+"|"+detail);
            }
        }

        /// <summary>
        /// START opens metric collection before the lock checks, so even a busy reply writes
        /// host.startup.json. For commands that need the deployment lock, coreMutationPending stays
        /// set for the whole attempt so probes see pending work; the lock is tried with zero wait,
        /// and an exception or null gives TUN_DEPLOYMENT_BUSY. Every command then runs under
        /// installationStateGate.
        /// </summary>
        private void Execute(string command) {
            RefreshDiagnosticSetting();
            if(activeCommand!=null) activeCommand.Trace("received","");
            if(command.StartsWith("START|",StringComparison.Ordinal)) BeginStartup();
            if(RequiresDeploymentLock(command)) {
                coreMutationPending=true;
                try {
                    IDisposable deployment;
                    try { deployment=ArkTunNativeDeployment.AcquireDeploymentLock(0); } catch(Exception) { WriteStatus("ERROR|TUN_DEPLOYMENT_BUSY"); return; }
                    using(deployment) {
                        if(deployment==null){WriteStatus("ERROR|TUN_DEPLOYMENT_BUSY");return;}
                        lock(installationStateGate){ExecuteCore(command);}
                    }
                } finally { coreMutationPending=false; }
                return;
            }
            lock(installationStateGate) { ExecuteCore(command); }
        }

        /// <summary>
        /// COMMIT and ROLLBACK are handled before the pending-disable check so they can finish the
        /// disable. While one is pending, lock-requiring commands and WARM_DLL are refused with
        /// commandBusy, while read-only commands still run. An unknown non-empty command gets
        /// BAD_COMMAND, and an empty one gets no reply.
        /// </summary>
        private void ExecuteCore(string command) {
            if(command.StartsWith("COMMIT_CONFLICT_TUN|",StringComparison.Ordinal)) { FinishConflictDisable(command,true); return; }
            if(command.StartsWith("ROLLBACK_CONFLICT_TUN|",StringComparison.Ordinal)) { FinishConflictDisable(command,false); return; }
            if(pendingConflictDisable!=null && (RequiresDeploymentLock(command)||command=="WARM_DLL")) { WriteStatus("ERROR|CONFLICT_TUN|commandBusy||"); return; }
            if (command=="CORE_STATE") { WriteStatus(CoreStateStatus()); return; }
            if (command=="WARM_DLL") { WarmDll(); return; }
            // Any suffix after "STOP|" is ignored. A failed stop is reported with its message, and
            // a publication failure is rethrown.
            if (command=="STOP"||command.StartsWith("STOP|",StringComparison.Ordinal)) { try{ StopCore(); WriteStatus("OK"); } catch(StatusPublicationException){throw;} catch(Exception exception){ WriteStatus("ERROR|STOP_FAILED:"+exception.Message); } return; }
            // Accepts REPAIR_TUN|id|names or REPAIR_TUN|id|names|SAFE, where id is digits only.
            // SAFE is refused while the core is started, uncertain or protected. Both replies
            // carry the id, and Repair returning false becomes TUN_RESIDUE_ACTIVE_ROUTE. Any other
            // exception gives REPAIR_FAILED with the id.
            if(command.StartsWith("REPAIR_TUN|",StringComparison.Ordinal)) {
                string[] fields=command.Split('|'); string id=fields.Length>1?fields[1]:"";
                bool safe=fields.Length==4 && fields[3]=="SAFE";
                try {
                    if((fields.Length!=3 && !safe) || !Regex.IsMatch(id,"^[0-9]+$")) throw new IOException("BAD_COMMAND");
                    if(safe) {
                        if(coreStarted||installationCoreUncertain||Exists("host.protect")) throw new IOException("TUN_RESIDUE_BUSY");
                    }
                    bool active=ArkTunNativeAdapters.Repair(fields[2].Split(','),safe);
                    WriteStatus((active?"OK|":"ERROR|TUN_RESIDUE_ACTIVE_ROUTE|")+id);
                } catch(StatusPublicationException){throw;}
                catch{WriteStatus("ERROR|REPAIR_FAILED|"+id);}
                return;
            }
            bool beginConflict=command.StartsWith("BEGIN_CONFLICT_TUN|",StringComparison.Ordinal);
            // Refused while the core is started, uncertain or protected.
            // DISABLE_CONFLICT_TUN|lease|names acts at once; BEGIN_CONFLICT_TUN|lease|token|names
            // needs a fresh non-empty token. A BEGIN that disabled adapters becomes pending and
            // replies OK|PENDING; one that disabled nothing or failed is recorded as completed at
            // once, so a later COMMIT or ROLLBACK replays it.
            if(beginConflict || command.StartsWith("DISABLE_CONFLICT_TUN|",StringComparison.Ordinal)) {
                if(coreStarted||installationCoreUncertain||Exists("host.protect")) { WriteStatus("ERROR|CONFLICT_TUN|stateChanged||"); return; }
                // The split limit keeps the comma-separated adapter list whole as the last field.
                string[] fields=command.Split(new[]{'|'},beginConflict?4:3); long lease; Guid token=Guid.Empty;
                if(fields.Length!=(beginConflict?4:3)||!Int64.TryParse(fields[1],out lease)||(beginConflict&&(!Guid.TryParseExact(fields[2],"N",out token)||token==Guid.Empty||token==completedConflictToken))) { WriteStatus("ERROR|CONFLICT_TUN|invalidTarget||"); return; }
                List<ArkTunNativeAdapters.DisabledAdapter> disabled;
                string disableResult=ArkTunNativeAdapters.DisableConflicts(fields[fields.Length-1].Split(','),lease,beginConflict,out disabled);
                if(beginConflict&&disableResult=="OK"&&disabled.Count>0) {
                    pendingConflictDisable=new PendingConflictDisable(token,disabled);
                    Diagnostic("conflict-tun:pending count="+disabled.Count);
                    disableResult="OK|PENDING";
                } else if(beginConflict) {
                    completedConflictToken=token; completedConflictOutcome=disableResult.StartsWith("ERROR|CONFLICT_TUN|rollbackFailed|",StringComparison.Ordinal)?"rollbackFailed":"rolledBack";
                }
                WriteStatus(disableResult);
                return;
            }
            if(command=="LOGS") { WriteStatus("OK"); return; }
            if (command.StartsWith("START|",StringComparison.Ordinal)) { Start(command); return; }
            // The payload is decoded before the readiness check, so malformed input gets
            // BAD_COMMAND even with no core. Identical content on a started core skips the native
            // call. appliedBypass is cleared before the call and set again only after success on a
            // started, certain core. A missing native export gives BYPASS_UNSUPPORTED.
            if(command.StartsWith("BYPASS|",StringComparison.Ordinal)) {
                string content;
                try { content=DecodeBypass(command.Substring(7)); } catch { WriteStatus("ERROR|BAD_COMMAND"); return; }
                if(!ready) { DiagnosticCoreState("not-started","BYPASS"); WriteStatus("ERROR|NOT_STARTED"); return; }
                if(coreStarted && !installationCoreUncertain && String.Equals(appliedBypass,content,StringComparison.Ordinal)) { activeCommand.Trace("native-skipped","already-applied"); WriteStatus("OK"); return; }
                appliedBypass=null;
                try {
                    activeCommand.Trace("native-enter","");
                    int result;
                    try { result=RalneBexNative.UpdateBypass(content); }
                    catch { activeCommand.Trace("native-return","exception"); throw; }
                    activeCommand.Trace("native-return",result==0?"ok":"error");
                    if(result==0 && coreStarted && !installationCoreUncertain) appliedBypass=content;
                    NativeResult(result,false);
                } catch(EntryPointNotFoundException) { WriteStatus("ERROR|BYPASS_UNSUPPORTED"); }
                catch(StatusPublicationException){throw;}
                catch(Exception exception){WriteStatus("ERROR|BYPASS_FAILED:"+NativeLogSanitizer.StatusDetail(exception.Message));}
                return;
            }
            // PROBE|timeout|url: the timeout must be 1 to 10000 ms and the URL an absolute http or
            // https URL with a host and no '|', CR or LF. Native 0 gives OK|PROBE_204, -1 gives
            // PROBE_FAILED, and other codes give PROBE_UNAVAILABLE, the errors carrying the SING
            // code and detail, for example "ERROR|PROBE_UNAVAILABLE|SING:2|text".
            if(command.StartsWith("PROBE|",StringComparison.Ordinal)) {
                string[] fields=command.Split(new[]{'|'},3); int timeout; Uri target;
                if(fields.Length!=3 || !Int32.TryParse(fields[1],out timeout) || timeout<=0 || timeout>WarmupTimeoutMs || !Uri.TryCreate(fields[2],UriKind.Absolute,out target) || (target.Scheme!=Uri.UriSchemeHttp && target.Scheme!=Uri.UriSchemeHttps) || String.IsNullOrEmpty(target.Host) || fields[2].IndexOfAny(new[]{'|','\r','\n'})>=0) {
                    WriteStatus("ERROR|BAD_COMMAND"); return;
                }
                if(!ready) { WriteStatus("ERROR|NOT_STARTED"); return; }
                try {
                    int result=RalneBexNative.Probe(fields[2],timeout);
                    string detail=result==0?"":NativeLogSanitizer.StatusDetail(RalneBexNative.LastError());
                    WriteStatus(result==0?"OK|PROBE_204":(result==-1?"ERROR|PROBE_FAILED":"ERROR|PROBE_UNAVAILABLE")+"|SING:"+result+"|"+detail);
                } catch(EntryPointNotFoundException) { WriteStatus("ERROR|PROBE_UNSUPPORTED"); }
                catch(StatusPublicationException){throw;}
                catch(Exception exception) { string detail=NativeLogSanitizer.StatusDetail(exception.Message); Diagnostic("probe-unavailable:"+detail); WriteStatus("ERROR|PROBE_UNAVAILABLE|EXCEPTION|"+detail); }
                return;
            }
            // Every command here needs a ready core. PROTECT, MODE and NODE mutate it: they clear
            // appliedBypass and reset the core after a native failure or exception. TRAFFIC and
            // URLTEST only report native errors. Any exception is answered with START_FAILED and
            // its message.
            if (command=="PROTECT" || command.StartsWith("MODE|",StringComparison.Ordinal) || command.StartsWith("NODE|",StringComparison.Ordinal) || command=="TRAFFIC" || command=="URLTEST" || command.StartsWith("URLTEST|",StringComparison.Ordinal)) {
                if (!ready) { if(command=="PROTECT") DiagnosticCoreState("not-started","PROTECT"); WriteStatus("ERROR|NOT_STARTED"); return; }
                bool mutated=command=="PROTECT" || command.StartsWith("MODE|",StringComparison.Ordinal) || command.StartsWith("NODE|",StringComparison.Ordinal);
                if(mutated) appliedBypass=null;
                try {
                    if (command=="PROTECT") NativeResult(RalneBexNative.SwitchProtect(),true);
                    else if (command.StartsWith("MODE|",StringComparison.Ordinal)) NativeResult(RalneBexNative.SwitchMode(command.Substring(5).Trim()),true);
                    else if (command.StartsWith("NODE|",StringComparison.Ordinal)) {
                        // The node file must be workDir\switch-node.json. Its fields are passed as
                        // invariant strings, and server_port must parse as 1 to 65535.
                        string configPath=ConfigurationPath(command.Substring(5).Trim(),"switch-node.json");
                        if(!File.Exists(configPath)) { WriteStatus("ERROR|CONFIG_NOT_FOUND"); return; }
                        Dictionary<string,object> node;
                        try { node=Object(json.DeserializeObject(RuntimeRead(configPath,1048576))); }
                        catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); }
                        int port=0; if(!Int32.TryParse(Text(node,"server_port"),out port) || port<1 || port>65535) throw new IOException("BAD_COMMAND");
                        NativeResult(RalneBexNative.SwitchNode(Text(node,"proxy_type"),Text(node,"server_host"),Text(node,"server_domain"),port,Text(node,"security"),Text(node,"password"),Text(node,"reality_server_name"),Text(node,"reality_public_key"),Text(node,"reality_short_id"),Text(node,"mode"),Text(node,"tls_server_name"),Text(node,"node_list")),true);
                    }
                    else if (command=="TRAFFIC") { long up, down; int result=RalneBexNative.ReadTraffic(out up, out down); if(result!=0) NativeResult(result,false); else WriteStatus("OK|"+up+"|"+down); }
                    else { long latency; int result=RalneBexNative.UrlTest(command.Length>7?command.Substring(8).Trim():"",out latency); if(result!=0) NativeResult(result,false); else WriteStatus("OK|"+latency); }
                } catch (StatusPublicationException) { throw; } catch (Exception exception) { Diagnostic("native-command-failed:"+exception.Message); if (mutated) ResetAfterFailure(); WriteStatus("ERROR|START_FAILED:"+exception.Message); }
                return;
            }
            if (command.Length>0) WriteStatus("ERROR|BAD_COMMAND");
        }

        /// <summary>
        /// Resets metrics for this request and marks every stage notExecuted, so the JSON shows
        /// which stages never ran. cleanup is cleared, so only a stop during this start is
        /// reported.
        /// </summary>
        private void BeginStartup() { lock(statusLock) { startupTimer=Stopwatch.StartNew(); startupRequest=request; startupStage=null; startupStageTimer=null; startup=new Dictionary<string,object>(); cleanup=null; foreach(string name in new[]{"commandValidation","fullVerification","configurationPath","priorCoreStop","dllLoad","clientInit","configurationRead","coreStart","runningPublication"}) startup[name]=new Dictionary<string,object>{{"status","notExecuted"}}; } }
        /// <summary>
        /// Pins are released after the attempt unless the DLL ended up loaded.
        /// </summary>
        private void Start(string command) { try { StartCore(command); } finally { if(!loaded) ReleaseLibraryPins(); } }
        /// <summary>
        /// Expects START|dll|config with an optional base64 bypass and an optional 0 or 1 flag.
        /// Each stage replies and returns on failure. The prior stop removes any existing core, and
        /// the bypass is applied before StartJson. coreStarted is set only after StartJson returns
        /// 0, followed by the running marker and the OK reply.
        /// </summary>
        private void StartCore(string command) {
            string[] parts;
            try {
                parts=Measure("commandValidation",delegate{
                string[] split=command.Split('|'); if(split.Length<3 || split.Length>5) throw new IOException("BAD_COMMAND");
                // The bypass is decoded here only to validate it; it is decoded again when
                // applied.
                if(split.Length>=4) DecodeBypass(split[3]); if(split.Length==5 && split[4]!="0" && split[4]!="1") throw new IOException("BAD_COMMAND"); return split;});
            } catch(Exception exception){WriteStatus("ERROR|"+exception.Message);return;}
            string dll; string config;
            try {
                dll=Measure("fullVerification",delegate{return VerifyLibrary(parts[1]);});
                config=Measure("configurationPath",delegate {string path=ConfigurationPath(parts[2],"config.json"); if(!File.Exists(path)) throw new IOException("CONFIG_NOT_FOUND"); return path;});
            } catch(Exception exception) { WriteStatus("ERROR|"+exception.Message); return; }
            try { Measure("priorCoreStop",delegate{StopCore(); return 0;}); }
            catch(Exception exception) { WriteStatus("ERROR|STOP_FAILED:"+exception.Message); return; }
            try {
                if(!InitializeValidatedLibrary(dll)) { Diagnostic("native-init-failed:"+loadError); WriteStatus("ERROR|"+loadError); return; }
                string safe=Measure("configurationRead",delegate{return SafeConfiguration(RuntimeRead(config,16*1024*1024),stateDir);});
                if(parts.Length>=4) {
                    try {
                        int bypassResult=RalneBexNative.UpdateBypass(DecodeBypass(parts[3])); if(bypassResult!=0) { NativeResult(bypassResult,true); return; }
                    } catch(EntryPointNotFoundException) {
                        // Without the native export, a missing bypass is fatal only when the flag
                        // is "1" or the configuration contains the string "bypass-list"; otherwise
                        // the start continues without it.
                        if((parts.Length==5 && parts[4]=="1") || safe.IndexOf("\"bypass-list\"",StringComparison.Ordinal)>=0) { ResetAfterFailure(); WriteStatus("ERROR|BYPASS_UNSUPPORTED"); return; }
                    }
                }
                int code=Measure("coreStart",delegate{return RalneBexNative.StartJson(ArkTunStartupImplementation.ArkTunStartupProfile.Prepare(safe,stateDir,configurationPointers));});
                if(code!=0) { NativeResult(code,true); return; } coreStarted=true;
                Measure("runningPublication",delegate{Write("ralnebex.running","1"); return 0;}); WriteStatus("OK"); DiagnosticCoreState("start-completed","START");
            } catch(StatusPublicationException){throw;} catch(Exception exception) { Diagnostic("native-start-failed:"+exception.Message); ResetAfterFailure(); WriteStatus("ERROR|START_FAILED:"+exception.Message); }
        }
        /// <summary>
        /// The path must be rooted with no ':' at index 2 or later, and its full form must equal
        /// workDir plus expectedName ignoring case; for START only workDir\config.json passes. The
        /// work directory and the file both go through AssertNoReparse.
        /// </summary>
        private string ConfigurationPath(string requested,string expectedName) {
            ArkTunNativeSecurity.AssertNoReparse(workDir);
            if(String.IsNullOrEmpty(requested)||!Path.IsPathRooted(requested)||requested.IndexOf(':',2)>=0) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
            string full=Path.GetFullPath(requested);
            if(!String.Equals(full,PathFor(expectedName),StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH");
            ArkTunNativeSecurity.AssertNoReparse(full); return full;
        }
        /// <summary>
        /// Base64 decoding, at most 512 KiB, strict UTF-8 (invalid bytes throw) and no NUL
        /// characters; every failure is an exception that callers turn into BAD_COMMAND.
        /// </summary>
        private static string DecodeBypass(string encoded) {
            byte[] bytes=Convert.FromBase64String(encoded);
            if(bytes.Length>512*1024) throw new IOException("BAD_COMMAND");
            string value=new UTF8Encoding(false,true).GetString(bytes);
            if(value.IndexOf('\0')>=0) throw new IOException("BAD_COMMAND");
            return value;
        }
        /// <summary>
        /// Any JSON value other than an object, such as an array or a string, is rejected.
        /// </summary>
        private static Dictionary<string,object> Object(object value) { Dictionary<string,object> result=value as Dictionary<string,object>; if(!(value is Dictionary<string,object>)) throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); return result; }
        /// <summary>
        /// A missing or null member gives an empty string; numbers are formatted invariantly, so
        /// 443 becomes "443".
        /// </summary>
        private static string Text(Dictionary<string,object> value,string name) { object result; if(!value.TryGetValue(name,out result)||result==null)return ""; return Convert.ToString(result,System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// The state directory must be rooted. The document is parsed and walked by
        /// VisitConfiguration, which rewrites or rejects fields. Log settings are then forced when
        /// a log grant is required, and experimental.cache_file.path is set to state\cache.db even
        /// when absent. The rewritten JSON is returned.
        /// </summary>
        public static string SafeConfiguration(string source,string state) {
            if(String.IsNullOrWhiteSpace(state)||!Path.IsPathRooted(state)) throw new IOException("TUN_UNTRUSTED_CONFIG_STATE");
            JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=16*1024*1024,RecursionLimit=100}; Dictionary<string,object> root;
            try { root=Object(serializer.DeserializeObject(source)); } catch { throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); }
            // Accept any entire-safe document by default and reject only documented
            // host-lifecycle fields (plus path-shaped expansion). sing-box owns the
            // semantics of every ordinary protocol, transport, TLS, and DNS field.
            VisitConfiguration(root,"",state);
            // When required, log is created if missing and forced on at info level; an existing
            // log that is not an object is rejected by Object.
            object container; if(ArkTunRuntimeIO.RequiresLogGrant){ if(!root.TryGetValue("log",out container)){container=new Dictionary<string,object>();root["log"]=container;} Dictionary<string,object> log=Object(container); log["disabled"]=false; log["level"]="info"; }
            if(!root.TryGetValue("experimental",out container)){container=new Dictionary<string,object>();root["experimental"]=container;}
            Dictionary<string,object> experimental=Object(container);
            if(!experimental.TryGetValue("cache_file",out container)){container=new Dictionary<string,object>();experimental["cache_file"]=container;}
            Object(container)["path"]=Path.Combine(state,"cache.db");
            return serializer.Serialize(root);
        }
        /// <summary>
        /// Locations are lower-case dot paths with "[]" for array elements, such as
        /// route.rule_set[].path. Scalars pass unchanged. Matched keys are rewritten, removed, kept
        /// or checked and are not descended into; a rejected key throws with its location, and
        /// every other member is visited recursively.
        /// </summary>
        private static void VisitConfiguration(object value,string location,string state) {
            if(value==null||value is string||value is ValueType)return;
            Dictionary<string,object> members=value as Dictionary<string,object>;
            // Arrays from the serializer are walked as enumerables; any other non-object value is
            // rejected.
            if(members==null){ System.Collections.IEnumerable items=value as System.Collections.IEnumerable; if(value is string||!(value is System.Collections.IEnumerable))throw new IOException("TUN_UNTRUSTED_CONFIG_JSON"); foreach(object item in items)VisitConfiguration(item,location+"[]",state);return;}
            // Matches a whole key or an underscore-prefixed suffix: "path", "download_path" and
            // "outputs" match, "xpath" does not.
            Regex expansion=new Regex("(^|_)(path|paths|directory|directories|output|outputs)$");
            // Keys are copied first because the loop removes or replaces entries.
            foreach(string name in new List<string>(members.Keys)){
                string norm=name.ToLowerInvariant(); string path=location.Length==0?norm:location+"."+norm;
                if(path=="experimental.cache_file.path"){members[name]=Path.Combine(state,"cache.db");continue;}
                if(path=="log.output"){members.Remove(name);continue;}
                // A rule-set path must be a string; the bypass-list rule set is pointed at
                // state\bypass.json, and other rule-set paths are kept.
                if(path=="route.rule_set[].path"){if(!(members[name] is string))throw new IOException("TUN_UNTRUSTED_CONFIG_PATH"); if(Text(members,"tag")=="bypass-list"){members[name]=Path.Combine(state,"bypass.json");continue;} continue;}
                if(Regex.IsMatch(path,@"^route\.rules\[\](\.rules\[\])*\.(process_path|process_path_regex)$")||path=="outbounds[].transport.path"||path=="inbounds[].transport.path") continue;
                if(path=="dns.servers[].path") {
                    string relative=members[name] as string; string type=Text(members,"type");
                    // Only https and h3 servers may carry a path. It must be a string, either
                    // empty or starting with a single '/' and free of backslashes, control
                    // characters, spaces, DEL, ':' and '#': "/dns-query" passes, "//x" and "/a b"
                    // fail.
                    if((type!="https"&&type!="h3")||relative==null||(relative.Length!=0&&(!relative.StartsWith("/",StringComparison.Ordinal)||relative.StartsWith("//",StringComparison.Ordinal)||Regex.IsMatch(relative,@"[\\\x00-\x20\x7F:#]")))) throw new IOException("TUN_UNTRUSTED_CONFIG_PATH:"+path);
                    continue;
                }
                if(expansion.IsMatch(norm)||Array.IndexOf(new[]{"external_ui","external_ui_download_url","command","executable","script","plugin","plugin_opts","acme"},norm)>=0)throw new IOException("TUN_UNTRUSTED_CONFIG_PATH:"+path);
                VisitConfiguration(members[name],path,state);
            }
        }
        /// <summary>
        /// An invalid handle raises FileNotFoundException for error 2 and Win32Exception otherwise.
        /// The 0x400 attribute, a link count other than 1 on a file, and a 0x10 bit that disagrees
        /// with the directory argument are rejected. The final path, with a \\?\ or \\?\UNC\ prefix
        /// stripped, must equal the expected path ignoring case and trailing backslashes.
        /// </summary>
        private static void ValidateReadHandle(SafeFileHandle handle,string expected,bool directory) {
            if(handle.IsInvalid) { int error=Marshal.GetLastWin32Error(); if(error==2) throw new FileNotFoundException("CONFIG_NOT_FOUND",expected); throw new System.ComponentModel.Win32Exception(error); }
            FileInformation information; if(!GetFileInformationByHandle(handle,out information)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            if((information.Attributes&0x400)!=0||(!directory&&information.Links!=1)) throw new IOException("TUN_UNTRUSTED_RUNTIME_LINK");
            if(((information.Attributes&0x10)!=0)!=directory) throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
            StringBuilder final=new StringBuilder(32768);
            // A result that fills the 32768-char buffer is rejected rather than retried with a
            // larger one.
            uint length=GetFinalPathNameByHandle(handle,final,(uint)final.Capacity,0); if(length==0||length>=final.Capacity) throw new IOException("TUN_UNTRUSTED_RUNTIME_HANDLE");
            string canonical=final.ToString(); if(canonical.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)) canonical=@"\\"+canonical.Substring(8); else if(canonical.StartsWith(@"\\?\",StringComparison.Ordinal)) canonical=canonical.Substring(4);
            if(!String.Equals(canonical.TrimEnd('\\'),expected.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        }
        /// <summary>
        /// Only files directly inside workDir are read. Every ancestor from workDir up to the root
        /// stays opened and validated while the leaf is opened, validated, size-checked and read.
        /// An encrypted launch log returns empty, and text is decoded as strict UTF-8 with BOM
        /// detection. Guards are disposed in reverse.
        /// </summary>
        private string RuntimeRead(string path,int limit) {
            string full=Path.GetFullPath(path);
            if(!String.Equals(Path.GetDirectoryName(full),workDir,StringComparison.OrdinalIgnoreCase)) throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
            List<SafeFileHandle> guards=new List<SafeFileHandle>();
            try {
                for(DirectoryInfo directory=new DirectoryInfo(workDir);directory!=null;directory=directory.Parent) {
                    SafeFileHandle guard=CreateFile(directory.FullName,0x80,3,IntPtr.Zero,3,0x02000000|0x00200000,IntPtr.Zero);
                    guards.Add(guard); ValidateReadHandle(guard,directory.FullName,true);
                }
                using(SafeFileHandle leaf=OpenReadLeaf(full)) {
                    ValidateReadHandle(leaf,full,false);
                    using(FileStream stream=new FileStream(leaf,FileAccess.Read))
                    {
                        if(stream.Length>limit) throw new IOException("TUN_UNTRUSTED_RUNTIME_SIZE");
                        if(Path.GetFileName(full)=="host.launch.log" && ArkEncryptedLog.HasMagic(stream)) return "";
                        using(StreamReader reader=new StreamReader(stream,new UTF8Encoding(false,true),true)) return reader.ReadToEnd();
                    }
                }
            } finally { for(int index=guards.Count-1;index>=0;index--) guards[index].Dispose(); }
        }
        private static bool SharingConflict(int error) { return error==5 || error==32 || error==33; }
        /// <summary>
        /// False for a missing file or a sharing conflict, after OpenReadLeaf's own retries; other
        /// errors propagate to the caller.
        /// </summary>
        private bool TryReadCommand(string file,int limit,out string value) {
            value="";
            try { value=Read(file,limit); return true; }
            catch(FileNotFoundException) { return false; }
            catch(System.ComponentModel.Win32Exception exception) { if(!SharingConflict(exception.NativeErrorCode)) throw; return false; }
        }
        /// <summary>
        /// Tries up to 51 times, 5 ms apart, while the error is a sharing conflict. Not-found
        /// becomes FileNotFoundException, and other errors become Win32Exception.
        /// </summary>
        private static SafeFileHandle OpenReadLeaf(string path) {
            for(int attempt=0;;attempt++) {
                SafeFileHandle handle=CreateFile(path,0x80000000,1,IntPtr.Zero,3,0x00200000|0x80,IntPtr.Zero);
                if(!handle.IsInvalid) return handle;
                int error=Marshal.GetLastWin32Error(); handle.Dispose();
                if(error==2) throw new FileNotFoundException("CONFIG_NOT_FOUND",path);
                if(!SharingConflict(error)||attempt>=50) throw new System.ComponentModel.Win32Exception(error);
                Thread.Sleep(5);
            }
        }

        private sealed class PendingConflictDisable {
            /// <summary>
            /// Age starts at construction, so the lease is counted from the BEGIN command.
            /// </summary>
            public readonly Guid Token; public readonly Stopwatch Age=Stopwatch.StartNew();
            public readonly List<ArkTunNativeAdapters.DisabledAdapter> Adapters;
            public PendingConflictDisable(Guid token,List<ArkTunNativeAdapters.DisabledAdapter> adapters){Token=token;Adapters=adapters;}
        }
        /// <summary>
        /// Marks a failed reply write; handlers rethrow it, so it is logged in Run instead of
        /// triggering another reply.
        /// </summary>
        private sealed class StatusPublicationException : Exception {
            public StatusPublicationException(Exception cause):base("TUN_STATUS_PUBLICATION_FAILED",cause){}
        }
        /// <summary>
        /// A one-shot 90 s timer starts at construction. active, guarded by gate, lets only the
        /// first of Settle, Expired or Dispose act. On expiry: an armed warm-up replies without
        /// metrics, deletes host.lock and exits with 2; a read-only command gets a timeout reply
        /// only if it is still active; any other command replies with metrics, deletes both marker
        /// files and exits with 2.
        /// </summary>
        private sealed class CommandDeadline : IDisposable {
            private readonly Host host;
            private readonly string request;
            private readonly string verb;
            private readonly System.Threading.Timer timer;
            private bool idleWarm;
            public readonly bool ReadOnly;
            public volatile bool TimedOut;
            private readonly Stopwatch watch=Stopwatch.StartNew();
            private readonly object gate=new object();
            private bool active=true;
            public CommandDeadline(Host owner,string id,bool readOnly=false,string commandVerb="") {
                host=owner; request=id; ReadOnly=readOnly;verb=commandVerb;
                timer=new System.Threading.Timer(Expired,null,CommandTimeoutMs,-1);
            }
            public void Trace(string stage,string outcome="") { host.DiagnosticCommand(verb,request,stage,watch,outcome); }
            public bool Matches(string id) { return String.Equals(request,id,StringComparison.Ordinal); }
            /// <summary>
            /// The action runs and the deadline becomes inactive under the same lock, so a reply
            /// and its commit cannot interleave with the timeout.
            /// </summary>
            public void Settle(Action publishAndCommit) { lock(gate){if(!active)return; publishAndCommit(); active=false;} }
            /// <summary>
            /// Restarts the countdown at 10 s from now; throws if the deadline has already expired.
            /// </summary>
            public void ArmIdleWarm() { lock(gate){if(!active)throw new IOException("TUN_COMMAND_TIMEOUT");idleWarm=true;timer.Change(WarmupTimeoutMs,-1);} }
            private void Expired(object unused) {
                lock(gate) {
                    if(!active)return;
                    active=false; TimedOut=true; Trace("deadline","timeout");
                    if(idleWarm) {
                        try{host.WriteStatusFor("ERROR|COMMAND_TIMEOUT",request,false);}catch{}
                        try{host.Delete("host.lock");}catch{}
                        Environment.Exit(2);
                        return;
                    }
                }
                // The check runs under host.statusLock, so a timer that fires after Run has
                // cleared activeCommand publishes nothing.
                if(ReadOnly) { lock(host.statusLock) if(host.activeCommand==this) try{host.WriteStatusFor("ERROR|COMMAND_TIMEOUT",request,false);}catch{} return; }
                try { host.WriteStatusFor("ERROR|COMMAND_TIMEOUT",request,true); } catch {}
                try { host.Delete("ralnebex.running"); host.Delete("host.lock"); } catch {}
                Environment.Exit(2);
            }
            /// <summary>
            /// Marks the deadline inactive so a later callback returns early, then disposes the
            /// timer.
            /// </summary>
            public void Dispose(){lock(gate) active=false;timer.Dispose();}
        }
    }
}
