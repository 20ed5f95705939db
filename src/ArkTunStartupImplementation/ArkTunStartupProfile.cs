using System;
using System.Collections.Generic;

namespace ArkTunStartupImplementation {
    internal static class ArkTunStartupProfile {
        /// <summary>
        /// The configuration is handed to the core as UTF-8 memory that StopCoreLocked frees with
        /// the rest of the pointers.
        /// </summary>
        internal static IntPtr Prepare(string configuration, string stateDir, List<IntPtr> pointers) {
            ArkTunNativeSecurity.AssertNoReparse(stateDir);
            IntPtr pointer = RalneBexNative.AllocUtf8(configuration);
            pointers.Add(pointer);
            return pointer;
        }
    }
}
