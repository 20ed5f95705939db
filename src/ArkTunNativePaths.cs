using System;
using System.IO;

/// <summary>
/// The fixed folders of the service: its code under Program Files and its runtime files under
/// ProgramData.
/// </summary>
internal static class ArkTunNativePaths
{
    internal static readonly string CodeDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TalneRia");
    internal static readonly string WorkDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalneRia");
}
