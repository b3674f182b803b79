/*
 * Writes two lines to a fresh instance's log and checks they come back in order. Each line starts
 * with a yyyy-MM-dd HH:mm:ss timestamp and a space. The instance folder is removed in finally.
 */
using System.IO;
using Xunit;

namespace CalraVan;

public class LogTests
{
    [Fact]
    public void LinesComeBackInOrderWithATimestamp()
    {
        var store = new InstanceStore("test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Log.Write(store, "superviseur 1.0, instance a1");
            Log.Write(store, "affichage terminé, code 42");

            var lines = File.ReadAllLines(store.LogFile);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} superviseur 1\.0, instance a1$", lines[0]);
            Assert.EndsWith(" affichage terminé, code 42", lines[1]);
        }
        finally
        {
            store.Delete();
        }
    }
}
