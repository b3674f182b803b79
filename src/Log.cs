using System.IO;

namespace CalraVan;

/// <summary>
/// Journal d'une instance. Le superviseur et l'affichage y écrivent en même temps.
/// </summary>
internal static class Log
{
    public static void Write(InstanceStore store, string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store.LogFile)!);
            // Shared for reading and writing, so the other process can append at the same time.
            using var stream = new FileStream(store.LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream);
            writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
        }
        catch
        {
            // Logging never stops the player.
        }
    }
}
