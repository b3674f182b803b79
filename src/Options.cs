/*
 * Turns command-line switches into an instance name and flags, and rebuilds the list of switches
 * that should carry over to a relaunch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CalraVan;

sealed class Options
{
    public string Instance = "default";
    public bool Child, DevTools, Uninstall;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++) switch (args[i].ToLowerInvariant())
        {
            // An invalid or missing value leaves the instance at its current value, and the next
            // argument is then read as a switch.
            case "--instance": if (i + 1 < args.Length && Regex.IsMatch(args[i + 1], @"^[A-Za-z0-9_-]{1,40}$")) o.Instance = args[++i]; break;
            case "--child": o.Child = true; break;
            case "--devtools": o.DevTools = true; break;
            case "--uninstall": o.Uninstall = true; break;
        }
        return o;
    }

    /// <summary>
    /// Instance "work" with DevTools gives "--instance work --devtools". Child and Uninstall are
    /// never carried over.
    /// </summary>
    public IReadOnlyList<string> Persistent => new[] { "--instance", Instance }.Where(_ => Instance != "default").Concat(DevTools ? new[] { "--devtools" } : Array.Empty<string>()).ToList();
}
