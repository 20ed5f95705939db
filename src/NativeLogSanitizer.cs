using System.Text.RegularExpressions;

/// <summary>
/// Keeps every reply and log line on one line.
/// </summary>
internal static class NativeLogSanitizer
{
    internal static string Clean(string value)
    { return value == null ? "" : Regex.Replace(value, @"\p{Cc}", " "); }

    /// <summary>
    /// The detail is the last field of an ERROR|... reply, so it carries no '|'.
    /// </summary>
    internal static string StatusDetail(string value) { return Clean(value).Replace('|', '/'); }
}
