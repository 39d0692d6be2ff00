/*
 * Simulates the points of a rope for drawing with Verlet integration, using plain double vectors
 * so the math does not depend on Unity types. Step moves the inner points by their damped motion
 * plus gravity along up, pins both ends, blends each point sideways toward its neighbours, then
 * pulls overlong segments back to length and can lift points above the ground. Reset rebuilds the
 * shape from LeashMath.Curve when the rope is not ready or an end has jumped. Push shoves a single
 * inner point and stops its motion.
 */
using System;
using UnityEngine;

namespace Leash
{
    /// <summary>Pure coordinates for dependency-free tests. Unity containers still live at the game boundary.</summary>
    internal readonly struct V3
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;
        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, double k) => new V3(a.X * k, a.Y * k, a.Z * k);
        public static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public double Length => Math.Sqrt(Dot(this, this));
        /// <summary>
        /// Vectors shorter than 1e-9 normalize to zero instead of dividing by almost nothing.
        /// </summary>
        public V3 Normalized { get { double len = Length; return len > 1e-9 ? this * (1 / len) : new V3(0, 0, 0); } }
        public override string ToString() => string.Format("({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
    }

    /// <summary>Verlet rope render state; Link owns Unity transforms, LeashMath owns the deterministic kernel.</summary>
    internal sealed class VerletRope
    {
        /// <summary>
        /// Each point's velocity is implied by the difference between P and Prev.
        /// </summary>
        internal V3[] P;
        internal V3[] Prev;
        internal int Count => P.Length;
        internal bool Ready;

        /// <summary>
        /// At least 3 points, so there is always an inner point to simulate.
        /// </summary>
        internal VerletRope(int points) { P = new V3[Math.Max(points, 3)]; Prev = new V3[P.Length]; }

        internal void Reset(V3 a, V3 b, V3 up, double length)
        {
            // Curve is asked for P.Length − 1 segments; Prev is set equal to P, so the rope starts
            // at rest.
            V3[] shape = LeashMath.Curve(a, b, up, length, P.Length - 1);
            for (int i = 0; i < P.Length; i++)
            {
                P[i] = shape[i]; Prev[i] = shape[i];
            }
            Ready = true;
        }

        /// <param name="radius">Rope radius for the ground clip (0.015-0.02 m).</param>
        internal void Step(V3 a, V3 b, V3 up, double length, double dt, int iterations, double radius,
            Func<int, V3, double> depthBelow)
        {
            up = up.Normalized;
            int n = P.Length;
            // Rebuilds when either stored end is more than the length plus 2 m from its new
            // anchor.
            if (!Ready || (P[0] - a).Length > length + 2 || (P[n - 1] - b).Length > length + 2)
            {
                Reset(a, b, up, length);
            }
            // dt is clamped to between 0 and 0.05 s.
            dt = Math.Min(Math.Max(dt, 0.0), 0.05);
            V3 gravity = up * (-9.81 * dt * dt);
            for (int i = 1; i < n - 1; i++)
            {
                // Motion is damped to 98% each step.
                V3 motion = (P[i] - Prev[i]) * 0.98;
                Prev[i] = P[i];
                P[i] = P[i] + motion + gravity;
            }
            // Both ends are pinned to the anchors with no motion of their own.
            P[0] = a; P[n - 1] = b;
            Prev[0] = a; Prev[n - 1] = b;
            for (int i = 1; i < n - 1; i++)
            {
                // Moves each inner point 30% of the way toward its neighbours' midpoint.
                V3 blend = (P[i - 1] + P[i + 1]) * 0.5 - P[i];
                blend -= up * V3.Dot(blend, up); // short local wells instead of mirroring the global sag
                P[i] = P[i] + blend * 0.3;
            }
            double segment = length / (n - 1);
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                for (int i = 0; i < n - 1; i++)
                {
                    V3 d = P[i + 1] - P[i];
                    double dist = d.Length;
                    // Only stretched segments are corrected, so the rope can sag but not stretch.
                    if (dist < 1e-9 || dist <= segment)
                    {
                        continue;
                    }
                    // The excess length along the segment. Example: segment 1 m and distance 1.5 m
                    // give an offset of 0.5 m along d.
                    V3 offset = d * ((dist - segment) / dist);
                    bool pinnedA = i == 0, pinnedB = i + 1 == n - 1;
                    if (pinnedA && pinnedB)
                    {
                        continue;
                    }
                    // A pinned end never moves, so its free neighbour takes the whole correction.
                    if (pinnedA)
                    {
                        P[i + 1] = P[i + 1] - offset;
                    }
                    else if (pinnedB)
                    {
                        P[i] = P[i] + offset;
                    }
                    else
                    {
                        P[i] = P[i] + offset * 0.5;
                        P[i + 1] = P[i + 1] - offset * 0.5;
                    }
                }
                if (depthBelow != null)
                {
                    for (int i = 1; i < n - 1; i++)
                    {
                        // depthBelow gives the depth below the ground; adding the radius and a
                        // 0.04 m margin, a positive result is the lift needed.
                        double pushUp = depthBelow(i, P[i]) + radius + 0.04;
                        if (pushUp <= 0)
                        {
                            continue;
                        }
                        P[i] = P[i] + up * pushUp;
                        // Prev is lifted by the same amount, so the lift adds no velocity.
                        Prev[i] = Prev[i] + up * pushUp;
                        V3 dv = P[i] - Prev[i];
                        dv -= up * V3.Dot(dv, up);
                        // Keeps 40% of the sideways motion, which works like friction on contact.
                        Prev[i] = Prev[i] + dv * 0.6;
                    }
                }
            }
        }

        internal void Push(int i, V3 normal, double by)
        {
            // The pinned ends cannot be pushed.
            if (i <= 0 || i >= P.Length - 1)
            {
                return;
            }
            P[i] = P[i] + normal.Normalized * by;
            // Setting Prev equal to P stops the pushed point's motion.
            Prev[i] = P[i];
        }
    }
}
