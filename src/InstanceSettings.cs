namespace CalraVan;

/// <summary>
/// Paramètres enregistrés d'une instance, lus et écrits en JSON par InstanceStore.
/// </summary>
internal sealed class InstanceSettings
{
    public string? Name { get; set; }
    public string? Token { get; set; }
    public bool AutoStart { get; set; }
    public bool Windowed { get; set; }
    public bool Configured { get; set; }

    /// <summary>1-based, as Monitors.Get takes it.</summary>
    public int Monitor { get; set; } = 1;

    public double Width { get; set; } = 1280;
    public double Height { get; set; } = 720;
    public int? Slot { get; set; }

    /// <summary>Same mode, monitor and size. The name is compared by the caller.</summary>
    public bool SameDisplay(InstanceSettings other)
    {
        return Windowed == other.Windowed && Monitor == other.Monitor && Width == other.Width && Height == other.Height;
    }
}
