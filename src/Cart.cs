using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Leash;

// Cart
// A link may be hitched to a cart's shaft. The hitching client
// takes the cart's ownership and ties the cart to the link's body
// with a spring joint; the link then moves as fast as the cart's
// load allows.
internal static class Cart
{
    // The vagon's mark of its horse: the hitched link's ZDO id.
    internal static readonly KeyValuePair<int, int> Horse =
        ZDO.GetHashZDOID("welvotra_leash_horse");

    /// <summary>
    /// One timer for all hitched links; they are measured together.
    /// </summary>
    private static float timer;

    internal static ZDOID HorseOf(Vagon vagon)
    {
        ZNetView nview = vagon != null ? vagon.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid()
            ? nview.GetZDO().GetZDOID(Horse)
            : ZDOID.None;
    }

    // The spot at the back, where the vagon ties: in the link's
    // own space - the link is scaled, its parts are not.
    private static Vector3 BackLocal(Link link, Vagon vagon)
    {
        Character c = link.character;
        Vector3 scale = link.transform.lossyScale;
        // The connected anchor lies in the link's scaled local space, so world lengths are divided
        // by its scale; 0.01 guards against zero. Radius 1 at scale 2 gives z = -0.45.
        return new Vector3(0f,
            vagon.m_attachOffset.y / Mathf.Max(scale.y, 0.01f),
            -c.GetRadius() * 0.9f / Mathf.Max(scale.z, 0.01f));
    }

    // Us: hitch the nearest of our loose, led links to the
    // vagon. The link's pull sets the load it can haul.
    internal static bool Hitch(Player player, Vagon vagon)
    {
        ZNetView znet = vagon.GetComponent<ZNetView>();
        if (znet == null || !znet.IsValid())
        {
            return false;
        }
        // One horse per cart, and none while a player already pulls it.
        if (!HorseOf(vagon).IsNone())
        {
            player.Message(MessageHud.MessageType.Center,
                Plugin.T("Телега уже запряжена", "The cart is already hitched"));
            return false;
        }
        if (vagon.IsAttached())
        {
            player.Message(MessageHud.MessageType.Center,
                Plugin.T("Телегу кто-то тянет", "Someone is pulling the cart"));
            return false;
        }
        Link link = Leash.Mine
            .Where(l => l.Led && !l.Hitched && !l.Wild)
            .OrderBy(l => Vector3.Distance(l.transform.position, vagon.transform.position))
            .FirstOrDefault();
        if (link == null)
        {
            player.Message(MessageHud.MessageType.Center,
                Plugin.T("Сначала возьми зверя на поводок", "Leash a creature first"));
            return false;
        }
        // Measured from the cart's centre, not its shaft: leash length plus 12 m.
        if (Vector3.Distance(link.transform.position, vagon.transform.position) > link.length + 12f)
        {
            player.Message(MessageHud.MessageType.Center,
                Plugin.T("Зверь слишком далеко от телеги", "The creature is too far from the cart"));
            return false;
        }
        // The cart is ours, so our joint drives it.
        if (!znet.IsOwner())
        {
            // Claimed before the joint is made, so this client's physics moves the cart.
            znet.ClaimOwnership();
        }
        // Both sides are marked: link to cart and cart to horse. Unhitch clears both.
        ZDO zdo = Leash.Claim(link);
        zdo.Set(Link.KCart, znet.GetZDO().m_uid);
        znet.GetZDO().Set(Horse, zdo.m_uid);
        link.Refresh();
        // The creature stands at the shaft, facing away from the
        // cart along the ground.
        Vector3 outward = vagon.m_attachPoint.position
            - vagon.transform.position;
        Vector3 up = Planet.Up(vagon.m_attachPoint.position);
        // Projected onto the ground plane by the local up, which Planet.Up gives per position.
        outward -= up * Vector3.Dot(outward, up);
        if (outward.sqrMagnitude < 0.01f)
        {
            // The shaft sits straight above or below the centre, so there is no ground direction;
            // the cart's forward is used.
            outward = vagon.transform.forward;
        }
        outward.Normalize();
        // Its back at the shaft, its feet on the ground.
        Vector3 spot = vagon.m_attachPoint.position
            + outward * (link.character.GetRadius() * 0.9f)
            - up * (vagon.m_attachOffset.y - 0.05f);
        Leash.Warp(link, spot);
        link.transform.rotation = Quaternion.LookRotation(outward, up);
        if (link.character.m_body != null)
        {
            link.character.m_body.rotation = link.transform.rotation;
        }
        Join(vagon, link);
        double max = LeashMath.Capacity(link.Pull,
            Plugin.CartLoadPerHealth.Value);
        player.Message(MessageHud.MessageType.Center,
            Plugin.T($"{Leash.Name(link)} запряжён: тянет до {max:0} кг",
                $"{Leash.Name(link)} is hitched: pulls up to {max:0} kg"));
        return true;
    }

