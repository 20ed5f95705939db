/*
 * P/Invoke declarations for the Windows loader and the native core, with helpers for UTF-8 strings
 * and the core's log callback. Core functions return an int status. The log subscription helpers
 * turn a nonzero status into an IOException. Strings reach the core as null-terminated UTF-8,
 * either marshalled per call or allocated by AllocUtf8. SubscribeLog and UnsubscribeLog work as a
 * pair: the callback is held in a static field from a successful subscribe until a successful
 * unsubscribe.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The loader calls and the exports of the native core, libarknet.dll. LoadValidatedLibrary loads
/// the verified full path first, so the core imports below bind to that module.
/// </summary>
internal static class RalneBexNative
{
    private const string Core = "libarknet.dll";
    /// <summary>
    /// LPUTF8Str marshals each string parameter below as null-terminated UTF-8 for the duration of
    /// the call.
    /// </summary>
    private const UnmanagedType Utf8 = UnmanagedType.LPUTF8Str;

    /// <summary>
    /// The core calls this with Cdecl and passes each line as a pointer that ReadUtf8 decodes.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LogLine(IntPtr line);
    // Kept while registered, so the collector never frees a callback the core still holds.
    private static LogLine logCallback;

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetDefaultDllDirectories(uint flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr AddDllDirectory(string path);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

    /// <summary>
    /// All core imports use Cdecl and return an int status, and they bind by the module name Core.
    /// The ref, out and pointer parameters are read or filled by the core.
    /// </summary>
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int NewConfig(ref SingConfig config);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int StartJson(IntPtr configuration);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int StopCore();
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int UpdateBypass([MarshalAs(Utf8)] string content);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int Probe([MarshalAs(Utf8)] string url, int timeoutMs);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SwitchProtect();
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SwitchMode([MarshalAs(Utf8)] string mode);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SwitchNode([MarshalAs(Utf8)] string proxyType,
        [MarshalAs(Utf8)] string serverHost, [MarshalAs(Utf8)] string serverDomain, int serverPort,
        [MarshalAs(Utf8)] string security, [MarshalAs(Utf8)] string password,
        [MarshalAs(Utf8)] string realityServerName, [MarshalAs(Utf8)] string realityPublicKey,
        [MarshalAs(Utf8)] string realityShortId, [MarshalAs(Utf8)] string mode,
        [MarshalAs(Utf8)] string tlsServerName, [MarshalAs(Utf8)] string nodeList);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ReadTraffic(out long up, out long down);
    [DllImport(Core, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int UrlTest([MarshalAs(Utf8)] string target, out long latency);
    [DllImport(Core, EntryPoint = "LastError", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr LastErrorText();
    [DllImport(Core, EntryPoint = "SubscribeLog", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SubscribeLogLines(LogLine callback);
    [DllImport(Core, EntryPoint = "UnsubscribeLog", CallingConvention = CallingConvention.Cdecl)]
    private static extern int UnsubscribeLogLines();

    /// <summary>
    /// The caller frees the memory with Marshal.FreeHGlobal.
    /// </summary>
    internal static IntPtr AllocUtf8(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // One extra byte holds the terminating zero. For example, "abc" takes four bytes, with the
        // zero at offset 3.
        var pointer = Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        Marshal.WriteByte(pointer, bytes.Length, 0);
        return pointer;
    }

    private static string ReadUtf8(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) return "";
        var length = 0;
        while (Marshal.ReadByte(pointer, length) != 0) length++;
        var bytes = new byte[length];
        Marshal.Copy(pointer, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// The text is owned by the core and only copied here.
    /// </summary>
    internal static string LastError() { return ReadUtf8(LastErrorText()); }

    /// <summary>
    /// Each line the core logs is appended to logPath while the file enabledPath exists.
    /// </summary>
    internal static void SubscribeLog(string logPath, string enabledPath)
    {
        // The flag file is checked on every line, so creating or deleting it turns capture on or
        // off without subscribing again.
        LogLine callback = delegate (IntPtr line)
        {
            // An exception must never unwind into the core.
            try
            {
                if (File.Exists(enabledPath))
                    File.AppendAllText(logPath, ReadUtf8(line) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception) { }
        };
        var code = SubscribeLogLines(callback);
        if (code != 0) throw new IOException("TUN_LOG_SUBSCRIBE_FAILED:" + code);
        // The field is set only after the core accepts the callback, so a failed subscribe leaves
        // the earlier reference in place.
        logCallback = callback;
    }

    internal static void UnsubscribeLog()
    {
        // Returns at once when nothing is recorded. A failed unsubscribe throws before the field
        // is cleared, so the delegate stays referenced while the core may still call it.
        if (logCallback == null) return;
        var code = UnsubscribeLogLines();
        if (code != 0) throw new IOException("TUN_LOG_UNSUBSCRIBE_FAILED:" + code);
        logCallback = null;
    }
}
