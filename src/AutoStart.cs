/*
 * Keeps one value per instance under the current user's Run key so that instance starts at
 * sign-in. Set writes or deletes that instance's value. RemoveAll deletes every value whose name
 * starts with the prefix.
 */
using Microsoft.Win32;

namespace CalraVan;

/// <summary>
/// Démarrage à l'ouverture de session : une valeur par instance sous la clé Run de l'utilisateur.
/// </summary>
internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Prefix = "CalraVan.";

    public static void Set(string instance, bool on, IReadOnlyList<string> persistent)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
        {
            // The program path is quoted and put first, then the persistent arguments follow in
            // order. For example, ["--instance", "a1"] gives "<program path>" --instance a1.
            var command = string.Join(" ", persistent.Select(Quote).Prepend($"\"{Environment.ProcessPath}\""));
            key.SetValue(Prefix + instance, command);
        }
        else
        {
            // Passing false means a value that is already absent throws nothing.
            key.DeleteValue(Prefix + instance, false);
        }
    }

    public static void RemoveAll()
    {
        // OpenSubKey returns null when the Run key does not exist, and then there is nothing to
        // remove.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key == null)
        {
            return;
        }

        foreach (var name in key.GetValueNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)))
        {
            key.DeleteValue(name, false);
        }
    }

    private static string Quote(string argument)
    {
        // An empty argument becomes "" and "bad name" becomes "bad name" in quotes. Without the
        // quotes the command line would drop the first or split the second.
        return argument.Length == 0 || argument.Any(char.IsWhiteSpace) ? $"\"{argument}\"" : argument;
    }
}
