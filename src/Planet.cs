/*
 * Wraps an optional planet API found by reflection, giving local up and ground points. When the
 * API is absent or inactive, these fall back to world up and terrain height. Look resolves the API
 * once and requires ApiVersion 2 or higher. On caches the Active flag per frame, and Up and Ground
 * consult On first. ToV and ToU convert between Unity vectors and V3.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Leash;

internal static class Planet
{
    private static bool looked;
    private static PropertyInfo active;
    private static Func<Vector3, Vector3> up;
    // Asked once per frame at most; the answer is kept for the frame.
    private static int onFrame = -1;
    private static bool onValue;
    /// <summary>
    /// Reused for every GroundPoint call to avoid an allocation; slots 1 and 2 receive the out
    /// values.
    /// </summary>
    private static readonly object[] groundArgs = new object[3];
    private static MethodInfo ground;
    private static bool groundLooked;

    internal static bool On
    {
        get
        {
            if (onFrame == Time.frameCount) return onValue;
            onFrame = Time.frameCount;
            Look();
            // Both Active and Up must have been found; an error while reading Active counts as
            // off.
            try { onValue = active != null && up != null && (bool)active.GetValue(null); }
            catch { onValue = false; }
            return onValue;
        }
    }
    internal static Vector3 Up(Vector3 point)
    {
        if (On)
        {
            try
            {
                var u = up(point);
                // A near-zero vector from the API is rejected in favour of world up.
                if (u.sqrMagnitude > 0.5f) return u.normalized;
            }
            catch { }
        }
        return Vector3.up;
    }
    internal static bool Ground(Vector3 point, out Vector3 surface)
    {
        surface = point;
        if (On)
        {
            if (!groundLooked)
            {
                groundLooked = true;
                ground = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("PlanetPrototype.PlanetApi", false))
                    .FirstOrDefault(t => t != null)
                    ?.GetMethod("GroundPoint", BindingFlags.Static | BindingFlags.Public);
                // Only a three-parameter GroundPoint is accepted, matching the argument array.
                if (ground != null && ground.GetParameters().Length != 3) ground = null;
            }
            if (ground == null) return false;
            try
            {
                groundArgs[0] = point;
                // Cleared so a value from an earlier call cannot be mistaken for this call's
                // output.
                groundArgs[1] = null;
                groundArgs[2] = null;
                if (!(bool)ground.Invoke(null, groundArgs)) return false;
                // The surface point comes back through the second, out, argument.
                surface = (Vector3)groundArgs[1];
                return true;
            }
            catch { return false; }
        }
        else
        {
            if (ZoneSystem.instance == null) return false;
            // Off a planet, the surface is the terrain height straight below or above the point.
            surface = new Vector3(point.x, ZoneSystem.instance.GetGroundHeight(point), point.z);
            return true;
        }
    }
    internal static V3 ToV(Vector3 v) => new(v.x, v.y, v.z);
    internal static Vector3 ToU(V3 v) => new((float)v.X, (float)v.Y, (float)v.Z);
    private static void Look()
    {
        if (looked) return;
        looked = true;
        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("PlanetPrototype.PlanetApi", false))
                .FirstOrDefault(t => t != null);
            if (type == null) return;
            var version = type.GetProperty("ApiVersion", BindingFlags.Static | BindingFlags.Public);
            // Older versions leave active null, so On stays false and world up is used.
            if (version == null || (int)version.GetValue(null) < 2)
            {
                Plugin.Warn("PlanetApi is older than v2: the leash uses world up");
                return;
            }
            active = type.GetProperty("Active", BindingFlags.Static | BindingFlags.Public);
            var upMethod = type.GetMethod("Up", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Vector3) }, null);
            if (upMethod != null) up = (Func<Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<Vector3, Vector3>), upMethod);
            Plugin.Log("PlanetApi found: local up from the planet");
        }
        catch (Exception e)
        {
            Plugin.Warn("PlanetApi: " + e.Message);
            // Partial results are dropped so On cannot report a half-resolved API.
            active = null;
            up = null;
        }
    }
}
