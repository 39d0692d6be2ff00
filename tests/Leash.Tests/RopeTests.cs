using System.Linq;
using UnityEngine;
using Xunit;

namespace Leash.Tests;

public class RopeTests
{
    static Mesh Rope() => Engine.All<MeshFilter>().FirstOrDefault(f => f.gameObject.name == "WelvotraLeashRope")?.sharedMesh;

    [Fact]
    public void LeashDrawsRopeFromHandOrPostToNeck()
    {
        var player = World.Start();
        var neck = World.Named("Boar").transform.Find("Neck");
        World.Frames("look Boar", "L", "wait 20");
        var rope = Rope();
        // High quality: 16 points, 2 rings a span, 8 sides (and a seam) a ring.
        Assert.Equal(31 * 9, rope.vertices.Length);
        Assert.True(Vector3.Distance(rope.vertices[0], player.GetComponent<VisEquipment>().m_leftHand.position) < 0.1f);
        Assert.True(Vector3.Distance(rope.vertices[^1], neck.position) < 0.1f);

        // Tied to the pole at its full length, the light rope lies on the ground.
        World.Frames("look wood_pole2", "L", "wait 100");
        rope = Rope();
        Assert.True(Vector3.Distance(rope.vertices[0], World.Named("wood_pole2").transform.position) < 2.5f);
        Assert.True(Vector3.Distance(rope.vertices[^1], neck.position) < 0.1f);
        Assert.InRange(rope.vertices.Min(v => v.y), 0f, 0.1f);

        // A rope laid out sagging into the ground is lifted onto it, not thrown up by the lift.
        var sim = new VerletRope(9);
        for (int step = 0; step < 3; step++)
            sim.Step(new V3(0, 0.5, 0), new V3(4, 0.5, 0), new V3(0, 1, 0), 6, 0.02, 4, 0.02, (i, p) => -p.Y);
        Assert.All(sim.P, p => Assert.InRange(p.Y, 0, 1));
    }

    [Fact]
    public void RopeFollowsQualityPhysicsShowRopeCollarAndDrawDistance()
    {
        World.Start();
        World.Frames("look Boar", "L", "look wood_pole2", "L", "wait 100");
        Plugin.RopeQuality.Value = Plugin.Quality.Low;
        Plugin.RopePhysics.Value = false;
        Plugin.ShowCollar.Value = true;
        World.Frames("wait 5");
        // Low quality: 8 points and 4 sides; without physics the plain sagging curve, which does
        // not rest on the ground.
        Assert.Equal(15 * 5, Rope().vertices.Length);
        Assert.True(Rope().vertices.Min(v => v.y) < 0f);
        Assert.Contains(Engine.All<MeshFilter>(), f => f.gameObject.name == "WelvotraLeashCollar");

        World.Frames("walk 60 60", "wait 1000");
        Assert.Null(Rope());
        World.Frames("walk 0 0", "wait 1000");
        Assert.NotNull(Rope());
        Plugin.ShowRope.Value = false;
        World.Frames("wait 1");
        Assert.Null(Rope());
    }
}
