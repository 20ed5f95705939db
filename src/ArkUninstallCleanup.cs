/*
 * Static entry point returning the result of a fresh Cleanup run.
 */
using ArkUninstallCleanupImplementation;

public static class ArkUninstallCleanup
{
    public static int Run()
    {
        return new Cleanup().Run();
    }
}
