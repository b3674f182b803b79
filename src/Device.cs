namespace CalraVan;

internal static class Device
{
    /// <summary>The program's version, from its assembly.</summary>
    public static string Version => typeof(Device).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
}
