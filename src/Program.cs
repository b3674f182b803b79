/*
 * Runs either as a supervisor or, with --child, as the player window, and both roles share one
 * InstanceStore for logs and settings. The supervisor relaunches its own executable with the
 * persistent arguments plus --child, checks it every ten seconds and chooses from its exit code
 * whether to stop, relaunch, or delete the instance. Uninstall instead removes auto-start and
 * kills the other processes with the same executable name.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace CalraVan;

/// <summary>
/// Point d'entrée. Sans --child, le processus surveille : il relance l'affichage
/// quand celui-ci tombe ou se fige. Avec --child, il est l'affichage.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Options o = Options.Parse(args);
        if (o.Uninstall)
        {
            Uninstall();
            return 0;
        }

        InstanceStore store = new InstanceStore(o.Instance);

        Mutex? single = null;
        if (!o.Child)
        {
            // The mutex name is per instance, so a second supervisor for the same instance exits
            // with 0. The child skips this because its supervisor already holds the mutex.
            single = new Mutex(true, "Local\\CalraVan." + o.Instance, out bool created);
            if (!created)
                return 0;
        }

        int code = !o.Child ? Supervise(o, store) : RunWindow(o, store);
        // Keeps the mutex reachable until Main returns, so it cannot be collected and its handle
        // closed while supervision runs.
        GC.KeepAlive(single);
        return code;
    }

    /// <summary>
    /// Relance l'affichage. 43 : désinstallation de l'instance. 0 et 3 : fin
    /// voulue. 42 : relance immédiate. Le reste est une chute, et cinq chutes
    /// en une minute espacent les relances.
    /// </summary>
    static int Supervise(Options o, InstanceStore store)
    {
        Log.Write(store, "superviseur " + Device.Version + ", instance " + o.Instance);
        AutoStart.Set(o.Instance, store.Load().AutoStart, o.Persistent);

        var crashes = new Queue<DateTime>();
        while (true)
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (string arg in o.Persistent)
                start.ArgumentList.Add(arg);
            start.ArgumentList.Add("--child");

            using Process child = Process.Start(start)!;

            int frozen = 0;
            // frozen counts consecutive non-responding checks, and one responding check resets it.
            // Six checks at ten seconds means about a minute frozen before the kill. If Responding
            // throws, the check counts as responding.
            while (!child.WaitForExit(10000))
            {
                bool responding = true;
                try { responding = child.Responding; } catch { }

                frozen = responding ? 0 : frozen + 1;
                if (frozen >= 6)
                {
                    Log.Write(store, "affichage figé : arrêt");
                    try { child.Kill(true); } catch { }
                    break;
                }
            }

            // Waits again after a kill so that ExitCode can be read.
            child.WaitForExit();
            int code = child.ExitCode;
            Log.Write(store, $"affichage terminé, code {code}");

            if (code == PlayerWindow.ExitRemoved)
            {
                store.Delete();
                return 0;
            }

            if (code == 0 || code == PlayerWindow.ExitNoRuntime)
                return code;

            if (code == PlayerWindow.ExitRestart)
                continue;

            DateTime now = DateTime.UtcNow;
            crashes.Enqueue(now);
            // Sliding one-minute window: with crashes at 0, 10, 20, 30 and 40 s, all five remain,
            // so the next relaunch waits 30 s.
            while (crashes.Count > 0 && now - crashes.Peek() > TimeSpan.FromMinutes(1))
                crashes.Dequeue();

            Thread.Sleep(crashes.Count >= 5 ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(2));
        }
    }

    static int RunWindow(Options o, InstanceStore store)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) =>
        {
            Log.Write(store, "erreur : " + e.Exception?.ToString());
            e.Handled = true;
            // Code 10 is none of the supervisor's special codes, so it counts as a crash and the
            // window is relaunched.
            app.Shutdown(10);
        };

        return app.Run(new PlayerWindow(o, store, InstanceStore.Server()));
    }

    /// <summary>Retire le démarrage automatique et arrête les autres processus du lecteur.</summary>
    static void Uninstall()
    {
        AutoStart.RemoveAll();

        int self = Environment.ProcessId;
        string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
        foreach (Process process in Process.GetProcessesByName(name))
        {
            try
            {
                if (process.Id != self)
                    process.Kill(true);
            }
            catch { }
            finally
            {
                process.Dispose();
            }
        }
    }
}
