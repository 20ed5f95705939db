using System.IO;

/// <summary>
/// Tells an encrypted launch log by its signature. It only detects; it decodes nothing.
/// </summary>
internal static class ArkEncryptedLog
{
    internal static readonly byte[] Magic = { (byte)'A', (byte)'R', (byte)'K', (byte)'E', (byte)'L', (byte)'O', (byte)'G', 1 };

    /// <summary>
    /// The stream's position is left where it was.
    /// </summary>
    internal static bool HasMagic(Stream stream)
    {
        var position = stream.Position;
        try
        {
            var buffer = new byte[Magic.Length];
            int read = 0, count;
            while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += count;
            if (read < buffer.Length) return false;
            for (int index = 0; index < buffer.Length; index++)
                if (buffer[index] != Magic[index]) return false;
            return true;
        }
        finally { stream.Position = position; }
    }
}
