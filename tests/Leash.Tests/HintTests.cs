/*
 * Checks the raven hints and the settings text. Each topic is told once per player, nothing is
 * told with RavenHints off, and the settings file describes its entries in the chosen language.
 */
using System.Linq;
using Xunit;

namespace Leash.Tests;

public class HintTests
{
    /// <summary>
    /// Counts the message log lines that open with the raven prefix followed by this topic and a
    /// colon.
    /// </summary>
    static int Ravens(string topic) => MessageHud.Log.Count(m => m.StartsWith("Raven: " + topic + ":"));

    [Fact]
    public void RavenExplainsLeashLassoAndBaitOnceEach()
    {
        var player = World.Start();
        World.Frames("wait 60");
        Assert.Equal(1, Ravens("The leash"));
        Assert.Equal(1, Ravens("The lasso"));
        Assert.Equal(1, Ravens("Bait"));
        // The bag empties and fills again: the same player is not told twice.
        var bag = player.GetInventory();
        // The first bag item that Item.Is accepts is taken as the leash and removed, and a new
        // WelvotraLeash is added later.
        var leash = bag.GetAllItems().First(Item.Is);
        bag.RemoveItem(leash);
        World.Frames("wait 60");
        bag.AddItem("WelvotraLeash", 1);
        World.Frames("wait 60");
        Assert.Equal(1, Ravens("The leash"));
    }

    [Fact]
    public void RavenIsSilentWithTheSettingOff()
    {
        // After the language, World.Start takes config lines, here a section header and a key.
        World.Start("English", "[Leash]", "RavenHints = false");
        World.Frames("wait 60");
        Assert.DoesNotContain(MessageHud.Log, m => m.StartsWith("Raven: "));
    }

    [Fact]
    public void SettingsAreDescribedInThePlayersLanguage()
    {
        World.Start("English");
        Assert.Contains("## Length of a new leash, m.", World.Settings);
        Assert.Contains("## What the trough is built of (at the workbench).", World.Settings);
        World.Start("Russian");
        Assert.Contains("## Длина нового поводка, м.", World.Settings);
    }
}
