/*
 * Plays scripted frames through World and checks the captured gui text and the boar's ZDO to
 * confirm the pet window shows the pet and changes its length, command and a setting.
 */
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class WindowTests
{
    [Fact]
    public void WindowShowsPetsAndGivesLengthCommandsAndSettings()
    {
        Player player = World.Start();
        // The length read next comes from these frames, before the window opens, so it is the
        // baseline the "›" click must raise by exactly 1.
        World.Frames("look Boar", "L", "look");
        ZDO boar = World.Get<ZNetView>("Boar").GetZDO();
        float length = boar.GetFloat(Link.KLength);

        string seen = World.Frames("LeftShift L", "wait 1");
        Assert.True(Window.Open);
        Assert.Matches(@"gui: Boar: health \d+/\d+", seen);
        Assert.Contains("gui: [stay]", seen);
        Assert.Contains("gui: Pets on the map:", seen);
        Assert.Contains("gui: [x] HelpInFight", seen);

        World.Frames("click ›", "click stay", "click HelpInFight");
        Assert.Equal(length + 1f, boar.GetFloat(Link.KLength));
        Assert.Equal((int)Command.Stay, boar.GetInt(Link.KCommand));
        // HelpInFight showed as "[x]" before the click, so one click must turn it false.
        Assert.False(Plugin.HelpInFight.Value);

        // The player does not walk while it is open; Escape closes it, Shift+L opens and closes it.
        Vector3 at = player.transform.position;
        World.Frames("W", "W", "W", "W", "W");
        // Five W frames must move the player less than 0.01 while the window is open, and more
        // than 0.1 once it is closed.
        Assert.True(Vector3.Distance(at, player.transform.position) < 0.01f);
        World.Frames("Escape");
        Assert.False(Window.Open);
        Assert.False(Menu.IsVisible());
        World.Frames("LeftShift L", "wait 1", "LeftShift L");
        Assert.False(Window.Open);
        World.Frames("W", "W", "W", "W", "W");
        Assert.True(Vector3.Distance(at, player.transform.position) > 0.1f);
    }
}
