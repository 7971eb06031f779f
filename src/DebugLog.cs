/*
 * Appends one line per reported exception to debug.log, holding a timestamp, the area, the
 * exception type and its HRESULT, but not the message. Any write failure is ignored.
 */
namespace SendFileOverWiFi;

internal static class DebugLog
{
    static readonly string path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SendFile over WiFi", "debug.log");

    internal static void Error(string area, Exception error)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{area}] {error.GetType().Name}; HRESULT=0x{error.HResult:X8}\n");
        }
        catch { }
    }
}
