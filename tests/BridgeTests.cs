/*
 * Builds each Bridge with callbacks that append their name, and any JSON argument, to one list.
 * Each test then asserts which callbacks ran and in what order. xUnit creates a new test class
 * object for every test, so the list starts empty each time.
 */
using System.Text.Json;
using Xunit;

namespace CalraVan;

public class BridgeTests
{
    private readonly List<string> calls = new();

    private Bridge Create(string instance)
    {
        return new Bridge(instance,
            () => calls.Add("restart"),
            json => calls.Add("config " + json),
            () => calls.Add("unpaired"),
            json => calls.Add("kiosk " + json),
            () => calls.Add("wipe"),
            () => calls.Add("unlock"));
    }

    [Fact]
    public void DeviceInfoCarriesTheInstanceAndTheVersion()
    {
        // DeviceInfo returns a JSON string, so parsing it checks the format as well as the
        // instance and version fields.
        using var info = JsonDocument.Parse(Create("a1").DeviceInfo());
        Assert.Equal("a1", info.RootElement.GetProperty("instance").GetString());
        Assert.Equal(Device.Version, info.RootElement.GetProperty("version").GetString());
    }

    [Fact]
    public void EachCallReachesItsOwnCallback()
    {
        var bridge = Create("default");
        bridge.Restart();
        bridge.Config("{\"name\":\"A\"}");
        bridge.Kiosk("{\"lock\":true}");
        bridge.KioskWipe();
        bridge.KioskUnlock();
        Assert.Equal(new[] { "restart", "config {\"name\":\"A\"}", "kiosk {\"lock\":true}", "wipe", "unlock" }, calls);
    }

    [Fact]
    public void UnpairedRemovesOnlyAnInstanceOtherThanDefault()
    {
        // Unpaired on "default" returns false before touching any callback, so the list stays
        // empty.
        Assert.False(Create("default").Unpaired());
        Assert.Empty(calls);

        // Any other name runs the unpaired callback exactly once and returns true.
        Assert.True(Create("a1").Unpaired());
        Assert.Equal(new[] { "unpaired" }, calls);
    }
}
