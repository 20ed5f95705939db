using System;
using System.Runtime.InteropServices;

/// <summary>
/// The client settings that RalneBexNative.NewConfig hands to the native core.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SingConfig
{
    public IntPtr data_path;
    public IntPtr log_level;
    public int log_max_size;
    public int log_max_backups;
    public int log_enabled;
    public int tls_insecure;
}
