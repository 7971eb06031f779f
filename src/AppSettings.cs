/*
 * Holds user preferences and trusted devices as one object, persisted as indented JSON in
 * settings.json under the local application data folder.
 */
using System.Text.Json;

namespace SendFileOverWiFi;

public sealed class AppSettings
{
    public string DisplayName { get; set; } = Environment.MachineName;
    public string Theme { get; set; } = "system";
    public string Language { get; set; } = "";
    public string ReceiveDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public bool PreserveDates { get; set; }
    public Dictionary<string, string> TrustedDevices { get; set; } = new();
    public PendingOutgoingTransfer? PendingOutgoing { get; set; }

    private static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SendFile over WiFi");

    private static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or one holding JSON null, yields defaults rather
    /// than throwing.
    /// </summary>
    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        // Creating the folder first lets the very first save succeed. The whole file is rewritten
        // on every save.
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
