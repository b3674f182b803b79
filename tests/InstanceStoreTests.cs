/*
 * Tests InstanceStore against the real local application data folder. Each test object gets its
 * own instance name from a new GUID, and every test deletes that folder in finally. This keeps
 * runs from sharing or leaving settings behind.
 */
using System.IO;
using Xunit;

namespace CalraVan;

public class InstanceStoreTests
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name is a single path segment.
    /// </summary>
    private readonly string instance = "test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void SavedSettingsLoadBackAreListedAndDeleted()
    {
        var store = new InstanceStore(instance);
        try
        {
            // A fractional width such as 1366.5 checks that a double survives the JSON round trip
            // exactly.
            store.Save(new InstanceSettings { Name = "Hall", Token = "t0k", Windowed = true, Monitor = 2, Width = 1366.5, Height = 768, Slot = 3 });

            var loaded = store.Load();
            Assert.Equal(("Hall", "t0k", true, 2, 1366.5, 768.0, (int?) 3),
                (loaded.Name, loaded.Token, loaded.Windowed, loaded.Monitor, loaded.Width, loaded.Height, loaded.Slot));
            Assert.Equal("Hall", InstanceStore.All().Single(i => i.Name == instance).Settings.Name);

            store.Delete();
            Assert.DoesNotContain(InstanceStore.All(), i => i.Name == instance);
            // After Delete the settings file is gone, so Load falls back to a new InstanceSettings
            // whose Token is null.
            Assert.Null(store.Load().Token);
        }
        finally
        {
            // Delete checks that the folder exists first, so calling it again after the test's own
            // Delete does nothing.
            store.Delete();
        }
    }

    [Fact]
    public void MissingOrUnreadableSettingsLoadTheDefaults()
    {
        var store = new InstanceStore(instance);
        try
        {
            var missing = store.Load();
            Assert.Equal((1, 1280.0, 720.0, false), (missing.Monitor, missing.Width, missing.Height, missing.Configured));

            store.Save(new InstanceSettings { Monitor = 2 });
            // settings.json sits in the same folder as the log, so this overwrites the saved file
            // with invalid JSON. Read then returns null: Load gives the default Monitor 1 instead
            // of 2, and All skips the folder.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(store.LogFile)!, "settings.json"), "{ not json");
            Assert.Equal(1, store.Load().Monitor);
            Assert.DoesNotContain(InstanceStore.All(), i => i.Name == instance);
        }
        finally
        {
            store.Delete();
        }
    }

    [Fact]
    public void PlayerUrlIsTheServerFileWithThePlayerPath()
    {
        Assert.Equal("http://localhost:8080/player/", InstanceStore.PlayerUrl(InstanceStore.Server()));
        // The trailing slash is trimmed before "/player/" is appended, so there is no double
        // slash.
        Assert.Equal("https://cms.example/player/", InstanceStore.PlayerUrl("https://cms.example/"));
    }

    [Fact]
    public void SameDisplayComparesModeMonitorAndSizeOnly()
    {
        // The name and token differ from the current settings, yet SameDisplay still returns true
        // because it ignores them.
        var current = new InstanceSettings { Name = "A", Windowed = true, Monitor = 2, Width = 800, Height = 600 };
        Assert.True(current.SameDisplay(new InstanceSettings { Name = "B", Token = "x", Windowed = true, Monitor = 2, Width = 800, Height = 600 }));
        Assert.False(current.SameDisplay(new InstanceSettings { Windowed = false, Monitor = 2, Width = 800, Height = 600 }));
        Assert.False(current.SameDisplay(new InstanceSettings { Windowed = true, Monitor = 1, Width = 800, Height = 600 }));
        Assert.False(current.SameDisplay(new InstanceSettings { Windowed = true, Monitor = 2, Width = 801, Height = 600 }));
        Assert.False(current.SameDisplay(new InstanceSettings { Windowed = true, Monitor = 2, Width = 800, Height = 601 }));
    }
}
