/*
 * Times and records deployment steps separately for each thread, then prints them as one JSON
 * line. Begin makes an instance the thread's collector under a parent stage name, and Target sets
 * the file name. Both return scopes whose Dispose puts back the earlier values, so nested scopes
 * unwind in reverse order. Run executes an operation. While a collector is set, Run also appends
 * an entry with the duration, the outcome and the count Retry built up under the same parent and
 * target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;

/// <summary>
/// Records the per-file steps of a deployment stage: while a Begin scope is open on a thread, the
/// static Run calls made on it are timed and kept under that stage, with the file that Target
/// names and the retries counted for it.
/// </summary>
internal sealed class ArkTunDeploymentDetails
{
    /// <summary>
    /// These are thread-static, so each thread has its own collector. Without a Begin on this
    /// thread it is null, and Run only calls the operation.
    /// </summary>
    [ThreadStatic] private static ArkTunDeploymentDetails current;
    [ThreadStatic] private static string parent;
    [ThreadStatic] private static string target;
    private readonly List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
    private readonly Dictionary<string, int> retries = new Dictionary<string, int>();

    private sealed class Scope : IDisposable
    {
        private Action restore;
        internal Scope(Action value) { restore = value; }
        public void Dispose()
        {
            // The action is cleared before it runs, so a second Dispose restores nothing and
            // cannot undo a later scope.
            var action = restore; restore = null;
            if (action != null) action();
        }
    }

    internal IDisposable Begin(string stage)
    {
        var previous = current;
        var previousParent = parent;
        current = this; parent = stage;
        return new Scope(delegate { current = previous; parent = previousParent; });
    }

    internal static IDisposable Target(string name)
    {
        var previous = target;
        target = name;
        return new Scope(delegate { target = previous; });
    }

    /// <summary>
    /// For example, parent "copy" and target "libarknet.dll" give "copy|libarknet.dll". A null part
    /// concatenates as empty text.
    /// </summary>
    private static string RetryKey() { return parent + "|" + target; }

    internal static void Retry()
    {
        if (current == null) return;
        int count;
        current.retries.TryGetValue(RetryKey(), out count);
        current.retries[RetryKey()] = count + 1;
    }

    internal static T Run<T>(string stage, Func<T> operation)
    {
        var details = current;
        if (details == null) return operation();
        var entry = new Dictionary<string, object>
        { { "parentStage", parent }, { "target", target }, { "stage", stage } };
        // The collector and key are captured before the operation runs, so Retry calls made inside
        // it are counted for this entry.
        var key = RetryKey();
        var clock = Stopwatch.StartNew();
        var success = false;
        try
        {
            var output = operation();
            success = true;
            return output;
        }
        finally
        {
            // This runs on failure too, so a throwing step is still recorded with success false
            // before the exception propagates.
            int count;
            details.retries.TryGetValue(key, out count);
            entry["durationMs"] = clock.ElapsedMilliseconds;
            entry["success"] = success;
            entry["retries"] = count;
            details.entries.Add(entry);
        }
    }

    internal static void Run(string stage, Action operation)
    { Run<int>(stage, () => { operation(); return 0; }); }

    internal void Write()
    {
        try
        {
            // Any serialization or console exception is swallowed, so Write itself never throws.
            Console.WriteLine("ARK_TUN_DEPLOYMENT_DETAILS|" +
                new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                { { "schema", 1 }, { "entries", entries.ToArray() } }));
        }
        catch (Exception) { }
    }
}
