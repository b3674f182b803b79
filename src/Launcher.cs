using System.Diagnostics;

namespace CalraVan;

/// <summary>Ouvre un autre écran comme instance à part, avec son propre superviseur.</summary>
internal static class Launcher
{
    public static void Open(string instance, InstanceSettings settings)
    {
        // An instance saved before keeps its own settings.
        var store = new InstanceStore(instance);
        if (!store.Saved)
        {
            store.Save(settings);
        }

        // A supervisor already running for that instance holds its mutex, so this one exits at once.
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        start.ArgumentList.Add("--instance");
        start.ArgumentList.Add(instance);
        Process.Start(start)?.Dispose();
    }
}
