/*
 * Picks the mode from the arguments. Three arguments with an integer protocol run the host, a lone
 * --cleanup runs uninstall cleanup, and anything else prints usage and returns 2.
 */
using System;
using System.Globalization;

internal static class Program
{
    private static int Main(string[] args)
    {
        int protocol;
        if (args.Length == 3 &&
            int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out protocol))
            return ArkTunNativeHost.Run(args[0], args[1], protocol);
        if (args.Length == 1 && args[0] == "--cleanup") return ArkUninstallCleanup.Run();
        Console.Error.WriteLine("usage: ArkTun.exe <workDir> <codeDir> <protocol> | ArkTun.exe --cleanup");
        return 2;
    }
}
