/*
 * Throws a lasso at an aimed creature and makes a wild catch pull away now and then. Throw passes
 * a series of checks: cooldown, a free lasso, a target in range, a Link, not already leashed, not
 * tamed, and small enough. Only then does it spend durability and roll the catch chance. A hit
 * hands off to Leash.Hook, then sets the rope length and the first jerk time on the link. Struggle
 * uses nextJerk and jerkUntil on the link to alternate pull phases and rests, and Jerking reports
 * whether a pull is under way.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Leash;

/// <summary>
/// The lasso. Aim and press the leash key: a wild creature may be caught, and a catch struggles on the rope.
/// </summary>
internal static class Lasso
{
    /// <summary>
    /// The time before which another throw is refused; it is set only once an attempt reaches the
    /// roll.
    /// </summary>
    private static float ready;

    internal static Character Aimed(float range)
    {
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        var player = Player.m_localPlayer;
        if (cam == null || player == null) return null;

        // The cast reaches 8 units past range and takes hits nearest first. The first character
        // other than the player decides the result: it is returned only if within range of the
        // player, otherwise null, without looking further.
        foreach (var hit in Physics.SphereCastAll(cam.position, 0.3f, cam.forward, range + 8f,
                     ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var c = hit.collider.GetComponentInParent<Character>();
            if (c == null || c == player) continue;
            return Vector3.Distance(c.transform.position, player.transform.position) <= range ? c : null;
        }

        return null;
    }

    internal static bool Throw(Player player)
    {
        if (Time.time < ready) return false;
        // Picks the free lasso with the most durability.
        var lasso = Item.FreeOf(player, Kind.Lasso).OrderByDescending(i => i.m_durability).FirstOrDefault();
        if (lasso == null) return false;

        var range = Plugin.LassoRange.Value;
        var c = Aimed(range);
        if (c == null || c.IsPlayer() || c.IsDead()) return false;

        var link = c.GetComponent<Link>();
        if (link == null)
        {
            player.Message(MessageHud.MessageType.Center, Plugin.T("Лассо его не удержит", "The lasso cannot hold that"));
            // true means the press was handled with a message or a throw; false means nothing was
            // attempted.
            return true;
        }

        link.Refresh();
        if (link.Leashed)
        {
            player.Message(MessageHud.MessageType.Center, Plugin.T("Он уже на поводке", "It is already on a leash"));
            return true;
        }

        // A tamed creature gets false and no message.
        if (c.IsTamed()) return false;

        // The health cap is the configured maximum multiplied by a factor derived from the lasso's
        // quality.
        if (!LeashMath.Catchable(Utils.GetPrefabName(c.gameObject), Plugin.LassoCreatures.Value,
                c.GetMaxHealth(), Plugin.LassoMaxHealth.Value * LeashMath.LassoLevel(lasso.m_quality)))
        {
            player.Message(MessageHud.MessageType.Center, Plugin.T("Слишком крупный для лассо", "Too big for a lasso"));
            return true;
        }

        // Cooldown and durability cost apply only after every check, so refused throws cost
        // nothing, but misses do.
        ready = Time.time + 1.5f;
        lasso.m_durability -= 1f;

        var dist = Vector3.Distance(c.transform.position, player.transform.position);
        var running = c.GetVelocity().magnitude > 3f;
        var chance = LeashMath.LassoChance(dist, range, running, Plugin.LassoChance.Value / 100.0);
        // Bait adds 0.3, capped at 0.95: 0.5 becomes 0.8, and 0.8 becomes 0.95.
        if (Bait.Calm(c)) chance = Math.Min(0.95, chance + 0.3);

        player.StartEmote("point", true); // the throw
        if (UnityEngine.Random.value > chance)
        {
            player.Message(MessageHud.MessageType.Center,
                Plugin.T($"Мимо ({chance * 100:0}%)", $"Missed ({chance * 100:0}%)"));
            return true;
        }

        Leash.Hook(player, link, lasso);
        // The rope length is the catch distance clamped between the configured minimum and the
        // lasso's maximum. For example, a catch at 2 with a minimum of 3 gives 3.
        link.nview.GetZDO().Set(Link.KLength,
            Mathf.Clamp(Mathf.Max(dist, Plugin.MinLength.Value), Plugin.MinLength.Value,
                Plugin.MaxLengthOf(Kind.Lasso).Value));
        link.Refresh();
        link.nextJerk = Time.time + UnityEngine.Random.Range(1f, 3f);
        player.Message(MessageHud.MessageType.Center,
            Plugin.T("Поймал: " + Leash.Name(link) + "!", "Caught: " + Leash.Name(link) + "!"));
        return true;
    }

    /// <summary>A wild catch on a lasso pulls away from the anchor from time to time.</summary>
    internal static bool Struggle(Link link, Vector3 anchor, float dt)
    {
        // No pull for a non-lasso link, a catch that isn't wild, or a calmed one.
        if (link.kind != Kind.Lasso || !link.Wild || Bait.Calm(link.character)) return false;

        // When due, starts a pull lasting 0.6–1.4 s and schedules the next one 2.5–6 s after it
        // ends.
        if (Time.time >= link.nextJerk)
        {
            link.jerkUntil = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);
            link.nextJerk = link.jerkUntil + UnityEngine.Random.Range(2.5f, 6f);
        }

        if (Time.time >= link.jerkUntil) return false;

        var body = link.character.m_body;
        if (body != null)
        {
            // В сторону от якоря по горизонтали: на планете под ногами не вверх, а по касательной
            // к поверхности.
            var up = Planet.Up(anchor);
            var away = link.transform.position - anchor;
            away -= up * Vector3.Dot(away, up);
            // Very close to the anchor the flattened direction is unreliable, so the creature's
            // facing is used instead.
            if (away.sqrMagnitude < 0.01f) away = link.transform.forward;
            away.Normalize();
            // Only the missing part of the step, and only through the body.
            var want = Mathf.Max(link.character.m_runSpeed, 4f);
            // With a target of 6 and a current speed of 2 along away, 4 is added; at a speed of 7,
            // nothing is added.
            var cur = body.linearVelocity;
            body.linearVelocity = cur + away * Mathf.Max(0f, want - Vector3.Dot(cur, away));
            link.character.SetMoveDir(away);
        }

        return true;
    }

    /// <summary>
    /// True only during the pull window of a wild lasso catch.
    /// </summary>
    internal static bool Jerking(Link link) => link.kind == Kind.Lasso && link.Wild && Time.time < link.jerkUntil;
}
