/*
 * Tests Options.Parse. Switches match in any case, and an instance name that fails the pattern
 * leaves "default". Persistent keeps only the arguments an autostart command should repeat.
 */
using Xunit;

namespace CalraVan;

public class OptionsTests
{
    [Fact]
    public void ParseTakesSwitchesInAnyCaseAndSkipsAnInvalidInstanceName()
    {
        var named = Options.Parse(new[] { "--INSTANCE", "lobby_2", "--DevTools" });
        Assert.Equal("lobby_2", named.Instance);
        Assert.True(named.DevTools);

        // "bad name" fails the pattern, so it is not taken and the next pass reads it as an unknown switch.
        var invalid = Options.Parse(new[] { "--instance", "bad name", "--child", "--Uninstall" });
        Assert.Equal("default", invalid.Instance);
        Assert.True(invalid.Child);
        Assert.True(invalid.Uninstall);
        Assert.False(invalid.DevTools);
    }

    [Fact]
    public void PersistentKeepsInstanceAndDevToolsButNeverChildOrUninstall()
    {
        Assert.Empty(Options.Parse(new[] { "--child" }).Persistent);
        // Persistent keeps the input order of the kept arguments and drops --child and --uninstall
        // wherever they appear.
        Assert.Equal(new[] { "--instance", "a1", "--devtools" },
            Options.Parse(new[] { "--child", "--instance", "a1", "--uninstall", "--devtools" }).Persistent);
        Assert.Equal(new[] { "--devtools" }, Options.Parse(new[] { "--devtools" }).Persistent);
    }
}
