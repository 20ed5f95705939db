using System;
using System.IO;
using System.Threading;

/// <summary>
/// Removes the product's data for one user at uninstall.
/// </summary>
internal static class ArkUninstallProductData
{
    /// <summary>
    /// Every deletion of one removal shares a single deadline.
    /// </summary>
    internal sealed class Removal
    {
        private readonly DateTime deadline;

        internal Removal(int timeoutMilliseconds)
        { deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds); }

        internal void DeleteFile(string path)
        {
            ArkTunNativeSecurity.AssertNoReparse(path);
            if (!File.Exists(path)) return;
            ArkTunNativeDeployment.ClearReadOnly(path);
            while (true)
            {
                try { File.Delete(path); return; }
                catch (IOException ioException)
                {
                    // 32 and 33 are sharing and lock violations, retried every 25 ms until the
                    // deadline.
                    var error = ioException.HResult & 0xffff;
                    if ((error != 32 && error != 33) || DateTime.UtcNow >= deadline) throw;
                    Thread.Sleep(25);
                }
            }
        }

        /// <summary>
        /// Every entry is reparse-checked before it is entered, so a link throws and is never
        /// followed; folders go deepest first.
        /// </summary>
        internal void DeleteTree(string path)
        {
            ArkTunNativeSecurity.AssertNoReparse(path);
            if (!Directory.Exists(path)) return;
            foreach (var folder in Directory.GetDirectories(path)) DeleteTree(folder);
            foreach (var file in Directory.GetFiles(path)) DeleteFile(file);
            Directory.Delete(path);
        }

        internal string DeleteUpdateCaches(string root, string userSid)
        {
            try
            {
                ArkTunNativeSecurity.AssertNoReparse(root);
                DeleteTree(Path.Combine(root, userSid));
                return null;
            }
            catch (Exception exception) { return "UNINSTALL_UPDATE_CACHE_FAILED:" + exception.Message; }
        }
    }
}
