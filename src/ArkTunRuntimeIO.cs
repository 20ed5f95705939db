using System;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using System.Text;

/// <summary>
/// Writes, replaces and deletes the host's files, each directly inside its runtime or state
/// folder and never through a reparse point.
/// </summary>
internal static class ArkTunRuntimeIO
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private static string Inside(string root, string path)
    {
        ArkTunNativeSecurity.AssertNoReparse(root);
        ArkTunNativeSecurity.AssertNoReparse(path);
        var full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(root).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase))
            throw new IOException("TUN_UNTRUSTED_RUNTIME_PATH");
        return full;
    }

    internal static void Write(string root, string path, string value, bool append)
    {
        var full = Inside(root, path);
        if (append) File.AppendAllText(full, value, Utf8);
        else File.WriteAllText(full, value, Utf8);
    }

    /// <summary>
    /// Access denied and sharing or lock violations come out as Win32Exception 5, 32 or 33, the
    /// form in which Host.WriteReply retries them.
    /// </summary>
    internal static void WriteAtomic(string root, string path, string content)
    {
        var full = Inside(root, path);
        var temporary = Path.Combine(Path.GetDirectoryName(full), ".runtime-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(temporary, content, Utf8);
            if (File.Exists(full)) File.Replace(temporary, full, null);
            else File.Move(temporary, full);
        }
        catch (UnauthorizedAccessException) { throw new Win32Exception(5); }
        catch (IOException exception)
        {
            var error = exception.HResult & 0xffff;
            if (error == 32 || error == 33) throw new Win32Exception(error);
            throw;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static void Delete(string root, string path) { File.Delete(Inside(root, path)); }

    /// <summary>
    /// The host's diagnostics and the core's log follow the one flag file host.log_enabled.
    /// </summary>
    internal static bool CaptureEnabled(string workDir)
    { return File.Exists(Path.Combine(workDir, "host.log_enabled")); }

    internal static bool RequiresLogGrant { get { return CaptureEnabled(ArkTunNativePaths.WorkDir); } }

    internal static void ApplyAcl(string root, string path, byte[] descriptor)
    {
        var full = Inside(root, path);
        var security = new FileSecurity();
        security.SetSecurityDescriptorBinaryForm(descriptor,
            AccessControlSections.Owner | AccessControlSections.Access);
        File.SetAccessControl(full, security);
    }
}
