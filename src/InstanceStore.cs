using System.IO;
using System.Text.Json;

namespace CalraVan;

/// <summary>
/// Dossier d'une instance : %LOCALAPPDATA%\CalraVan\&lt;instance&gt;\, avec ses paramètres,
/// son journal et les données WebView2.
/// </summary>
internal sealed class InstanceStore
{
    private const string SettingsName = "settings.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string folder;

    public InstanceStore(string instance)
    {
        folder = Path.Combine(Root, instance);
    }

    private static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalraVan");

    /// <summary>Each instance has its own WebView2 profile, so its own localStorage.</summary>
    public string WebViewDir => Path.Combine(folder, "WebView2");

    public string LogFile => Path.Combine(folder, "player.log");

    /// <summary>Whether this instance has settings saved, readable or not.</summary>
    public bool Saved => File.Exists(Path.Combine(folder, SettingsName));

    public InstanceSettings Load()
    {
        return Read(Path.Combine(folder, SettingsName)) ?? new InstanceSettings();
    }

    public void Save(InstanceSettings settings)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, SettingsName), JsonSerializer.Serialize(settings, Json));
    }

    public void Delete()
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>The server's base URL, from server.txt beside the program.</summary>
    public static string Server()
    {
        return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.txt")).Trim();
    }

    public static string PlayerUrl(string server)
    {
        return server.TrimEnd('/') + "/player/";
    }

    /// <summary>Every instance with readable saved settings.</summary>
    public static IEnumerable<(string Name, InstanceSettings Settings)> All()
    {
        if (!Directory.Exists(Root))
        {
            yield break;
        }

        foreach (var dir in Directory.GetDirectories(Root))
        {
            if (Read(Path.Combine(dir, SettingsName)) is { } settings)
            {
                yield return (Path.GetFileName(dir), settings);
            }
        }
    }

    /// <summary>Missing or unreadable settings give null.</summary>
    private static InstanceSettings? Read(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<InstanceSettings>(File.ReadAllText(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
