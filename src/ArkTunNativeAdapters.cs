/*
 * Finds this program's own tunnel adapters and conflicting adapters through WMI in the
 * StandardCimv2 namespace, then cleans up, disables or re-enables them. Targets selects own
 * adapters by description plus the fixed /30 address, or by known GUIDs when not running;
 * IsRunning, Capture, Inspect and Repair build on it and dispose the rows it hands back.
 * DisableConflicts validates a deadline and GUID list, records each conflicting adapter that has
 * capture routes before disabling it, and on any failure calls RestoreDisabled to re-enable every
 * record so far. RestoreDisabled polls for up to eight seconds with throttled Enable calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

public static class ArkTunNativeAdapters {
    /// <summary>
    /// Snapshot of one selected own adapter; Instance is a live WMI row that the caller of Targets
    /// owns and must dispose.
    /// </summary>
    private sealed class Adapter {
        public string Id;
        public uint Index;
        public bool Up;
        /// <summary>
        /// True when this adapter's index held the fixed /30 address at the moment Targets ran.
        /// </summary>
        public bool HasOwnAddress;
        public ManagementObject Instance;
    }
    /// <summary>
    /// Identity and capture routes of a conflicting adapter, recorded just before it is disabled,
    /// so RestoreDisabled can tell whether the same adapter came back with the same routes.
    /// </summary>
    public sealed class DisabledAdapter {
        private string description;
        private string instancePath;
        private HashSet<string> routes;
        public readonly Guid Id;
        /// <summary>
        /// Description and WMI relative path are read immediately, fixing the identity at record
        /// time; the route set is kept as the same object that was passed in.
        /// </summary>
        public DisabledAdapter(Guid id, ManagementObject adapter, HashSet<string> captureRoutes) {
            Id = id;
            description = ArkTunNativeAdapters.Value(adapter, "InterfaceDescription");
            instancePath = adapter.Path.RelativePath;
            routes = captureRoutes;
        }
        /// <summary>
        /// Requires a virtual adapter, a case-sensitive description match and a case-insensitive
        /// relative path match; a null adapter yields false.
        /// </summary>
        public bool MatchesIdentity(ManagementObject adapter) {
            return adapter != null && ArkTunNativeAdapters.IsVirtual(adapter) &&
                String.Equals(ArkTunNativeAdapters.Value(adapter, "InterfaceDescription"), description,
                    StringComparison.Ordinal) &&
                String.Equals(adapter.Path.RelativePath, instancePath, StringComparison.OrdinalIgnoreCase);
        }
        public string RestoreFailure(ManagementObject adapter) {
            if (!MatchesIdentity(adapter)) return "identity-mismatch";
            if (ArkTunNativeAdapters.Number(adapter, "InterfaceAdminStatus") != 1) {
                return "admin-not-up";
            }
            if (ArkTunNativeAdapters.Number(adapter, "InterfaceOperationalStatus") != 1) {
                return "oper-not-up";
            }
            bool own;
            // Uses the default usable-address requirement, so an adapter with no usable address
            // yields an empty set and fails unless nothing was recorded.
            var current = ArkTunNativeAdapters.CaptureRoutes(adapter, out own);
            return routes.IsSubsetOf(current) ? null : "address-or-routes-missing";
        }
    }
    /// <summary>
    /// Per-adapter throttle for Enable calls: at most three attempts, at least 250 ms apart,
    /// settling as soon as a result is not one of the transient codes below.
    /// </summary>
    private sealed class ConflictEnableRetry {
        const int maxAttempts = 3;
        const int retryDelayMs = 250;
        /// <summary>
        /// These results leave the retry unsettled so a later pass tries again; any other code,
        /// including success 0, settles it.
        /// </summary>
        const uint errorNotReady = 21;
        const uint errorBusy = 170;
        const uint errorNotFound = 1168;
        const uint errorRetry = 1237;
        const uint wmiNotFound = 0x80041002;
        int attempts;
        long retryAtMs;
        public bool Settled;
        /// <summary>
        /// elapsedMs is the caller's stopwatch time. Example: an attempt at 0 ms sets retryAtMs to
        /// 250, so a call at 100 ms returns without trying; once three attempts are used, every
        /// call returns at once.
        /// </summary>
        public void TryEnable(long elapsedMs, Func<uint> enable) {
            if (Settled || attempts >= maxAttempts || elapsedMs < retryAtMs) return;
            attempts++;
            retryAtMs = elapsedMs + retryDelayMs;
            uint result;
            try {
                result = enable();
            } catch (ManagementException ex) {
                // WMI and Win32 exceptions are classified by their codes just like return values;
                // any other exception settles the retry and propagates.
                result = (uint)ex.ErrorCode;
            } catch (System.ComponentModel.Win32Exception ex) {
                result = (uint)ex.NativeErrorCode;
            } catch {
                Settled = true;
                throw;
            }
            // Normalize HRESULT_FROM_WIN32 codes before classifying.
            if ((result & 0xffff0000) == 0x80070000) result &= 0xffff;
            // Example: 0x800700AA masks to 170 and stays unsettled, while the WMI not-found code
            // has a different high word and is compared unmasked.
            Settled = result != errorNotReady && result != errorBusy &&
                result != errorNotFound && result != errorRetry &&
                result != wmiNotFound;
        }
    }
    const string Scope = @"root\StandardCimv2";
    /// <summary>
    /// Pattern for this program's own adapters, matched case-insensitively anywhere in the
    /// description.
    /// </summary>
    const string OwnDescription = @"Wintun|sing-box|singbox|ralnebex|Xray Tunnel";
    /// <summary>
    /// Pattern for descriptions treated as conflicting when the interface type is not 131; the \b
    /// anchors restrict the short words to whole words.
    /// </summary>
    const string ConflictDescription = @"wintun|wireguard|tunnel|\btap\b|\btun\b|vpn|clash|mihomo|sing[- ]?box|stun|surge|tailscale|zerotier|outline|hysteria|nekoray|v2ray";

    /// <summary>
    /// Runs a WQL SELECT in Scope and copies the rows into a list; filter is appended unescaped and
    /// must begin with a space. The caller owns and must dispose every returned row.
    /// </summary>
    static List<ManagementObject> Query(string name, string filter = "") {
        var rows = new List<ManagementObject>();
        using (var searcher = new ManagementObjectSearcher(Scope,
            "SELECT * FROM " + name + filter))
        using (var collection = searcher.Get())
            foreach (ManagementObject row in collection) rows.Add(row);
        return rows;
    }
    /// <summary>
    /// A missing or null property reads as an empty string.
    /// </summary>
    static string Value(ManagementObject row, string name) {
        object value = row[name];
        return value == null ? "" : value.ToString();
    }
    /// <summary>
    /// Non-numeric or missing values read as 0, so 0 also means unknown in index and status
    /// comparisons.
    /// </summary>
    static uint Number(ManagementObject row, string name) {
        uint value;
        return UInt32.TryParse(Value(row, name), out value) ? value : 0;
    }
    static void DisposeRows(List<ManagementObject> rows) {
        foreach (var row in rows) row.Dispose();
    }
    /// <summary>
    /// Selects adapters whose description matches OwnDescription and that either carry the fixed
    /// /30 address or, when not running, have a GUID in knownIds; when running they must also be
    /// operationally up. Unparseable ids are skipped, rejected rows are disposed here, and selected
    /// rows pass to the caller.
    /// </summary>
    static List<Adapter> Targets(string[] knownIds, bool running) {
        var known = new HashSet<Guid>();
        foreach (string id in knownIds) {
            Guid parsed;
            if (Guid.TryParse(id, out parsed)) known.Add(parsed);
        }
        // First pass collects the interface indexes holding the fixed /30 address; those rows are
        // disposed before adapters are read.
        var rows = Query("MSFT_NetIPAddress");
        var addressed = new HashSet<uint>();
        try {
            foreach (var row in rows) {
                if (Value(row, "IPAddress") == "172.19.0.1" &&
                    Number(row, "PrefixLength") == 30)
                    addressed.Add(Number(row, "InterfaceIndex"));
            }
        } finally { DisposeRows(rows); }

        var result = new List<Adapter>();
        foreach (var row in Query("MSFT_NetAdapter")) {
            string id = Value(row, "InterfaceGuid");
            uint index = Number(row, "InterfaceIndex");
            bool ownText = Matches(Value(row, "InterfaceDescription"), OwnDescription);
            Guid parsed;
            bool up = Number(row, "InterfaceOperationalStatus") == 1;
            // Example: with running false, a down adapter with a known GUID and no address is
            // selected; with running true it is rejected, since known GUIDs are ignored and up is
            // required.
            if (ownText && (addressed.Contains(index) || (!running &&
                Guid.TryParse(id, out parsed) && known.Contains(parsed))) &&
                (!running || up)) {
                result.Add(new Adapter {
                    Id = id,
                    Index = index,
                    Up = up,
                    HasOwnAddress = addressed.Contains(index),
                    Instance = row
                });
            } else row.Dispose();
        }
        return result;
    }
    /// <summary>
    /// True when at least one own adapter is up and holds the fixed address; no known ids are
    /// consulted.
    /// </summary>
    public static bool IsRunning() {
        var adapters = Targets(new string[0], true);
        try { return adapters.Count > 0; }
        finally { foreach (var adapter in adapters) adapter.Instance.Dispose(); }
    }
    /// <summary>
    /// Returns GUID strings of own adapters found by address or by known id under the key ids; null
    /// ids count as empty.
    /// </summary>
    public static Dictionary<string, object> Capture(string[] ids) {
        var active = Targets(ids ?? new string[0], false);
        var result = new List<string>();
        try { foreach (var item in active) result.Add(item.Id); }
        finally { foreach (var item in active) item.Instance.Dispose(); }
        return new Dictionary<string, object> { { "ids", result.ToArray() } };
    }
    /// <summary>
    /// hasResidue becomes true when any target still holds the fixed address or has any IPv4 route
    /// other than the multicast and limited-broadcast prefixes.
    /// </summary>
    public static Dictionary<string, object> Inspect(string[] ids) {
        var active = Targets(ids ?? new string[0], false);
        var indexes = new HashSet<uint>();
        var result = new List<string>();
        bool residue = false;
        foreach (var adapter in active) {
            indexes.Add(adapter.Index);
            result.Add(adapter.Id);
            if (adapter.HasOwnAddress) residue = true;
            // Only index, id and address flag are needed afterwards, so each row is disposed
            // inside this loop.
            adapter.Instance.Dispose();
        }
        var routes = Query("MSFT_NetRoute");
        try {
            foreach (var row in routes) {
                string prefix = Value(row, "DestinationPrefix");
                if (indexes.Contains(Number(row, "InterfaceIndex")) &&
                    Number(row, "AddressFamily") == 2 &&
                    prefix != "224.0.0.0/4" && prefix != "255.255.255.255/32")
                    residue = true;
            }
        } finally { DisposeRows(routes); }
        return new Dictionary<string, object> {
            { "ids", result.ToArray() }, { "hasResidue", residue }
        };
    }
    /// <summary>
    /// Deletes every IPv4 route and the fixed /30 address on each target, then asks it to disable;
    /// each failed step is swallowed. With preserveActiveRoute, returns false before changing
    /// anything if some target is up with a capture route, and a changed identity throws after
    /// disposal.
    /// </summary>
    public static bool Repair(string[] ids, bool preserveActiveRoute) {
        var targets = Targets(ids ?? new string[0], false);
        List<ManagementObject> routes = null, addresses = null;
        try {
            // A target that still owns a capture route is active. Leave it in
            // place rather than removing its address or routes from under it.
            if (preserveActiveRoute) {
                foreach (var target in targets) {
                    if (HasActiveResidueRoute(target)) return false;
                }
            }
            // Routes and addresses are queried once and matched by index for every target.
            routes = Query("MSFT_NetRoute");
            addresses = Query("MSFT_NetIPAddress");
            foreach (var target in targets) {
                foreach (ManagementObject route in routes) {
                    if (Number(route, "InterfaceIndex") == target.Index &&
                        Number(route, "AddressFamily") == 2)
                        try { route.Delete(); } catch { }
                }
                foreach (var address in addresses) {
                    if (Number(address, "InterfaceIndex") == target.Index &&
                        Value(address, "IPAddress") == "172.19.0.1" &&
                        Number(address, "PrefixLength") == 30)
                        try { address.Delete(); } catch { }
                }
                // Never enable an adapter here; a failed disable is ignored.
                try { target.Instance.InvokeMethod("Disable", null); } catch { }
            }
            return true;
        } finally {
            // The lists stay null when the preserve check returns early, so they are disposed only
            // when they were queried.
            if (routes != null) DisposeRows(routes);
            if (addresses != null) DisposeRows(addresses);
            foreach (var target in targets) target.Instance.Dispose();
        }
    }
    static bool Matches(string value, string pattern) {
        return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Returns the first adapter whose InterfaceGuid parses to id and disposes every other row;
    /// null when none matches. The caller owns the result.
    /// </summary>
    static ManagementObject FindAdapter(Guid id) {
        var rows = Query("MSFT_NetAdapter");
        ManagementObject match = null;
        foreach (var row in rows) {
            Guid guid;
            if (match == null && Guid.TryParse(Value(row, "InterfaceGuid"), out guid) && guid == id)
                match = row;
            else row.Dispose();
        }
        return match;
    }
    /// <summary>
    /// False when HardwareInterface is missing or not a bool, so an adapter of unknown kind is
    /// never treated as virtual.
    /// </summary>
    private static bool IsVirtual(ManagementObject row) {
        return row["HardwareInterface"] is bool && !(bool)row["HardwareInterface"];
    }
    /// <summary>
    /// The declared family must agree with the parsed kind, otherwise false. Example: a 169.254.x.x
    /// address or one with a first byte of 224 or more fails for family 2; a link-local or
    /// multicast address fails for family 23.
    /// </summary>
    static bool HasUsableAddress(string value, uint family) {
        IPAddress parsed;
        if (!IPAddress.TryParse(value, out parsed) || IPAddress.IsLoopback(parsed)) return false;
        var b = parsed.GetAddressBytes();
        if (family == 2 && parsed.AddressFamily == AddressFamily.InterNetwork) {
            // APIPA/link-local and multicast addresses never qualify.
            return !Equals(parsed, IPAddress.Any) && b[0] < 224 &&
                !(b[0] == 169 && b[1] == 254);
        }
        if (family == 23 && parsed.AddressFamily == AddressFamily.InterNetworkV6) {
            return !Equals(parsed, IPAddress.IPv6Any) && !parsed.IsIPv6LinkLocal && b[0] != 0xff;
        }
        return false;
    }
    static bool IsCaptureRoute(uint family, string destination) {
        if (family == 2) return destination == "0.0.0.0/0" ||
            destination == "0.0.0.0/1" || destination == "128.0.0.0/1";
        return family == 23 && (destination == "::/0" || destination == "::/1" ||
            destination == "8000::/1" || destination == "2000::/3");
    }
    /// <summary>
    /// Refreshes the row and throws TUN_RESIDUE_CHANGED when it is no longer virtual or its GUID or
    /// index differs from the snapshot, so Repair never acts on a replaced adapter. Routes count
    /// here without a usable address.
    /// </summary>
    private static bool HasActiveResidueRoute(Adapter target) {
        var row = target.Instance;
        row.Get();
        Guid liveId, expectedId;
        if (!IsVirtual(row) || !Guid.TryParse(target.Id, out expectedId) ||
            !Guid.TryParse(Value(row, "InterfaceGuid"), out liveId) ||
            liveId != expectedId || Number(row, "InterfaceIndex") != target.Index)
            throw new IOException("TUN_RESIDUE_CHANGED");
        bool own;
        return Number(row, "InterfaceOperationalStatus") == 1 &&
            CaptureRoutes(row, out own, false).Count > 0;
    }
    /// <summary>
    /// Collects lowercased capture-route prefixes on the adapter's index, filtered by Store = 1.
    /// With requireUsableAddress, a route counts only when its family has a usable address on that
    /// index, and own is set when the fixed /30 address sits on an own-described adapter; otherwise
    /// own stays false.
    /// </summary>
    private static HashSet<string> CaptureRoutes(ManagementObject adapter, out bool own,
        bool requireUsableAddress = true) {
        uint index = Number(adapter, "InterfaceIndex");
        var result = new HashSet<string>();
        own = false;
        // Index 0 means missing or unparsed, so nothing is queried.
        if (index == 0) return result;
        string filter = " WHERE InterfaceIndex = " +
            index.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " AND Store = 1";
        var families = new HashSet<uint>();
        if (requireUsableAddress) {
            var addresses = Query("MSFT_NetIPAddress", filter);
            try {
                foreach (var row in addresses) {
                    // Only usable addresses count; mere adapter presence does not.
                    string address = Value(row, "IPAddress");
                    uint family = Number(row, "AddressFamily");
                    if (HasUsableAddress(address, family)) families.Add(family);
                    if (address == "172.19.0.1" && Number(row, "PrefixLength") == 30 &&
                        Matches(Value(adapter, "InterfaceDescription"), OwnDescription))
                        own = true;
                }
            } finally { DisposeRows(addresses); }
            // Without a usable address in any family no route could count, so the route query is
            // skipped.
            if (families.Count == 0) return result;
        }
        var routes = Query("MSFT_NetRoute", filter);
        try {
            foreach (var row in routes) {
                uint family = Number(row, "AddressFamily");
                string prefix = Value(row, "DestinationPrefix").ToLowerInvariant();
                if ((!requireUsableAddress || families.Contains(family)) && IsCaptureRoute(family, prefix))
                    result.Add(prefix);
            }
            return result;
        } finally { DisposeRows(routes); }
    }

    /// <summary>
    /// Invokes the named WMI method and returns its ReturnValue; a missing result throws instead of
    /// being read as success.
    /// </summary>
    private static uint ChangeAdminState(ManagementObject row, string method) {
        using (var result = row.InvokeMethod(method, null, null)) {
            if (result == null || result["ReturnValue"] == null)
                throw new IOException("TUN_ADAPTER_RESULT_MISSING");
            return Convert.ToUInt32(result["ReturnValue"], System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Polls every 100 ms until admin status 2 appears on the same identity, for at most 1500 ms or
    /// until expires if sooner. Example: a deadline 800 ms away allows about eight checks.
    /// </summary>
    private static bool ConfirmDisabled(DisabledAdapter target, long expires, bool requireAdminDown) {
        long confirmationEnd = Math.Min(expires, NowMilliseconds() + 1500);
        do {
            using (ManagementObject adapter = FindAdapter(target.Id)) {
                if (target.MatchesIdentity(adapter) &&
                    Number(adapter, "InterfaceAdminStatus") == 2) return true;
                // Without a strict admin-down requirement, disappearance or a
                // non-connected operational state also counts as disabled.
                if (!requireAdminDown && (adapter == null ||
                    Number(adapter, "InterfaceOperationalStatus") > 1)) return true;
            }
            if (NowMilliseconds() >= confirmationEnd) return false;
            Thread.Sleep(100);
        } while (NowMilliseconds() < confirmationEnd);
        return false;
    }
    /// <summary>
    /// Passes over the still-active records backwards, so RemoveAt keeps unvisited indexes valid.
    /// Admin-down adapters get throttled Enable calls before 8000 ms; admin-up ones leave once
    /// RestoreFailure passes; identity mismatches leave and force false; missing adapters stay and
    /// are retried. True only when every record was confirmed, and each distinct unresolved reason
    /// reaches diagnostic once.
    /// </summary>
    public static bool RestoreDisabled(List<DisabledAdapter> changed, Action<string> diagnostic = null) {
        var timer = Stopwatch.StartNew();
        bool ok = true;
        var active = new List<DisabledAdapter>(changed);
        var retries = new Dictionary<Guid, ConflictEnableRetry>();
        var finalReasons = new Dictionary<Guid, string>();
        foreach (var item in changed) retries[item.Id] = new ConflictEnableRetry();
        while (active.Count > 0) {
            for (int i = active.Count - 1; i >= 0; i--) {
                var change = active[i];
                // Preset so that an exception leaves this reason behind for the diagnostic.
                finalReasons[change.Id] = "inspection-failed";
                try {
                    using (var row = FindAdapter(change.Id)) {
                        if (row == null) {
                            finalReasons[change.Id] = "adapter-not-found";
                            continue;
                        }
                        if (!change.MatchesIdentity(row)) {
                            // The adapter no longer matches the recorded identity;
                            // leave it untouched.
                            finalReasons[change.Id] = "identity-mismatch";
                            ok = false;
                            active.RemoveAt(i);
                            continue;
                        }
                        uint admin = Number(row, "InterfaceAdminStatus");
                        var retry = retries[change.Id];
                        if (admin == 2) {
                            finalReasons[change.Id] = "admin-down";
                            // Re-enable with throttled, capped attempts and
                            // revalidate on a later pass.
                            if (timer.ElapsedMilliseconds < 8000) retry.TryEnable(timer.ElapsedMilliseconds,
                                delegate { return ChangeAdminState(row, "Enable"); });
                        }
                        else if (admin == 1) {
                            // Already up: stop enabling and verify its restored state.
                            retry.Settled = true;
                            string failure = change.RestoreFailure(row);
                            if (failure == null) {
                                finalReasons.Remove(change.Id);
                                active.RemoveAt(i);
                            }
                            else finalReasons[change.Id] = failure;
                        }
                        else finalReasons[change.Id] = "admin-not-up";
                    }
                } catch {
                    // Continue through all bounded attempts; final result remains
                    // fail-closed if this adapter could not be restored.
                }
            }
            // The loop ends when every record is confirmed or 8000 ms have passed, sleeping at
            // most 100 ms between passes.
            long waitMilliseconds = 8000 - timer.ElapsedMilliseconds;
            if (active.Count == 0 || waitMilliseconds <= 0) break;
            Thread.Sleep((int)Math.Min(100, waitMilliseconds));
        }
        if (diagnostic != null && finalReasons.Count > 0) {
            foreach (string reason in new HashSet<string>(finalReasons.Values))
                diagnostic("conflict-tun:restore-unconfirmed reason=" + reason);
        }
        return ok && active.Count == 0;
    }
    /// <summary>
    /// Accepts the plain Win32 code, its HRESULT form and the WMI access-denied status.
    /// </summary>
    private static bool AccessDenied(uint code) {
        return code == 5 || code == 0x80070005 || code == 0x80041003;
    }
    private static long NowMilliseconds() {
        // Milliseconds since the Unix epoch, the scale on which expires is compared.
        return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L;
    }
    /// <summary>
    /// Returns OK or a line ERROR|CONFLICT_TUN|state|guid|code. expires must lie within the next
    /// 15000 ms and values must hold 1 to 16 non-empty GUIDs; duplicates collapse. Adapters that
    /// are down or lack capture routes are skipped. The first failure rolls back every adapter
    /// recorded so far and returns, with changed still listing the records.
    /// </summary>
    public static string DisableConflicts(string[] values, long expires,
        bool requireAdminDown, out List<DisabledAdapter> changed) {
        changed = new List<DisabledAdapter>();
        var ids = new List<Guid>();
        var seen = new HashSet<Guid>();
        long now = NowMilliseconds();
        if (expires < now || expires > now + 15000)
            return "ERROR|CONFLICT_TUN|timeout||";
        if (values.Length == 0 || values.Length > 16) return "ERROR|CONFLICT_TUN|invalidTarget||";
        foreach (string value in values) {
            Guid id;
            // Format D accepts only the hyphenated 36-character form, so other GUID spellings are
            // rejected.
            if (!Guid.TryParseExact(value, "D", out id) || id == Guid.Empty)
                return "ERROR|CONFLICT_TUN|invalidTarget||";
            if (seen.Add(id)) ids.Add(id);
        }
        foreach (var id in ids) {
            string state = "verificationFailed";
            uint code = 0;
            try {
                using (var adapter = FindAdapter(id)) {
                    // continue inside using still disposes the row and moves to the next id
                    // without reporting anything.
                    if (adapter == null || Number(adapter, "InterfaceOperationalStatus") != 1) continue;
                    uint index = Number(adapter, "InterfaceIndex");
                    bool own;
                    var routes = CaptureRoutes(adapter, out own);
                    if (routes.Count == 0) continue;
                    // Revalidate live state before disabling.
                    try { adapter.Get(); }
                    catch (ManagementException ex) {
                        // An adapter that vanished between reads is skipped rather than treated as
                        // a failure.
                        if (ex.ErrorCode == ManagementStatus.NotFound) continue;
                        throw;
                    }
                    if (Number(adapter, "InterfaceOperationalStatus") != 1) continue;
                    string description = Value(adapter, "InterfaceDescription");
                    Guid currentId;
                    // Any change since the first read, an own adapter, a non-virtual one, admin
                    // status other than 1, an excluded transition-interface description, or a type
                    // and description that do not mark it as conflicting, ends the call with
                    // stateChanged.
                    if (own || Number(adapter, "InterfaceIndex") != index ||
                        !Guid.TryParse(Value(adapter, "InterfaceGuid"), out currentId) ||
                        currentId != id || !IsVirtual(adapter) ||
                        Number(adapter, "InterfaceAdminStatus") != 1 ||
                        Matches(description, "teredo|isatap|6to4") ||
                        (Number(adapter, "InterfaceType") != 131 &&
                            !Matches(description, ConflictDescription))) {
                        state = "stateChanged";
                    } else if (expires < NowMilliseconds()) {
                        state = "timeout";
                    } else {
                        // Record the adapter before disabling it so it can be restored.
                        state = "disableFailed";
                        var change = new DisabledAdapter(id, adapter, routes);
                        changed.Add(change);
                        // A nonzero ReturnValue keeps disableFailed, or accessDenied for access
                        // codes, and the record remains in changed so the rollback re-enables it.
                        code = ChangeAdminState(adapter, "Disable");
                        if (code == 0) {
                            state = "verificationFailed";
                            bool confirmed = ConfirmDisabled(change, expires, requireAdminDown);
                            if (expires < NowMilliseconds()) state = "timeout";
                            else {
                                // Confirmed before the deadline: move on to the next id.
                                if (confirmed) continue;
                                state = "disableFailed";
                            }
                        } else if (AccessDenied(code)) state = "accessDenied";
                    }
                }
            } catch (UnauthorizedAccessException) { state = "accessDenied"; }
            catch (ManagementException ex) {
                code = (uint)ex.ErrorCode;
                if (AccessDenied(code)) state = "accessDenied";
            } catch (System.ComponentModel.Win32Exception ex) {
                code = (uint)ex.NativeErrorCode;
                if (AccessDenied(code)) state = "accessDenied";
            } catch { }
            // Reached only on failure, since every success path continues; a failed rollback
            // overrides the state.
            if (!RestoreDisabled(changed)) state = "rollbackFailed";
            return "ERROR|CONFLICT_TUN|" + state + "|" + id.ToString("D") + "|" +
                code.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return "OK";
    }
}
