using System.Windows.Forms;

namespace CalraVan;

/// <summary>Moniteurs numérotés à partir de 1, dans l'ordre de Screen.AllScreens.</summary>
internal static class Monitors
{
    /// <summary>
    /// The monitor numbered <paramref name="number"/>, or the primary one where there is no such
    /// number. Bounds and work area are in the pixels SetWindowPos takes.
    /// </summary>
    public static (int Number, int X, int Y, int Width, int Height, int WorkX, int WorkY, int WorkWidth, int WorkHeight)
        Get(int number)
    {
        var screens = Screen.AllScreens;
        var index = number >= 1 && number <= screens.Length ? number - 1 : Array.FindIndex(screens, s => s.Primary);
        var screen = screens[index];
        var bounds = screen.Bounds;
        var work = screen.WorkingArea;
        return (index + 1, bounds.X, bounds.Y, bounds.Width, bounds.Height, work.X, work.Y, work.Width, work.Height);
    }
}
