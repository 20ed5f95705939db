using System;

namespace ArkUninstallCleanupImplementation
{
    internal sealed class Cleanup
    {
        /// <summary>
        /// The machine-wide removal: the service is stopped and removed and its code files and
        /// manifest deleted.
        /// </summary>
        internal int Run()
        {
            try
            {
                ArkTunNativeDeployment.Uninstall(ArkTunNativePaths.WorkDir, ArkTunNativePaths.CodeDir);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
