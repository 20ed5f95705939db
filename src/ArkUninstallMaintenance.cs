/*
 * Administrative maintenance for an installed application: it writes and removes the per-user
 * uninstall registry entry, stops or removes a service through ArkTunNativeDeployment, and ends
 * processes tied to the install directory. Each public method first calls Administrator. Register,
 * Unregister and StopProcesses then delegate to Core methods that take an IRegistry or
 * IProcessSystem, with UserRegistry and ProcessSystem as the Win32 and WMI implementations. SIDs,
 * directories, executable names and metadata are checked before anything changes. Sid, Full,
 * ValidateDirectory and ProductDirectory reject bad input with an IOException whose message is a
 * fixed code string. Process stopping builds a target set from a WMI snapshot, then reopens each
 * target by handle and checks its identity before any termination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public static class ArkUninstallMaintenance
{
    /// <summary>
    /// These are the only two subkey names under UninstallRoot that UserRegistry.Key accepts; the
    /// match is exact and case-sensitive.
    /// </summary>
    private const string CurrentKey = "ShadowAccelerator";
    private const string LegacyKey = "FangzhouARK";
    /// <summary>
    /// ProductDirectory requires this marker file next to the executable. It must be at most 128
    /// bytes and read exactly "1" after trimming.
    /// </summary>
    private const string StampName = "fangzhou.install.ok";
    /// <summary>
    /// ValidateExeName accepts only this exact name, compared ordinally. All built paths and
    /// uninstall commands use this constant rather than the caller's argument.
    /// </summary>
    private const string ExeName = "安心加速器.exe";
    private const string DisplayName = "安心加速器";
    private const string LegacyExeName = "ARK方舟.exe";
    private const string UninstallRoot = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
    /// <summary>
    /// MainName matches against this list case-insensitively. A matching target is opened without
    /// terminate access and makes StopProcessesCore fail if it is still running. WebViewDirectories
    /// also requires a folder name plus ".exe" to appear here.
    /// </summary>
    private static readonly string[] MainNames = new string[] {
        "安心加速器.exe",
        "ARK方舟.exe",
        "暗影加速器.exe",
        "SS测试.exe",
        "安心加速器.exe",
        "abc测试.exe",
        "ARK.exe",
        "flutter_ark.exe",
        "fangzhou_ark.exe",
        "shadow_accelerator.exe",
        "ark鏂硅垷.exe"
    };

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        ref Guid id,
        uint flags,
        IntPtr token,
        out IntPtr path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetWindowsDirectory(
        StringBuilder buffer,
        uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint id);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint id, out uint session);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
        IntPtr process,
        out System.Runtime.InteropServices.ComTypes.FILETIME created,
        out System.Runtime.InteropServices.ComTypes.FILETIME exited,
        out System.Runtime.InteropServices.ComTypes.FILETIME kernel,
        out System.Runtime.InteropServices.ComTypes.FILETIME user);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process,
        uint flags,
        StringBuilder image,
        ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr process, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);

    /// <summary>
    /// With CharSet.Unicode and no ExactSpelling, the marshaller resolves this to the W-suffixed
    /// shell32 export.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgv(string commandLine, out int count);

    /// <summary>
    /// Frees the single block returned by CommandLineToArgv; WebViewData calls it in a finally
    /// block.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Throws a Win32Exception carrying a fixed error code unless the current token is in the
    /// built-in Administrators role. Every public method calls it first, so a non-admin caller
    /// reads and changes nothing.
    /// </summary>
    private static void Administrator()
    {
        using (System.Security.Principal.WindowsIdentity current =
            System.Security.Principal.WindowsIdentity.GetCurrent())
        {
            var principal = new System.Security.Principal.WindowsPrincipal(current);
            if (!principal.IsInRole(
                System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                throw new Win32Exception(740);
            }
        }
    }

    /// <summary>
    /// The regex allows exactly four numeric subauthorities after one of two prefixes, but places
    /// no limit on their digit count. Splitting "S-1-5-21-a-b-c-d" puts the four subauthorities at
    /// indexes 4 through 7. The loop checks that each fits a uint, so a part of 4294967296 is
    /// rejected. The returned value is the canonical form produced by SecurityIdentifier.
    /// </summary>
    private static string Sid(string sid)
    {
        if (sid == null ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                sid,
                "^(?:S-1-5-21|S-1-12-1)-[0-9]+-[0-9]+-[0-9]+-[0-9]+$"))
        {
            throw new IOException("UNINSTALL_INVALID_USER_SID");
        }
        string[] parts = sid.Split(new[] { '-' });
        for (int i = 4; i < parts.Length; i++)
        {
            uint parsed;
            if (!uint.TryParse(
                    parts[i],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out parsed))
            {
                throw new IOException("UNINSTALL_INVALID_USER_SID");
            }
        }
        return new SecurityIdentifier(sid).Value;
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison used for every path and name check here; two nulls
    /// compare equal.
    /// </summary>
    private static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Works under HKEY_USERS\&lt;sid&gt;, so the target user's hive must already be loaded. Each
    /// call reopens the hive writable and disposes it afterwards.
    /// </summary>
    private sealed class UserRegistry : IRegistry
    {
        /// <summary>
        /// OpenSubKey returns null when the SID has no loaded hive; that case becomes
        /// UNINSTALL_USER_HIVE_UNAVAILABLE.
        /// </summary>
        private static RegistryKey UserHive(string sid)
        {
            RegistryKey hive = Registry.Users.OpenSubKey(ArkUninstallMaintenance.Sid(sid), true);
            if (hive == null)
            {
                throw new IOException("UNINSTALL_USER_HIVE_UNAVAILABLE");
            }
            return hive;
        }

        /// <summary>
        /// Limits every registry operation to UninstallRoot\CurrentKey or UninstallRoot\LegacyKey,
        /// so no caller-supplied text reaches the registry path.
        /// </summary>
        private static string Key(string key)
        {
            if (key != ArkUninstallMaintenance.CurrentKey &&
                key != ArkUninstallMaintenance.LegacyKey)
            {
                throw new IOException("UNINSTALL_INVALID_REGISTRY_KEY");
            }
            return ArkUninstallMaintenance.UninstallRoot + "\\" + key;
        }

        /// <summary>
        /// Returns null when the subkey is absent. Values are read without expanding environment
        /// variables, so RegisterCore's readback compares the raw stored strings.
        /// </summary>
        public Dictionary<string, object> Read(string sid, string key)
        {
            using (RegistryKey hive = UserHive(sid))
            using (RegistryKey item = hive.OpenSubKey(Key(key), false))
            {
                if (item == null)
                {
                    return null;
                }
                var values = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (string name in item.GetValueNames())
                {
                    values[name] = item.GetValue(
                        name,
                        null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames);
                }
                return values;
            }
        }

        /// <summary>
        /// Boxed ints are stored as DWORD and everything else as REG_SZ. Values already in the key
        /// but not in the dictionary are left untouched. Flush pushes the change to the hive before
        /// RegisterCore reads it back.
        /// </summary>
        public void Write(string sid, string key, Dictionary<string, object> values)
        {
            using (RegistryKey hive = UserHive(sid))
            using (RegistryKey item = hive.CreateSubKey(
                       Key(key),
                       RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (item == null)
                {
                    throw new IOException("UNINSTALL_REGISTRY_CREATE_FAILED");
                }
                foreach (KeyValuePair<string, object> value in values)
                {
                    item.SetValue(
                        value.Key,
                        value.Value,
                        value.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                }
                item.Flush();
            }
        }

        public void Delete(string sid, string key)
        {
            using (RegistryKey hive = UserHive(sid))
            {
                // throwOnMissingSubKey is false, so deleting an absent key does nothing.
                hive.DeleteSubKeyTree(Key(key), false);
            }
        }
    }

    /// <summary>
    /// Accepts only a drive path starting "X:\" or "X:/", or a path starting with two backslashes
    /// other than the "\\?\" and "\\.\" device forms. It rejects any colon after index 1, control
    /// characters and double quotes. The result is normalized and loses trailing separators:
    /// "C:\App\..\Tool\" becomes "C:\Tool", and "C:\" becomes "C:".
    /// </summary>
    private static string Full(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) ||
            path.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            path.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            path.IndexOf(':', 2) >= 0 ||
            System.Text.RegularExpressions.Regex.IsMatch(path, @"[\x00-\x1f\""]") ||
            (!path.StartsWith(@"\\", StringComparison.Ordinal) &&
             (path.Length < 3 || path[1] != ':' ||
              (path[2] != '\\' && path[2] != '/'))))
        {
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        }
        try
        {
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
        catch (ArgumentException)
        {
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        }
        catch (NotSupportedException)
        {
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        }
    }

    private static string KnownFolder(string identifier)
    {
        var id = new Guid(identifier);
        IntPtr memory;
        // A token of IntPtr.Zero resolves the folder for the calling user. A negative HRESULT is
        // rethrown as the matching exception.
        int result = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out memory);
        if (result < 0)
        {
            Marshal.ThrowExceptionForHR(result);
        }
        try
        {
            // The path goes through Full so it compares equal to paths normalized the same way,
            // and the COM-allocated buffer is freed whether or not Full throws.
            return Full(Marshal.PtrToStringUni(memory));
        }
        finally
        {
            Marshal.FreeCoTaskMem(memory);
        }
    }

    /// <summary>
    /// Returns the normalized directory, and callers must use that returned value from then on.
    /// Rejection covers only exact matches: a drive or UNC share root, six known folders, and the
    /// Windows directory. Subdirectories of those still pass. The six known folders are looked up
    /// again on each call.
    /// </summary>
    internal static string ValidateDirectory(string appDir)
    {
        appDir = Full(appDir);
        // GetPathRoot("C:\App") is "C:\", trimmed to "C:". Only an appDir that normalized to "C:"
        // itself, or to a bare "\\server\share", matches here.
        if (Same(appDir, Path.GetPathRoot(appDir).TrimEnd('\\', '/')))
        {
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        }
        var protectedDirs = new[] {
            "5E6C858F-0E22-4760-9AFE-EA3317B67173",
            "F1B32785-6FBA-4FCF-9D55-7B8E7F157091",
            "3EB685DB-65F9-4CF6-A03A-E3EF65729F3D",
            "62AB5D82-FDC1-4DC3-A9DD-070D1D495D97",
            "905E63B6-C1BF-494E-B29C-65B732D3D21A",
            "7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E"
        };
        foreach (string identifier in protectedDirs)
        {
            if (Same(appDir, KnownFolder(identifier)))
            {
                throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
            }
        }
        // GetWindowsDirectory returns 0 on failure and the required size when the buffer is too
        // small. Either case, or a length that reaches capacity, is treated as unavailable.
        var windows = new StringBuilder(32768);
        uint length = GetWindowsDirectory(windows, (uint)windows.Capacity);
        if (length == 0 || length >= windows.Capacity)
        {
            throw new IOException("UNINSTALL_SYSTEM_DIRECTORY_UNAVAILABLE");
        }
        if (Same(appDir, Full(windows.ToString())))
        {
            throw new IOException("UNINSTALL_UNSAFE_DIRECTORY");
        }
        // Runs only after all path comparisons have passed.
        ArkTunNativeSecurity.AssertNoReparse(appDir);
        return appDir;
    }

    /// <summary>
    /// Exact ordinal match, so a different letter case is rejected even though Windows file names
    /// are case-insensitive.
    /// </summary>
    private static void ValidateExeName(string name)
    {
        if (!string.Equals(name, ExeName, StringComparison.Ordinal))
        {
            throw new IOException("UNINSTALL_INVALID_EXECUTABLE_NAME");
        }
    }

    /// <summary>
    /// Confirms the directory holds this product: the fixed executable plus a valid stamp.
    /// RegisterCore uses this, while UnregisterCore only validates the directory so that it still
    /// works after the files are gone.
    /// </summary>
    private static string ProductDirectory(string appDir, string exeName)
    {
        ValidateExeName(exeName);
        appDir = ValidateDirectory(appDir);
        string executable = Path.Combine(appDir, ExeName);
        string stamp = Path.Combine(appDir, StampName);
        // Both files are checked with AssertNoReparse before File.Exists or any read of their
        // contents.
        ArkTunNativeSecurity.AssertNoReparse(executable);
        ArkTunNativeSecurity.AssertNoReparse(stamp);
        if (!File.Exists(executable) || !File.Exists(stamp))
        {
            throw new IOException("UNINSTALL_PRODUCT_IDENTITY_MISSING");
        }
        // The size check comes before ReadAllText, which caps the read at 128 bytes. After Trim,
        // "1\r\n" passes but "01" and "" fail.
        var marker = new FileInfo(stamp);
        if (marker.Length > 128 ||
            File.ReadAllText(stamp, Encoding.UTF8).Trim() != "1")
        {
            throw new IOException("UNINSTALL_INVALID_PRODUCT_MARKER");
        }
        return appDir;
    }

    /// <summary>
    /// Returns false for a null entry, a missing or non-string InstallLocation, or a location Full
    /// rejects. Because both sides are normalized, a stored "C:\App\" matches appDir "C:\App".
    /// Registry keys are deleted only when this returns true.
    /// </summary>
    private static bool MatchesLocation(Dictionary<string, object> entry, string appDir)
    {
        object value;
        if (entry == null || !entry.TryGetValue("InstallLocation", out value) ||
            !(value is string))
        {
            return false;
        }
        try
        {
            return Same(Full((string)value), appDir);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Validates the SID, then the product directory, then the metadata. displayVersion must be
    /// non-blank, at most 128 characters and free of control characters. installDate must be eight
    /// digits forming a real calendar date. The values are then written, read back and compared one
    /// by one.
    /// </summary>
    internal static void RegisterCore(
        string appDir,
        string exeName,
        string userSid,
        string displayVersion,
        string installDate,
        IRegistry registry)
    {
        userSid = Sid(userSid);
        appDir = ProductDirectory(appDir, exeName);
        DateTime parsedDate;
        if (string.IsNullOrWhiteSpace(displayVersion) ||
            displayVersion.Length > 128 ||
            System.Text.RegularExpressions.Regex.IsMatch(
                displayVersion,
                "[\\x00-\\x1f]") ||
            !DateTime.TryParseExact(
                installDate,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out parsedDate))
        {
            throw new IOException("UNINSTALL_INVALID_REGISTRATION_METADATA");
        }
        string executable = Path.Combine(appDir, ExeName);
        // The executable path is quoted so spaces in appDir don't split the command; the quiet
        // variant appends --silent.
        string command = "\"" + executable + "\" --uninstall";
        var values = new Dictionary<string, object> {
            { "DisplayName", DisplayName },
            { "Publisher", DisplayName },
            { "DisplayVersion", displayVersion },
            { "InstallLocation", appDir },
            { "DisplayIcon", "\"" + executable + "\",0" },
            { "UninstallString", command },
            { "QuietUninstallString", command + " --silent" },
            { "InstallDate", installDate },
            { "NoModify", 1 },
            { "NoRepair", 1 },
            { "EstimatedSize", 120000 }
        };
        // If the readback below finds a mismatch, the exception is thrown after this write, and
        // the written values stay in place.
        registry.Write(userSid, CurrentKey, values);
        // object.Equals works here because DWORD values come back as boxed int and REG_SZ values
        // as string, matching the types Write chose. A missing key or any differing value throws,
        // naming that value.
        Dictionary<string, object> readback = registry.Read(userSid, CurrentKey);
        foreach (KeyValuePair<string, object> value in values)
        {
            object observed;
            if (readback == null ||
                !readback.TryGetValue(value.Key, out observed) ||
                !object.Equals(value.Value, observed))
            {
                throw new IOException("UNINSTALL_REGISTRY_READBACK_MISMATCH:" + value.Key);
            }
        }
        // A legacy entry is removed only when its InstallLocation normalizes to this same
        // directory. An entry for another directory stays.
        Dictionary<string, object> oldEntry = registry.Read(userSid, LegacyKey);
        if (MatchesLocation(oldEntry, appDir))
        {
            registry.Delete(userSid, LegacyKey);
        }
    }

    /// <summary>
    /// Public entry point: requires administrator rights and writes through the real per-user
    /// registry.
    /// </summary>
    public static void Register(
        string appDir,
        string exeName,
        string userSid,
        string displayVersion,
        string installDate)
    {
        Administrator();
        RegisterCore(
            appDir,
            exeName,
            userSid,
            displayVersion,
            installDate,
            new UserRegistry());
    }

    /// <summary>
    /// Each of the two keys is deleted only if its InstallLocation matches appDir. A key for a
    /// different install, or one without a usable location, is kept.
    /// </summary>
    internal static void UnregisterCore(
        string appDir,
        string userSid,
        IRegistry registry)
    {
        userSid = Sid(userSid);
        appDir = ValidateDirectory(appDir);
        foreach (string key in new[] { CurrentKey, LegacyKey })
        {
            if (MatchesLocation(registry.Read(userSid, key), appDir))
            {
                registry.Delete(userSid, key);
            }
        }
    }

    public static void Unregister(string appDir, string userSid)
    {
        // Requires administrator rights and then unregisters in the given user's hive.
        Administrator();
        UnregisterCore(appDir, userSid, new UserRegistry());
    }

    public static void StopService()
    {
        // Requires administrator rights, then stops the service through ArkTunNativeDeployment.
        Administrator();
        ArkTunNativeDeployment.StopService();
    }

    public static void RemoveService(string userSid)
    {
        Administrator();
        // Resolved for the calling administrator's token, not for userSid, and passed to Uninstall
        // along with the validated SID.
        string executionParent = Path.Combine(
            KnownFolder("62AB5D82-FDC1-4DC3-A9DD-070D1D495D97"),
            "ArkElevatedWork");
        ArkTunNativeDeployment.Uninstall(
            ArkTunNativePaths.WorkDir,
            ArkTunNativePaths.CodeDir,
            executionParent,
            Sid(userSid));
    }

    /// <summary>
    /// One row from a WMI process snapshot; Id and ParentId come from the same query.
    /// </summary>
    internal sealed class ProcessRecord
    {
        public int Id;
        public int ParentId;
        public int Session;
        /// <summary>
        /// FILETIME ticks: 100 ns units since 1601, UTC. Zero means WMI gave no creation date or it
        /// failed to parse.
        /// </summary>
        public long Created;
        public string Name;
        public string Image;
        public string CommandLine;
    }

    /// <summary>
    /// Identity fields are captured once when the handle is opened. Wait and Terminate act on that
    /// same kernel handle, so they cannot reach a different process that later reuses the id.
    /// </summary>
    internal interface IProcessHandle : IDisposable
    {
        int Id { get; }
        int Session { get; }
        long Created { get; }
        string Image { get; }
        bool Wait(int milliseconds);
        void Terminate();
    }

    private sealed class ProcessHandle : IProcessHandle
    {
        private IntPtr handle;

        public int Id { get; private set; }
        public int Session { get; private set; }
        public long Created { get; private set; }
        public string Image { get; private set; }

        /// <summary>
        /// The handle always gets query and synchronize access, and terminate access only when
        /// asked. Any failure after OpenProcess succeeds disposes the handle before rethrowing.
        /// </summary>
        public ProcessHandle(int id, bool terminate)
        {
            if (id <= 0)
            {
                throw new IOException("UNINSTALL_INVALID_PROCESS_ID");
            }
            const uint query = 0x00001000;
            const uint sync = 0x00100000;
            const uint kill = 0x00000001;
            handle = OpenProcess(query | sync | (terminate ? kill : 0), false, (uint)id);
            if (handle == IntPtr.Zero)
            {
                int code = Marshal.GetLastWin32Error();
                // This one error code is turned into FileNotFoundException, which
                // ProcessSystem.Open maps to null as an exited process. All other codes surface as
                // Win32Exception.
                if (code == 87)
                {
                    throw new FileNotFoundException("UNINSTALL_PROCESS_EXITED");
                }
                throw new Win32Exception(code);
            }
            try
            {
                // The session is looked up by id rather than by handle. The creation time and
                // image below come from the open handle.
                uint observedSession;
                if (!ProcessIdToSessionId((uint)id, out observedSession))
                {
                    throw ProcessError();
                }
                System.Runtime.InteropServices.ComTypes.FILETIME created;
                System.Runtime.InteropServices.ComTypes.FILETIME exited;
                System.Runtime.InteropServices.ComTypes.FILETIME kernel;
                System.Runtime.InteropServices.ComTypes.FILETIME user;
                if (!GetProcessTimes(handle, out created, out exited, out kernel, out user))
                {
                    throw ProcessError();
                }
                var image = new StringBuilder(32768);
                uint size = (uint)image.Capacity;
                if (!QueryFullProcessImageName(handle, 0, image, ref size))
                {
                    throw ProcessError();
                }
                Id = id;
                Session = (int)observedSession;
                // Full normalizes the image path so it compares equal to a normalized snapshot
                // path. An image that Full rejects throws IOException, and the catch below closes
                // the handle.
                Image = Full(image.ToString());
                // The low part is cast to uint so that a negative int does not sign-extend over
                // the high 32 bits.
                Created = ((long)created.dwHighDateTime << 32) | (uint)created.dwLowDateTime;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Negative timeouts become 0, which polls without blocking. A result of 0 (process
        /// signaled, meaning it exited) returns true, and 0x102 (timeout) returns false. Any other
        /// result throws the last Win32 error.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            uint result = WaitForSingleObject(
                handle,
                (uint)Math.Max(0, milliseconds));
            if (result == 0)
            {
                return true;
            }
            if (result == 0x00000102)
            {
                return false;
            }
            throw ProcessError();
        }

        /// <summary>
        /// A failed TerminateProcess still counts as success if the process has already exited. The
        /// error code is captured first because the Wait call can overwrite the last error.
        /// </summary>
        public void Terminate()
        {
            if (!TerminateProcess(handle, 0))
            {
                int code = Marshal.GetLastWin32Error();
                if (!Wait(0))
                {
                    throw new Win32Exception(code);
                }
            }
        }

        /// <summary>
        /// Safe to call more than once because the handle is zeroed after closing. The constructor
        /// relies on this when it cleans up after a failure.
        /// </summary>
        public void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                CloseHandle(handle);
                handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Must be called immediately after the failing P/Invoke, before any other call that could
    /// reset the thread's last error.
    /// </summary>
    private static Win32Exception ProcessError()
    {
        return new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Open returns null for a process that has already exited. Snapshot returns every process WMI
    /// reports for one session.
    /// </summary>
    internal interface IProcessSystem
    {
        int CurrentId { get; }
        IProcessHandle Open(int id, bool terminate);
        List<ProcessRecord> Snapshot(int session);
    }

    /// <summary>
    /// Read returns null for a missing key. Write and Delete act only on the fixed uninstall
    /// subkeys.
    /// </summary>
    internal interface IRegistry
    {
        Dictionary<string, object> Read(string sid, string key);
        void Write(string sid, string key, Dictionary<string, object> values);
        void Delete(string sid, string key);
    }

    private sealed class ProcessSystem : IProcessSystem
    {
        public int CurrentId
        {
            get
            {
                // The Process object is disposed at once; only the id is kept.
                using (Process current = Process.GetCurrentProcess())
                {
                    return current.Id;
                }
            }
        }

        /// <summary>
        /// Only the exited-process case becomes null; access and other errors propagate to
        /// StopProcessesCore.
        /// </summary>
        public IProcessHandle Open(int id, bool terminate)
        {
            try
            {
                return new ProcessHandle(id, terminate);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        public List<ProcessRecord> Snapshot(int session)
        {
            var records = new List<ProcessRecord>();
            // The session is an int formatted with invariant culture, so only digits, and possibly
            // a minus sign, enter the WQL text.
            string query = "SELECT ProcessId,ParentProcessId,SessionId,Name,ExecutablePath,CommandLine,CreationDate FROM Win32_Process WHERE SessionId=" +
                session.ToString(CultureInfo.InvariantCulture);
            using (var searcher = new ManagementObjectSearcher(query))
            {
                // Bounds the WMI query so a stalled provider fails instead of hanging the
                // uninstall.
                searcher.Options.Timeout = TimeSpan.FromSeconds(5);
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject item in collection)
                    {
                        using (item)
                        {
                            // Created stays 0 when CreationDate is absent or cannot be parsed.
                            // Later identity checks reject a zero time.
                            long created = 0;
                            string date = item["CreationDate"] as string;
                            if (!string.IsNullOrEmpty(date))
                            {
                                try
                                {
                                    // ToDateTime yields local time, which is converted to UTC and
                                    // then to FILETIME ticks so it can be compared with
                                    // GetProcessTimes.
                                    DateTime local = ManagementDateTimeConverter.ToDateTime(date);
                                    local = local.ToUniversalTime();
                                    created = local.ToFileTimeUtc();
                                }
                                catch (ArgumentException)
                                {
                                }
                            }
                            records.Add(new ProcessRecord {
                                Id = Convert.ToInt32(item["ProcessId"]),
                                ParentId = Convert.ToInt32(item["ParentProcessId"]),
                                Session = Convert.ToInt32(item["SessionId"]),
                                Name = item["Name"] as string,
                                Image = item["ExecutablePath"] as string,
                                CommandLine = item["CommandLine"] as string,
                                Created = created
                            });
                        }
                    }
                }
            }
            return records;
        }
    }

    /// <summary>
    /// Linear, case-insensitive lookup; a null name matches nothing.
    /// </summary>
    private static bool MainName(string name)
    {
        foreach (string candidate in MainNames)
        {
            if (Same(name, candidate))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the WebView2 --user-data-dir value, normalized. It returns null when the command
    /// line is empty or over 32768 characters, when the option is absent, when its value fails
    /// Full, or when two occurrences differ. A repeated identical value is accepted. argv[0] is
    /// skipped as the program path.
    /// </summary>
    private static string WebViewData(string commandLine)
    {
        if (string.IsNullOrEmpty(commandLine) || commandLine.Length > 32768)
        {
            return null;
        }
        int count;
        IntPtr argv = CommandLineToArgv(commandLine, out count);
        if (argv == IntPtr.Zero)
        {
            throw ProcessError();
        }
        try
        {
            string result = null;
            for (int i = 1; i < count; i++)
            {
                string value = Marshal.PtrToStringUni(
                    Marshal.ReadIntPtr(argv, i * IntPtr.Size));
                string text = null;
                if (value.StartsWith("--user-data-dir=", StringComparison.OrdinalIgnoreCase))
                {
                    // 16 is the length of "--user-data-dir=", so "--user-data-dir=C:\U\D" yields
                    // "C:\U\D".
                    text = value.Substring(16);
                }
                else if (Same(value, "--user-data-dir") && i + 1 < count)
                {
                    // The separate-argument form takes the next token and advances i past it, so
                    // the value is not examined again as an option.
                    text = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, ++i * IntPtr.Size));
                }
                if (text != null)
                {
                    try
                    {
                        text = Full(text);
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    if (result != null && !Same(result, text))
                    {
                        return null;
                    }
                    result = text;
                }
            }
            return result;
        }
        finally
        {
            LocalFree(argv);
        }
    }

    /// <summary>
    /// A null array yields an empty set, so no WebView2 process matches by directory. Each path
    /// must normalize and sit directly inside a folder named webview_all_windows. Its last segment
    /// N must have N.exe in MainNames, so "...\webview_all_windows\N" passes only in that case.
    /// </summary>
    private static HashSet<string> WebViewDirectories(string[] paths)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (paths == null)
        {
            return result;
        }
        // More than 16 entries rejects the whole call rather than truncating the list.
        if (paths.Length > 16)
        {
            throw new IOException("UNINSTALL_INVALID_WEBVIEW_DIRECTORY");
        }
        foreach (string path in paths)
        {
            string full = Full(path);
            string name = Path.GetFileName(full);
            if (!Same(Path.GetFileName(Path.GetDirectoryName(full)), "webview_all_windows") ||
                !MainName(name + ".exe"))
            {
                throw new IOException("UNINSTALL_INVALID_WEBVIEW_DIRECTORY");
            }
            result.Add(full);
        }
        return result;
    }

    internal static void StopProcessesCore(
        string appDir,
        string exeName,
        int selfPid,
        string[] webViewDirs,
        IProcessSystem system)
    {
        // Directory, executable name and WebView paths are all validated before any process is
        // opened.
        appDir = ValidateDirectory(appDir);
        ValidateExeName(exeName);
        HashSet<string> allowedWebView = WebViewDirectories(webViewDirs);
        // elevator is this maintenance process. selfPid is the caller that launched it, and both
        // are excluded from the targets.
        int elevator = system.CurrentId;
        // Both are opened without terminate access; they only prove the two processes exist and
        // supply session and image for the checks below.
        using (IProcessHandle self = system.Open(selfPid, false))
        using (IProcessHandle helper = system.Open(elevator, false))
        {
            // The call fails if either process has exited, if the ids are equal, if the caller's
            // image file name is not ExeName, or if the two run in different sessions.
            if (self == null || helper == null || selfPid == elevator ||
                !Same(Path.GetFileName(self.Image), ExeName) ||
                self.Session != helper.Session)
            {
                throw new IOException("UNINSTALL_INVALID_CALLER_PROCESS");
            }

            List<ProcessRecord> records = system.Snapshot(self.Session);
            var targets = new Dictionary<int, ProcessRecord>();
            // The trailing separator stops "C:\App" from matching "C:\Apple\x.exe".
            string root = appDir + "\\";
            foreach (ProcessRecord record in records)
            {
                if (record.Session != self.Session ||
                    record.Id == selfPid || record.Id == elevator)
                {
                    continue;
                }
                bool sameImage = !string.IsNullOrEmpty(record.Image) &&
                    record.Image.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                // A WebView2 process joins the targets only if its single user-data directory is
                // in allowedWebView. A null from WebViewData is never in the set.
                bool trustedWebView = Same(record.Name, "msedgewebview2.exe") &&
                    allowedWebView.Contains(WebViewData(record.CommandLine));
                if (sameImage || trustedWebView)
                {
                    targets[record.Id] = record;
                }
            }
            // Repeats passes until none adds anything, pulling in WebView2 children of any target
            // at any depth. If C's parent B is only added during a pass, C may not join until the
            // next pass.
            bool added;
            do
            {
                added = false;
                foreach (ProcessRecord record in records)
                {
                    ProcessRecord parent;
                    if (record.Session == self.Session && record.Id != selfPid &&
                        record.Id != elevator && !targets.ContainsKey(record.Id) &&
                        Same(record.Name, "msedgewebview2.exe") &&
                        targets.TryGetValue(record.ParentId, out parent))
                    {
                        // A child created before its recorded parent, or either time being
                        // unknown, suggests the parent id was reused, so the whole call fails.
                        if (record.Created <= 0 || parent.Created <= 0 ||
                            record.Created < parent.Created)
                        {
                            throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED");
                        }
                        targets[record.Id] = record;
                        added = true;
                    }
                }
            }
            while (added);

            // Every target is opened and verified before anything is terminated, so a single
            // identity mismatch stops the call with nothing killed.
            var handles = new List<IProcessHandle>();
            try
            {
                foreach (ProcessRecord item in targets.Values)
                {
                    bool mainProcess = MainName(item.Name);
                    // Main processes are opened without terminate access, and a null handle means
                    // the target has already exited.
                    IProcessHandle handle = system.Open(item.Id, !mainProcess);
                    if (handle == null)
                    {
                        continue;
                    }
                    handles.Add(handle);
                    if (!handle.Wait(0))
                    {
                        // Creation times are compared after dividing by 10, which is the
                        // microsecond resolution of the WMI date string. Session, normalized image
                        // path and file name versus the snapshot name must also agree.
                        bool same = item.Created > 0 &&
                            item.Created / 10 == handle.Created / 10 &&
                            handle.Session == self.Session &&
                            Same(Full(item.Image), handle.Image) &&
                            Same(Path.GetFileName(handle.Image), item.Name);
                        if (!same)
                        {
                            throw new IOException("UNINSTALL_PROCESS_IDENTITY_CHANGED:" + item.Id.ToString());
                        }
                        // Main processes are never terminated here; one still running makes the
                        // call fail. Callers must let them exit before stopping the rest.
                        if (mainProcess)
                        {
                            throw new IOException("UNINSTALL_MAIN_PROCESS_STILL_RUNNING:" + item.Id.ToString());
                        }
                    }
                }

                // All running targets are terminated first; the waits below then share one 5000 ms
                // budget counted from this point.
                var stopwatch = Stopwatch.StartNew();
                foreach (IProcessHandle handle in handles)
                {
                    if (!handle.Wait(0))
                    {
                        handle.Terminate();
                    }
                }
                foreach (IProcessHandle handle in handles)
                {
                    // If terminating took 1200 ms, the first wait gets up to 3800 ms, and later
                    // handles get what remains, down to a 0 ms poll.
                    int remaining = (int)Math.Max(
                        0,
                        5000 - stopwatch.ElapsedMilliseconds);
                    if (!handle.Wait(remaining))
                    {
                        throw new IOException("UNINSTALL_PROCESS_STILL_RUNNING:" + handle.Id.ToString());
                    }
                }
            }
            finally
            {
                // Handles are closed in reverse order of opening, including when an exception is
                // thrown; self and helper close afterwards through their using blocks.
                for (int i = handles.Count - 1; i >= 0; i--)
                {
                    handles[i].Dispose();
                }
            }
        }
    }

    public static void StopProcesses(
        string appDir,
        string exeName,
        int selfPid,
        string[] webViewDirs)
    {
        // Requires administrator rights, then uses the real WMI and Win32 process access.
        Administrator();
        StopProcessesCore(
            appDir,
            exeName,
            selfPid,
            webViewDirs,
            new ProcessSystem());
    }
}
