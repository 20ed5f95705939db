/*
 * Judges whether an installed deployment can be reused, updated or must be reinstalled, and writes
 * the ACLs and manifest that the judgement relies on. Verify runs seven timed stages over the code
 * tree, the code ACL, trusted-files.json, the file hashes, the runtime folder and its ACL, and the
 * service registration. It then maps the result and the mismatch reasons to an action.
 * BeginDeployment deletes the manifest, and MarkVerifiedManifest rewrites it with verified set to
 * true, a flag that TrustedFiles demands before it rehashes the listed files. Every path is
 * checked for reparse points before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Trust checks of the deployed service files: reparse points, file hashes, the trusted-files.json
/// manifest that PublishManifest writes, and the ACLs of the code, runtime and state folders.
/// </summary>
internal static class ArkTunNativeSecurity
{
    /// <summary>
    /// These are the built-in Administrators, LocalSystem and built-in Users SIDs. Only the first
    /// two count as trusted owners or writers.
    /// </summary>
    private const string Administrators = "S-1-5-32-544";
    private const string LocalSystem = "S-1-5-18";
    private const string Users = "S-1-5-32-545";
    private const string ManifestName = "trusted-files.json";
    private const InheritanceFlags Inherited = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
    // Write data, append, write EA, delete child, write attributes, delete, write DAC, write
    // owner, generic all and generic write: any of these lets a principal change the code.
    private const uint WriteRights = 0x500D0156u;

    /// <summary>
    /// A missing path passes, so callers can check a marker before it exists.
    /// </summary>
    internal static void AssertNoReparse(string path)
    {
        // Failures other than absence, such as access denied, propagate.
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("TUN_UNTRUSTED_REPARSE_POINT");
    }

    internal static string Hash(string path) { return ArkTunNativeDeployment.AuxiliaryImageHash(path); }

    private static bool Trusted(string sid) { return sid == Administrators || sid == LocalSystem; }

    /// <summary>
    /// A null dictionary or a missing key gives null, which the callers' type and equality tests
    /// then reject.
    /// </summary>
    private static object Value(Dictionary<string, object> values, string key)
    {
        object value;
        return values != null && values.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// Null means the file is absent, cannot be parsed, or is not a JSON object at the top level.
    /// The reparse check comes first, so a linked manifest throws instead.
    /// </summary>
    private static Dictionary<string, object> ReadManifest(string codeDir)
    {
        var path = Path.Combine(codeDir, ManifestName);
        AssertNoReparse(path);
        if (!File.Exists(path)) return null;
        try
        {
            return new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// The files of a schema 1 manifest with an int protocol, or null when the manifest is not of
    /// that form or names a file outside the allowed list.
    /// </summary>
    private static Dictionary<string, object> ManifestFiles(Dictionary<string, object> manifest)
    {
        var files = Value(manifest, "files") as Dictionary<string, object>;
        // Equals compares boxed type and value, so the schema must come back as the int 1.
        if (!Equals(Value(manifest, "schema"), 1) || !(Value(manifest, "protocol") is int) ||
            files == null) return null;
        // One unknown file name or one non-string hash rejects the whole manifest; nothing is
        // skipped.
        foreach (var entry in files)
            if (Array.IndexOf(ArkTunNativeDeployment.Allowed, entry.Key) < 0 || !(entry.Value is string))
                return null;
        return files;
    }

    private static bool SameHash(string path, object hash)
    {
        AssertNoReparse(path);
        // A missing file never matches. Hashes that differ only in letter case are treated as
        // equal.
        return File.Exists(path) &&
            string.Equals(Hash(path), hash as string, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws rather than returning null. The manifest must pass ManifestFiles and carry verified
    /// true, and each listed file must exist with its recorded hash.
    /// </summary>
    private static Dictionary<string, object> TrustedFiles(string codeDir)
    {
        var manifest = ReadManifest(codeDir);
        var files = ManifestFiles(manifest);
        if (files == null || !Equals(Value(manifest, "verified"), true))
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_MANIFEST");
        foreach (var entry in files)
            if (!SameHash(Path.Combine(codeDir, entry.Key), entry.Value))
                throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_MANIFEST");
        return files;
    }

    internal static void AssertTrustedManifest(string codeDir) { TrustedFiles(codeDir); }

    internal static string ResolveTrustedLibrary(string requested, string codeDir)
    {
        // This succeeds only when a trusted manifest lists libarknet.dll. It then returns
        // requested as a full path, resolved against the current directory when relative.
        if (!TrustedFiles(codeDir).ContainsKey("libarknet.dll"))
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_MANIFEST");
        return Path.GetFullPath(requested);
    }

    private static bool OwnerTrusted(DirectorySecurity security)
    { return Trusted(security.GetOwner(typeof(SecurityIdentifier)).Value); }

    /// <summary>
    /// Inherited rules are included, so a write grant that comes from a parent folder also fails
    /// the ACL checks.
    /// </summary>
    private static AuthorizationRuleCollection Rules(DirectorySecurity security)
    { return security.GetAccessRules(true, true, typeof(SecurityIdentifier)); }

    private static DirectorySecurity FolderSecurity(string path)
    { return Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner); }

    /// <summary>
    /// Each of the seven stages is timed in order. A stage that does not hold makes the deployment
    /// untrusted while the later stages still run; an exception ends the check with action fail.
    /// </summary>
    internal static Dictionary<string, object> Verify(string codeDir, string workDir,
        string userSid, int protocol, Dictionary<string, string> expected)
    {
        // Every stage starts at 0, so the result lists all seven even when an exception ends the
        // run early.
        var durations = new Dictionary<string, object>();
        foreach (var name in new[] { "codeTree", "codeAcl", "manifest", "fileHashes",
            "runtimeTree", "runtimeAcl", "scm" })
            durations[name] = 0L;
        var changed = new List<string>();
        var mismatches = new List<string>();
        var deploymentTrusted = true;
        object actualProtocol = null;
        Dictionary<string, object> manifest = null;
        // These are set at the start of each stage, so an escaping exception can be reported with
        // the stage and path that failed.
        string stage = null, target = null;
        // A false result marks the deployment untrusted, and the later stages still run. The
        // duration is stored in finally, so a stage that throws is still timed.
        Action<string, string, Func<bool>> run = delegate (string name, string path, Func<bool> check)
        {
            stage = name; target = path;
            var clock = Stopwatch.StartNew();
            try { if (!check()) deploymentTrusted = false; }
            finally { durations[name] = clock.ElapsedMilliseconds; }
        };
        try
        {
            run("codeTree", codeDir, delegate
            {
                AssertNoReparse(codeDir);
                if (!Directory.Exists(codeDir)) return false;
                // Only allowed code files, the manifest and a folder named state may sit directly
                // in the code folder. A reparse point among them throws and ends Verify with
                // action fail.
                foreach (var item in Directory.GetFileSystemEntries(codeDir))
                {
                    AssertNoReparse(item);
                    var name = Path.GetFileName(item);
                    if (Directory.Exists(item) ? name != "state" :
                        Array.IndexOf(ArkTunNativeDeployment.Allowed, name) < 0 && name != ManifestName)
                        return false;
                }
                return true;
            });
            run("codeAcl", codeDir, delegate
            {
                if (!Directory.Exists(codeDir)) return false;
                var security = FolderSecurity(codeDir);
                if (!OwnerTrusted(security)) return false;
                // Deny rules are ignored. Any allow rule for an untrusted principal that includes
                // one of the write rights fails the stage.
                foreach (FileSystemAccessRule rule in Rules(security))
                    if (rule.AccessControlType == AccessControlType.Allow &&
                        !Trusted(rule.IdentityReference.Value) &&
                        ((uint)rule.FileSystemRights & WriteRights) != 0) return false;
                return true;
            });
            // A malformed manifest fails this stage. A well-formed one instead adds mismatch
            // reasons, which later choose between update and install.
            run("manifest", Path.Combine(codeDir, ManifestName), delegate
            {
                manifest = ReadManifest(codeDir);
                if (ManifestFiles(manifest) == null) return false;
                // ManifestFiles has just confirmed that protocol is an int, so the cast below
                // cannot fail.
                actualProtocol = manifest["protocol"];
                if ((int)actualProtocol != protocol) mismatches.Add("protocol");
                if (!string.Equals(Value(manifest, "userSid") as string, userSid,
                    StringComparison.OrdinalIgnoreCase)) mismatches.Add("userSid");
                // The recorded path is compared with workDir as text, ignoring case only, so
                // another spelling of the same folder counts as a mismatch.
                if (!string.Equals(Value(manifest, "runtimePath") as string, workDir,
                    StringComparison.OrdinalIgnoreCase)) mismatches.Add("runtimePath");
                return true;
            });
            run("fileHashes", codeDir, delegate
            {
                // Every allowed name is hashed, whether expected or not. A name missing from
                // expected counts as changed only if the file exists.
                var actual = new Dictionary<string, string>();
                foreach (var name in ArkTunNativeDeployment.Allowed)
                {
                    var path = Path.Combine(codeDir, name);
                    string hash;
                    AssertNoReparse(path);
                    actual[name] = File.Exists(path) ? Hash(path) : null;
                    // For example, if expected lists libarknet.dll but the file is absent, actual
                    // is null, the comparison fails, and both changedFiles and mismatchReasons
                    // gain an entry.
                    if (expected.TryGetValue(name, out hash) ?
                        !string.Equals(actual[name], hash, StringComparison.OrdinalIgnoreCase) : actual[name] != null)
                    { changed.Add(name); mismatches.Add("file:" + name); }
                }
                // This reuses the manifest read in the manifest stage, so an invalid one fails
                // here too. Listed keys are all in Allowed, so actual holds each of them.
                var files = ManifestFiles(manifest);
                if (files == null) return false;
                foreach (var entry in files)
                    if (!string.Equals(actual[entry.Key], (string)entry.Value, StringComparison.OrdinalIgnoreCase))
                        return false;
                return true;
            });
            run("runtimeTree", workDir, delegate
            { AssertNoReparse(workDir); return Directory.Exists(workDir); });
            run("runtimeAcl", workDir, delegate
            {
                if (!Directory.Exists(workDir)) return false;
                var security = FolderSecurity(workDir);
                if (!OwnerTrusted(security)) return false;
                // Passes only when some allow rule grants userSid every Modify right. A partial
                // grant, or a grant only to another principal, does not count.
                foreach (FileSystemAccessRule rule in Rules(security))
                    if (rule.AccessControlType == AccessControlType.Allow &&
                        string.Equals(rule.IdentityReference.Value, userSid, StringComparison.OrdinalIgnoreCase) &&
                        (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify) return true;
                return false;
            });
            run("scm", codeDir, delegate
            {
                // An IOException from the registration check makes the deployment untrusted. Any
                // other exception ends Verify with fail.
                if (!ArkTunNativeDeployment.ServiceInstalled()) return false;
                try { ArkTunNativeDeployment.AssertServiceRegistration(codeDir); return true; }
                catch (IOException) { return false; }
            });
        }
        catch (Exception exception)
        {
            // The exception message becomes the failure code. Stages that never ran keep duration
            // 0.
            return VerifyResult(protocol, actualProtocol, false, false, "fail", changed, mismatches,
                durations, exception.Message, stage, target);
        }
        // Reuse needs every stage to hold with no mismatch. Update needs every stage to hold with
        // only protocol or file mismatches. Anything else is install. For example, a manifest
        // protocol of 3 against an expected 4 gives update, but a different userSid gives install.
        var trusted = deploymentTrusted && mismatches.Count == 0;
        var action = trusted ? "reuse" : deploymentTrusted && !mismatches.Contains("userSid") &&
            !mismatches.Contains("runtimePath") ? "update" : "install";
        return VerifyResult(protocol, actualProtocol, trusted, deploymentTrusted, action, changed,
            mismatches, durations, null, null, null);
    }

    private static Dictionary<string, object> VerifyResult(int protocol, object actualProtocol,
        bool trusted, bool deploymentTrusted, string action, List<string> changed,
        List<string> mismatches, Dictionary<string, object> durations, string failureCode,
        string failureStage, string failureTarget)
    {
        return new Dictionary<string, object>
        {
            { "schema", 1 }, { "expectedProtocol", protocol }, { "actualProtocol", actualProtocol },
            { "trusted", trusted }, { "deploymentTrusted", deploymentTrusted }, { "action", action },
            { "changedFiles", changed.ToArray() }, { "mismatchReasons", mismatches.ToArray() },
            { "failureCode", failureCode }, { "failureStage", failureStage },
            { "failureTarget", failureTarget }, { "stageDurationsMs", durations }
        };
    }

    /// <summary>
    /// The manifest goes first, so a deployment cut short is never trusted or started.
    /// </summary>
    internal static void BeginDeployment(string codeDir)
    {
        var path = Path.Combine(codeDir, ManifestName);
        AssertNoReparse(path);
        if (!File.Exists(path)) return;
        // The read-only attribute is cleared first because File.Delete refuses read-only files.
        ArkTunNativeDeployment.ClearReadOnly(path);
        File.Delete(path);
    }

    internal static void MarkVerifiedManifest(string codeDir, string workDir, string userSid,
        int protocol, Dictionary<string, string> expected, Dictionary<string, object> verifiedResult)
    {
        // The verified result is checked before the manifest is read or changed.
        if (!ArkTunNativeDeployment.VerifiedForReuse(verifiedResult, protocol))
            throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_MANIFEST");
        var manifest = ReadManifest(codeDir);
        var files = ManifestFiles(manifest);
        // The manifest on disk must match the caller's values: the same protocol, user SID and
        // runtime path, and exactly the expected file names with equal hashes, ignoring case.
        var matches = files != null && Equals(manifest["protocol"], protocol) &&
            string.Equals(Value(manifest, "userSid") as string, userSid, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Value(manifest, "runtimePath") as string, workDir, StringComparison.OrdinalIgnoreCase) &&
            files.Count == expected.Count;
        if (matches)
            foreach (var entry in expected)
                if (!string.Equals(Value(files, entry.Key) as string, entry.Value, StringComparison.OrdinalIgnoreCase))
                    matches = false;
        if (!matches) throw new IOException("TUN_UNTRUSTED_DEPLOYMENT_MANIFEST");
        manifest["verified"] = true;
        var path = Path.Combine(codeDir, ManifestName);
        // The new text goes to a temporary file in the same folder and is swapped in with
        // File.Replace, whose target is known to exist here. Finally removes the temporary file if
        // the write or swap failed.
        var temporary = Path.Combine(codeDir, ".native-manifest-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(manifest), new UTF8Encoding(false));
            File.Replace(temporary, path, null);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Administrators own the object, the DACL is protected, Administrators and SYSTEM have full
    /// control and sid gets rights; a folder passes every entry on to its children.
    /// </summary>
    private static T Protected<T>(T security, InheritanceFlags inheritance, string sid,
        FileSystemRights rights) where T : FileSystemSecurity
    {
        var administrators = new SecurityIdentifier(Administrators);
        security.SetOwner(administrators);
        // The DACL is protected and inherited entries are not kept, so only the three rules added
        // below remain.
        security.SetAccessRuleProtection(true, false);
        foreach (var identity in new[] { administrators, new SecurityIdentifier(LocalSystem) })
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                inheritance, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), rights,
            inheritance, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    private static void ApplyFolder(string path, DirectorySecurity security)
    {
        AssertNoReparse(path);
        Directory.CreateDirectory(path);
        Directory.SetAccessControl(path, security);
    }

    internal static void SetCodeRootAcl(string path)
    {
        ApplyFolder(path, Protected(new DirectorySecurity(), Inherited, Users,
            FileSystemRights.ReadAndExecute));
    }

    internal static void SetCodeAcl(string path)
    {
        AssertNoReparse(path);
        // Only the folder and its direct files are set; subfolders are not visited. Files get the
        // same three rules without inheritance.
        Directory.SetAccessControl(path, Protected(new DirectorySecurity(), Inherited, Users,
            FileSystemRights.ReadAndExecute));
        foreach (var file in Directory.GetFiles(path))
        {
            AssertNoReparse(file);
            File.SetAccessControl(file, Protected(new FileSecurity(), InheritanceFlags.None, Users,
                FileSystemRights.ReadAndExecute));
        }
    }

    internal static void SetCodeFileAcl(string codeDir, string path)
    {
        // path must sit directly in codeDir. A trailing backslash on codeDir is trimmed, so a file
        // in a subfolder or elsewhere throws.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
            Path.GetFullPath(codeDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("TUN_UNTRUSTED_CODE_TREE");
        AssertNoReparse(path);
        var security = new FileSecurity();
        security.SetOwner(new SecurityIdentifier(Administrators));
        // An unprotected, empty DACL drops every explicit entry, so the file inherits codeDir's.
        security.SetAccessRuleProtection(false, false);
        File.SetAccessControl(path, security);
    }

    internal static void SetRuntimeAcl(string path, string sid)
    { ApplyFolder(path, Protected(new DirectorySecurity(), Inherited, sid, FileSystemRights.Modify)); }

    /// <summary>
    /// The user may read the state and create files in the folder itself, so it can hand over the
    /// files that PrepareStateFile then locks.
    /// </summary>
    internal static void SetStateAcl(string path, string sid)
    {
        // CreateFiles is added without inheritance flags, so it applies to the folder alone, while
        // ReadAndExecute passes on to the children.
        var security = Protected(new DirectorySecurity(), Inherited, sid, FileSystemRights.ReadAndExecute);
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
            FileSystemRights.CreateFiles, AccessControlType.Allow));
        ApplyFolder(path, security);
    }
}