    // A spring joint from the vagon's shaft to the link's back,
    // with the vagon's own spring; it breaks harder the stronger
    // the pull.
    private static void Join(Vagon vagon, Link link)
    {
        // Any earlier joint goes first, so one joint ties the cart.
        if (vagon.m_attachJoin != null)
        {
            UnityEngine.Object.Destroy(vagon.m_attachJoin);
        }
        ConfigurableJoint joint = vagon.gameObject
            .AddComponent<ConfigurableJoint>();
        joint.autoConfigureConnectedAnchor = false;
        joint.anchor = vagon.m_attachPoint.localPosition;
        joint.connectedAnchor = BackLocal(link, vagon);
        // Never weaker than the vagon's own; pull 300 gives three times, pull 50 gives one.
        joint.breakForce = vagon.m_breakForce
            * Mathf.Max(1f, link.Pull / 100f);
        joint.xMotion = ConfigurableJointMotion.Limited; // forward-spring
        joint.yMotion = ConfigurableJointMotion.Limited; // legs on a slope
        joint.zMotion = ConfigurableJointMotion.Locked; // sideslip
        // A near-zero limit leaves the vagon's spring to hold shaft and back together.
        joint.linearLimit = new SoftJointLimit { limit = 0.001f };
        joint.linearLimitSpring = new SoftJointLimitSpring
        {
            spring = vagon.m_spring,
            damper = vagon.m_springDamping
        };
        joint.connectedBody = link.character.m_body;
        // The vagon's own fields and ZDO flag are set so its code treats the link as attached.
        vagon.m_attachJoin = joint;
        vagon.m_attachedObject = link.gameObject;
        vagon.GetComponent<ZNetView>().GetZDO()
            .Set(ZDOVars.s_attachJointHash, true);
    }

    internal static void Unhitch(Link link)
    {
        // The cart by its ZDO id, if it is loaded here.
        GameObject cart = ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(link.cart)
            : null;
        Vagon vagon = cart != null ? cart.GetComponent<Vagon>() : null;
        if (vagon != null)
        {
            ZNetView znet = vagon.GetComponent<ZNetView>();
            if (!znet.IsOwner())
            {
                znet.ClaimOwnership();
            }
            // Only our link is detached; someone else's attachment stays.
            if (vagon.m_attachedObject == link.gameObject)
            {
                vagon.Detach();
            }
            // The horse mark is cleared even when the cart is held by something else.
            znet.GetZDO().Set(Horse, ZDOID.None);
        }
        else
        {
            // A cart not loaded here has the mark cleared on its ZDO, so it can be hitched again.
            ZDOMan.instance?.GetZDO(link.cart)?.Set(Horse, ZDOID.None);
        }
        // Cleared even when the cart is not loaded here.
        Leash.Claim(link)?.Set(Link.KCart, ZDOID.None);
        Restore(link);
        link.Refresh();
    }

    // Owner: a hitched link's speed follows the cart's load,
    // lightened on roads, against what its pull can haul.
    internal static void Tick(float dt)
    {
        timer -= dt;
        // Measured twice a second, not every frame.
        if (timer > 0f)
        {
            return;
        }
        timer = 0.5f;
        // A snapshot, so releases during the loop do not disturb the enumeration.
        foreach (Link link in Link.All
            .Where(l => l != null && l.Hitched && l.Owner)
            .ToList())
        {
            GameObject obj = ZNetScene.instance.FindInstance(link.cart);
            Vagon vagon = obj != null ? obj.GetComponent<Vagon>() : null;
            if (vagon == null)
            {
                // A cart may be away from us: release the body
                // only once its ZDO has gone for real, not merely
                // out of this client's area or streaming radius.
                if (Time.time - link.bornAt > 10f
                    && ZDOMan.instance.GetZDO(link.cart) == null)
                {
                    Leash.Claim(link)?.Set(Link.KCart, ZDOID.None);
                    Restore(link);
                    link.Refresh();
                }
                continue;
            }
            // Whoever is driving moves the cart: keep the joint
            // on us.
            ZNetView znet = vagon.GetComponent<ZNetView>();
            if (!znet.IsOwner())
            {
                znet.ClaimOwnership();
            }
            // Rejoined only within 4 m of the back; otherwise the speed is left as is this round.
            if (vagon.m_attachJoin == null
                || vagon.m_attachedObject != link.gameObject)
            {
                if (Vector3.Distance(vagon.m_attachPoint.position,
                    link.transform.TransformPoint(BackLocal(link, vagon))) < 4f)
                {
                    Join(vagon, link);
                }
                else
                {
                    continue;
                }
            }
            // Base mass plus contents scaled by the item factor: base 20, 200 kg inside, factor
            // 0.1 gives 40; a road factor of 0.5 halves it to 20.
            float weight = vagon.m_baseMass + (vagon.m_container != null
                ? vagon.m_container.GetInventory().GetTotalWeight()
                    * vagon.m_itemWeightMassFactor
                : 0f);
            weight *= RoadFactor(vagon);
            Speed(link, (float)LeashMath.CartSpeed(
                weight,
                LeashMath.Capacity(link.Pull, Plugin.CartLoadPerHealth.Value)));
        }
    }

