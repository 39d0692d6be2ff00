/*
 * Drives a started game through scripted frames and checks the pet command wheel: scrolling while
 * G is held picks a command, and the pick is then sent to the pet and read back from its ZDO.
 * World.Frames returns the gui and msg lines of those frames, which the asserts search. Each test
 * first leashes the wolf with L. The last test checks that a leashed wolf joins a fight the player
 * is in, under the HelpInFight setting.
 */
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class CommandTests
{
    /// <summary>
    /// Reads the command stored on the named creature's ZDO as an int, to compare with a Command
    /// value cast to int.
    /// </summary>
    static int CommandOf(string name) => World.Get<ZNetView>(name).GetZDO().GetInt(Link.KCommand);

    static float Distance(string a, Vector3 b) => Vector3.Distance(World.Named(a).transform.position, b);

    [Fact]
    public void CommandWheelGivesTheShownCommandToLeashedPets()
    {
        Player player = World.Start();
        Commands.Selected = Command.Heel; // one selection per game, as at its start
        World.Frames("look Wolf", "L", "look");
        // Kept so the check below can show that the wheel's scroll does not also zoom the camera.
        float zoom = GameCamera.instance.m_distance;

        // One wheel step of -1 moves the shown choice from heel to stay, and both appear in the
        // gui lines.
        string seen = World.Frames("G", "G wheel -1");
        Assert.Contains("gui: Command: ‹ heel ›", seen);
        Assert.Contains("gui: Command: ‹ stay ›", seen);
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        Assert.Contains("msg: Command: stay", World.Frames("wait 1"));
        Assert.Equal((int)Command.Stay, CommandOf("Wolf"));

        // It stays on its spot while I walk away.
        Vector3 spot = World.Named("Wolf").transform.position;
        World.Frames("walk -13 -9", "wait 250");
        // The wolf is within 2 m of its spot while the player is over 12 m away, so it did not
        // follow.
        Assert.True(Distance("Wolf", spot) < 2f);
        Assert.True(Distance("Player", spot) > 12f);

        // Sent at the lox from its spot: beyond the leash.
        Assert.Contains("msg: The target is beyond the leash", World.Frames("look Lox", "G wheel -1", "G wheel -1", "wait 1"));

        // Back to heel, then at the lox.
        Assert.Contains("msg: Command: heel", World.Frames("G wheel -1", "G wheel -1", "wait 1"));
        // 200 frames let the wolf come back under heel to within 7 m of the player.
        World.Frames("wait 200");
        Assert.Equal((int)Command.Heel, CommandOf("Wolf"));
        Assert.True(Distance("Wolf", player.transform.position) < 7f);
        // The lox wanders; it is put within the wolf's reach.
        World.Named("Lox").transform.position = World.Named("Wolf").transform.position + new Vector3(-3f, 0f, -3f);
        // From heel, two steps of +1 pick the command that sends the wolf at the lox, which is now
        // within its reach.
        Assert.Contains("msg: Get it! (1)", World.Frames("G wheel 1", "G wheel 1", "wait 1"));
        World.Frames("wait 5");
        // After 5 frames the wolf's AI targets the lox.
        Assert.Equal(World.Get<Character>("Lox"), World.Get<MonsterAI>("Wolf").m_targetCreature);
    }

    [Fact]
    public void ComeWhistlesAndCallsPetsBackToHeel()
    {
        World.Start();
        Commands.Selected = Command.Heel;
        // The wolf starts on stay, so the Come below has a change to show.
        World.Frames("look Wolf", "L", "look", "G wheel -1", "wait 1");
        Assert.Equal((int)Command.Stay, CommandOf("Wolf"));

        // From stay, two +1 steps pick Come, which sets the command back to heel.
        Assert.Contains("msg: Come!", World.Frames("G wheel 1", "G wheel 1", "wait 1"));
        Assert.Equal((int)Command.Heel, CommandOf("Wolf"));
        // Played once here: the RPC's echo to myself is dropped.
        Assert.Single(Engine.All<AudioSource>(), s => s.clip != null && s.clip.name == "WelvotraLeashWhistle" && s.isPlaying);

        World.Frames("wait 60");
        // With the whistle sound off, pressing G alone sends the selected Come again, but no
        // whistle object is left in the scene.
        Plugin.WhistleSound.Value = false;
        Assert.Contains("msg: Come!", World.Frames("G", "wait 1"));
        Assert.Null(World.Named("WelvotraLeashWhistle"));
    }

    [Fact]
    public void LeashedPetsGoForWhatIHitAndWhatHitsMeUnlessHelpInFightIsOff()
    {
        Player player = World.Start();
        World.Frames("look Wolf", "L", "look", "walk -13 -9", "wait 200");
        var lox = World.Get<Character>("Lox");
        var wolf = World.Get<MonsterAI>("Wolf");
        Assert.Null(wolf.m_targetCreature);

        Plugin.HelpInFight.Value = false;
        // World.Hit takes the one hit first and the hitter second: here the lox hits the player
        // and then the player hits the lox, and with HelpInFight off neither draws the wolf.
        World.Hit(lox, player, 5f);
        World.Hit(player, lox, 5f);
        World.Frames("wait 5");
        Assert.Null(wolf.m_targetCreature);

        Plugin.HelpInFight.Value = true;
        // The lox hitting the player is enough for the wolf to take it as its target.
        World.Hit(player, lox, 5f);
        World.Frames("wait 5");
        Assert.Equal(lox, wolf.m_targetCreature);

        // Forgotten, then the lox is hit by me.
        World.Get<Link>("Wolf").assist = null;
        wolf.m_targetCreature = null;
        World.Hit(lox, player, 5f);
        World.Frames("wait 5");
        Assert.Equal(lox, wolf.m_targetCreature);
    }
}