    // Trail roads, soft: the reflected Trails.Api.CartFactor(Vagon)
    // - 1 on a plain, less down the road. Own assembly, only when
    // that mod is loaded.
    private static System.Func<Vagon, float> roadFactor;
    private static bool roadLooked;

    private static float RoadFactor(Vagon vagon)
    {
        // Looked up once; Trails loaded after the first call is not seen.
        if (!roadLooked)
        {
            roadLooked = true;
            try
            {
                System.Reflection.MethodInfo method = System.AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Trails.Api", false))
                    .FirstOrDefault(t => t != null)?
                    .GetMethod("CartFactor",
                        System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Static,
                        null, new[] { typeof(Vagon) }, null);
                if (method != null && method.ReturnType == typeof(float))
                {
                    roadFactor = (System.Func<Vagon, float>)
                        System.Delegate.CreateDelegate(typeof(System.Func<Vagon, float>), method);
                    Plugin.Log("Trails found: carts are lighter on roads");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Debug("Trails: " + e.Message);
            }
        }
        if (roadFactor == null)
        {
            return 1f;
        }
        try
        {
            // A road can cut the weight to a tenth at most and never add to it. A throw counts as
            // no road.
            return Mathf.Clamp(roadFactor(vagon), 0.1f, 1f);
        }
        catch
        {
            return 1f;
        }
    }

    // The link's own base speeds, saved before the first hitch
    // and put back on release.
    private static void Speed(Link link, float factor)
    {
        Character c = link.character;
        // A negative baseWalk means no base is saved. Saving only then stops factors from
        // compounding across ticks.
        if (link.baseWalk < 0f)
        {
            link.baseWalk = c.m_walkSpeed;
            link.baseRun = c.m_runSpeed;
            link.baseSpeed = c.m_speed;
        }
        c.m_walkSpeed = link.baseWalk * factor;
        c.m_runSpeed = link.baseRun * factor;
        c.m_speed = link.baseSpeed * factor;
    }

    internal static void Restore(Link link)
    {
        if (link.baseWalk < 0f || link.character == null)
        {
            return;
        }
        link.character.m_walkSpeed = link.baseWalk;
        link.character.m_runSpeed = link.baseRun;
        link.character.m_speed = link.baseSpeed;
        // Marks the base as unsaved, so the next hitch saves it afresh.
        link.baseWalk = -1f;
    }

    // Whether the vagon is pulled by one of our creatures.
    internal static bool PulledByCreature(Vagon vagon)
    {
        return vagon.m_attachedObject != null
            && vagon.m_attachedObject.GetComponent<Link>() != null;
    }

    // The vagon's attach check for our hitched link: the cart
    // upright enough and the link's back near the shaft.
    internal static bool Fits(Vagon vagon, GameObject go, ref bool result)
    {
        // False: not a link hitched to this vagon, and result is untouched. True: result holds the
        // answer.
        Link link = go != null ? go.GetComponent<Link>() : null;
        if (link == null || !link.Hitched)
        {
            return false;
        }
        ZNetView znet = vagon.GetComponent<ZNetView>();
        if (znet == null || !znet.IsValid()
            || link.cart != znet.GetZDO().m_uid)
        {
            return false;
        }
        // Uprightness is skipped when Planet.On. The reach grows with the link: radius 2 allows 4
        // m.
        result = vagon.transform.up.y >= 0.1f || Planet.On;
        if (result)
        {
            result = Vector3.Distance(vagon.m_attachPoint.position,
                link.transform.TransformPoint(BackLocal(link, vagon)))
                < 3f + link.character.GetRadius() * 0.5f;
        }
        return true;
    }
}
