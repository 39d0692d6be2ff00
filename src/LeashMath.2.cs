using System;
using System.Collections.Generic;
using System.Globalization;

namespace Leash
{
    /// <summary>The rules of animals and leashes; no engine, so they can be played with.</summary>
    internal static class LeashMath
    {
        internal const int Commands = 5;
        internal const int Coats = 5;
        /// <summary>How big a wild animal gets at the most and the least.</summary>
        internal const double MinSize = .8;
        internal const double MaxSize = 1.25;
        internal const double MinPower = .8;
        internal const double MaxPower = 1.35;

        /// <summary>What taming has earned an animal in speed.</summary>
        internal static double HusbandrySpeed(double level)
        {
            if (level >= 75) { return 1.25; }
            if (level >= 50) { return 1.1; }
            return 1;
        }

        internal static int HusbandryFoods(double level, int foods)
        {
            if (level >= 50) { return foods; }
            // Between 25 and 50 half the foods are known, rounded up and at least one: 5 foods
            // gives 3, 0 foods still gives 1.
            if (level >= 25) { return Math.Max(1, (foods + 1) / 2); }
            return 0;
        }

        /// <summary>The length you see a leash at. Pulled tight a rope shows
        /// its own whole length, which it never rests at, so what you see is
        /// set against how far the two ends actually are.</summary>
        /// <param name="chord">How far apart the two ends are.</param>
        /// <param name="full">The leash's whole length.</param>
        /// <param name="tied">True once the leash has no spare length.</param>
        internal static double Shown(double chord, double full, bool tied)
        {
            if (tied) { return full; }
            // The shown slack is at least .35 or 15% of the gap, never past the full length: a 4 m
            // gap on a 10 m leash shows as 4.6.
            double sway = Math.Max(.35, chord * .15);
            return Math.Max(chord, Math.Min(full, chord + sway));
        }

        /// <summary>A standard Gauss deviate from two uniforms.</summary>
        internal static double Gauss(double u1, double u2)
        {
            // The uniform is floored at 1e-9 so a zero never reaches the log; the largest deviate
            // is then about 6.4.
            return Math.Sqrt(-2 * Math.Log(Math.Max(u1, 1e-9))) * Math.Cos(2 * Math.PI * u2);
        }

        internal struct Traits
        {
            public double Size, Power, Shade;
            public int Coat;

            public static Traits Plain
            {
                get { return new Traits { Size = 1, Power = 1, Shade = 0, Coat = 0 }; }
            }
        }

        /// <summary>Averages the size and power of two parents and inherits one of their traits.</summary>
        internal static Traits Inherit(Traits a, Traits b, double[] r, double spread,
            double rareChance, double inheritChance)
        {
            // r needs at least seven entries; r[1] feeds both the size and the shade deviates, so
            // those two move together.
            Traits t = new Traits
            {
                // Averaging size, power, and shade, clamped to the ranges of a wild animal.
                Size = Math.Max(MinSize, Math.Min(MaxSize, (a.Size + b.Size) / 2 * (1 + spread * Gauss(r[0], r[1])))),
                Power = Math.Max(MinPower, Math.Min(MaxPower, (a.Power + b.Power) / 2 * (1 + spread * Gauss(r[2], r[3])))),
                Shade = Math.Max(-1, Math.Min(1, (a.Shade + b.Shade) / 2 + spread * 2 * Gauss(r[4], r[1]))),
                Coat = 0,
            };
            // Inherit coats within a chance of inheriting, higher if they match.
            int got = a.Coat != 0 ? a.Coat : b.Coat;
            // Two parents with the same coat raise the chance by .35, capped at one; with
            // inheritChance .5 that is .85.
            double chance = a.Coat != 0 && a.Coat == b.Coat ? Math.Min(1, inheritChance + .35) : inheritChance;
            if (got != 0 && r[5] < chance)
            {
                // When both parents carry different coats, r[6] picks either one evenly; otherwise
                // the single coat present is passed on.
                t.Coat = a.Coat != 0 && b.Coat != 0 && a.Coat != b.Coat
                    ? (r[6] < .5 ? a.Coat : b.Coat) : got;
            }
            else if (r[5] >= 1 - rareChance) { t.Coat = 1 + (int)(r[6] * 4) % 4; }
            return t;
        }

        /// <summary>An animal out in the world; it has no pedigree.</summary>
        internal static Traits Wild(double[] r, double spread, double rareChance)
        {
            // Both parents are the plain animal, so the averages sit at 1, 1 and 0 before the
            // spread; a zero inherit chance and zero rare chance leave Coat at 0, and the rare
            // coat is rolled just below.
            Traits t = Inherit(Traits.Plain, Traits.Plain, r, spread, 0, 0);
            // Same roll as a bred rare coat: r[6] picks one of the four coats 1 to 4, so Coat is
            // never 0 once this fires.
            if (r[5] < rareChance) { t.Coat = 1 + (int)(r[6] * 4) % 4; }
            return t;
        }

        internal sealed class ObjPart
        {
            public string Name;
            public int Triangles { get { return Material.Count; } }
            public List<V3> Pos = new List<V3>(), Normal = new List<V3>();
            public List<double> U = new List<double>(), V = new List<double>();
            public List<string> Material = new List<string>();
        }

        internal static List<ObjPart> ParseObj(string text)
        {
            var parts = new List<ObjPart>();
            var pos = new List<V3>();
            var tex = new List<double[]>();
            var nor = new List<V3>();
            ObjPart cur = null;
            string material = "";
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') { continue; }
                string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Reading a number by hand, so the reading does not change with
                // the game's language; a comma would be the wrong way round.
                Func<int, double> D = i => double.Parse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                switch (t[0])
                {
                    case "g":
                    case "o":
                        cur = new ObjPart { Name = t.Length > 1 ? t[1] : "part" };
                        parts.Add(cur);
                        break;
                    case "usemtl":       // The cloth a face is made of.
                        material = t.Length > 1 ? t[1] : "";
                        break;
                    // X is negated on positions and normals to flip the file's handedness into the
                    // engine's; the corner order below is reversed to match, so faces keep facing
                    // out.
                    case "v": pos.Add(new V3(-D(1), D(2), D(3))); break;
                    case "vt": tex.Add(new[] { D(1), D(2) }); break;
                    case "vn": nor.Add(new V3(-D(1), D(2), D(3))); break;
                    case "f":
                        if (cur == null) { cur = new ObjPart { Name = "part" }; parts.Add(cur); }
                        var corners = new List<int[]>();
                        for (int i = 1; i < t.Length; i++)   // position/skin/shape, counted from 1.
                        {
                            string[] k = t[i].Split('/');
                            int Index(int c, int count)
                            {
                                if (c >= k.Length || k[c].Length == 0) { return -1; }
                                int x = int.Parse(k[c], CultureInfo.InvariantCulture);
                                // Negative indices count back from the end of what has been read
                                // so far: -1 is the last vertex.
                                return x < 0 ? count + x : x - 1;
                            }
                            corners.Add(new[] { Index(0, pos.Count), Index(1, tex.Count), Index(2, nor.Count) });
                        }
                        for (int i = 1; i + 1 < corners.Count; i++) // A face may have more than three corners.
                        {
                            // Fans from the first corner in reverse order, the other half of the
                            // handedness flip; a quad gives two triangles.
                            foreach (int[] k in new[] { corners[0], corners[i + 1], corners[i] })
                            {
                                cur.Pos.Add(pos[k[0]]);
                                cur.U.Add(k[1] >= 0 ? tex[k[1]][0] : 0);
                                cur.V.Add(k[1] >= 0 ? tex[k[1]][1] : 0);
                                cur.Normal.Add(k[2] >= 0 ? nor[k[2]] : new V3(0, 1, 0));
                            }
                            // One material entry per triangle, which is why Triangles counts
                            // Material.
                            cur.Material.Add(material);
                        }
                        break;
                }
            }
            return parts;
        }

        internal sealed class Box
        {
            public V3 Center, Size, Euler;
        }

        internal static List<Box> ParseBoxes(string json)
        {
            var boxes = new List<Box>();
            // Search starts after the "colliders" key; each found key moves from past its closing
            // bracket so the next box reads later values.
            int from = json.IndexOf("\"colliders\"", StringComparison.Ordinal);
            if (from < 0) { return boxes; }
            while (true)
            {
                var center = P("center");
                if (center == null) { break; }
                var size = P("size");
                // An euler after the next center belongs to the next box, not to this one.
                int next = json.IndexOf("\"center\"", from, StringComparison.Ordinal);
                var euler = next < 0 || json.IndexOf("\"euler\"", from, StringComparison.Ordinal) < next ? P("euler") : null;
                // A box with a center but no size ends the list; a missing euler only defaults to
                // no rotation.
                if (size == null) { break; }
                boxes.Add(new Box { Center = center.Value, Size = size.Value, Euler = euler ?? new V3(0, 0, 0) });
            }
            return boxes;   // A key with a bad array yields null rather than partial values.
            V3? P(string key)
            {
                int k = json.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
                if (k < 0) { return null; }
                int o = json.IndexOf('[', k);
                int e = o < 0 ? -1 : json.IndexOf(']', o);
                if (o < 0 || e < 0) { return null; }
                string[] n = json.Substring(o + 1, e - o - 1).Split(',');
                if (n.Length != 3) { return null; }
                from = e;
                return new V3(Num(n[0]), Num(n[1]), Num(n[2]));
            }
        }

        internal static double Num(string s) { return double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>How many of a row's places are taken, in thirds, as the bar
        /// fills a row of them.</summary>
        internal static int FillLevel(int used, int slots)
        {
            if (used <= 0 || slots <= 0) { return 0; }
            double f = (double)used / slots;
            if (f <= 1.0 / 3) { return 1; }
            if (f <= 2.0 / 3) { return 2; }
            return 3;
        }

        /// <summary>The space a camp's animals may range over.</summary>
        internal static double StarArea(IList<double> reach)
        {
            int n = reach.Count;
            if (n < 3) { return 0; }
            double turn = Math.Sin(2 * Math.PI / n);
            double a = 0;
            // Sums triangles between neighbouring rays spaced evenly round the circle; four rays
            // of 2 give 4 × .5 × 2 × 2 × sin 90° = 8.
            for (int i = 0; i < n; i++) { a += .5 * reach[i] * reach[(i + 1) % n] * turn; }
            return a;
        }

        /// <summary>The area the world asks of a camp, of each size of animal.</summary>
        internal static double NeededArea(double radius, double minArea, double perSize)
        {
            return Math.Max(minArea, 4 * radius * radius * perSize);
        }

        internal static bool Pit(IList<double> above, double depth)
        {
            if (depth <= 0 || above.Count == 0) { return false; }
            int n = 0;
            foreach (double d in above) { if (d >= depth) { n++; } }
            // At least three quarters of the samples must be this deep; 5 samples need 4.
            return n >= Math.Ceiling(above.Count * .75);
        }

        /// <returns>Signed: positive follows, negative is pushed away.</returns>
        internal static double TameStep(double step, bool young, bool calm, bool trapped, bool hard,
            double adultSlower, double youngFaster, double slip, double scare)
        {
            if (trapped) { return -scare; }
            if (young) { return step * youngFaster; }
            if (!hard) { return step; }
            if (!calm) { return -slip; }
            // adultSlower is floored at .01 so a zero never divides; a calm hard adult gets step /
            // adultSlower.
            return step / Math.Max(adultSlower, .01);
        }

        /// <summary>A food list: "prefab:fooda|foodb", one entry per species;
        /// the length an animal keeps fed is a third number, in seconds.</summary>
        internal sealed class Species
        {
            public string Prefab;
            public double Seconds;
            public List<string> Foods = new List<string>();
        }

        internal static List<Species> ParseSpecies(string text)
        {
            var list = new List<Species>();
            foreach (string part in (text ?? "").Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string[] s = part.Trim().Split(':');
                // An entry needs a prefab and a food part; without a valid positive third number
                // it keeps thirty minutes.
                if (s.Length < 2 || s[0].Trim().Length == 0) { continue; }

                var entry = new Species { Prefab = s[0].Trim(), Seconds = 30 * 60 };
                // Foods and length are read independently; a list value may declare one part only.
                foreach (string f in s[1].Split('|')) { if (f.Trim().Length > 0) { entry.Foods.Add(f.Trim()); } }
                double seconds;
                if (s.Length >= 3 && double.TryParse(s[2].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out seconds) && seconds > 0)
                {
                    entry.Seconds = seconds;
                }
                // An entry whose food part holds only bars or spaces is dropped.
                if (entry.Foods.Count > 0) { list.Add(entry); }
            }
            return list;
        }

        /// <returns>Each pairing, trimmed; a pairing missing either side is skipped.</returns>
        internal static List<KeyValuePair<string, string>> ParsePairs(string text)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string part in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] s = part.Trim().Split(':');
                if (s.Length == 2 && s[0].Trim().Length != 0 && s[1].Trim().Length != 0)
                {
                    list.Add(new KeyValuePair<string, string>(s[0].Trim(), s[1].Trim()));
                }
            }
            return list;
        }

        /// <param name="chance">The chance one young follows its mother at all.</param>
        /// <param name="already">Of its own that are following now.</param>
        /// <param name="limit">The most it may have following it.</param>
        internal static int HerdYoung(double roll, double chance, int max,
            int already, int limit)
        {
            if (roll >= chance || max <= 0) { return 0; }
            // The roll under the chance also sets the count: chance .5, max 3 and roll .4 gives 1
            // + floor(2.4) = 3, then capped by max and the room left under limit.
            int n = 1 + (int)Math.Floor(roll / Math.Max(chance, 1e-9) * max);
            return Math.Max(0, Math.Min(Math.Min(n, max), limit - already));
        }

        internal static bool GoesWild(double hungrySeconds, double fedDuration, double grace)
        {
            // A grace of zero or less turns going wild off.
            return grace > 0 && hungrySeconds > fedDuration + grace;
        }

        /// <summary>Points of an arc under gravity, for drawing the
        /// power of a throw.</summary>
        internal static V3[] Ballistic(V3 from, V3 velocity, V3 up, double gravity, double dt, int steps)
        {
            up = up.Normalized;
            var arc = new V3[steps + 1];
            arc[0] = from;
            V3 p = from, v = velocity, g = up * -gravity;
            for (int i = 1; i <= steps; i++)
            {
                // Exact for constant gravity, so the arc does not depend on dt drifting.
                p = p + v * dt + g * (.5 * dt * dt);
                v = v + g * dt;
                arc[i] = p;
            }
            return arc;
        }

        internal static int UpdateEvery(double distance, double max)
        {
            if (distance > max) { return 0; }
            if (distance < 25) { return 1; }
            if (distance < 60) { return 2; }
            return 4;
        }

        internal static int Points(int quality)
        {
            return quality <= 0 ? 8 : quality == 1 ? 12 : 16;
        }

        internal static int Sides(int quality)
        {
            return quality <= 0 ? 4 : quality == 1 ? 6 : 8;
        }

        /// <param name="command">What they are told now.</param>
        /// <param name="delta">`+1` round the wheel going up.</param>
        /// <remarks>The commands are a ring: the fifth command is followed by the first
        /// once a scroll passes the end, and one scrolled back past the first is
        /// found again from the other side.</remarks>
        internal static int Cycle(int command, int delta) { return ((command + delta) % Commands + Commands) % Commands; }

        internal static double Reach(Command command, double length)
        {
            return command == Command.Stay ? 0.5 : length;
        }

        /// <param name="pull">The leash's pull this frame.</param>
        /// <param name="rating">How much pull a length of leash endures.</param>
        /// <param name="dt">One frame, in seconds.</param>
        /// <param name="jerk">True on the first frame it has been taut.</param>
        internal static double Wear(double pull, double rating, double dt, bool jerk)
        {
            if (rating <= 0) { return 0; }
            double r = pull / rating;
            // Below the rating wear is 2% of the ratio; past it wear is the full ratio, so 2×
            // rating wears 100 times faster than 1×. A first taut frame triples it.
            return (r <= 1 ? .02 * r : r) * dt * (jerk ? 3 : 1);
        }

        internal static double Strain(double strain, double pull, double rating, double dt,
            bool taut, bool jerk)
        {
            if (!taut) { return Math.Max(0, strain - .4 * dt); }
            // With no rating any taut pull counts as ten times overload.
            double overload = rating > 0 ? pull / rating : 10;
            return strain + dt * overload * (jerk ? 2.5 : .35);
        }

        /// <param name="distance">Metres from them.</param>
        /// <param name="best">The most a lasso catches at.</param>
        /// <param name="running">True narrows the chance further.</param>
        internal static double LassoChance(double distance, double range, bool running, double best)
        {
            // At full range the chance is half of best; running takes .15 more; the result stays
            // within .05 and .95.
            double chance = best * (1 - .5 * Math.Min(distance / Math.Max(range, 1), 1))
                            - (running ? .15 : 0);
            return Math.Max(.05, Math.Min(.95, chance));
        }

        /// <summary>Whether this animal is one a lasso would catch: its own prefab
        /// named in the list, and not past the health a lasso can hold.</summary>
        internal static bool Catchable(string prefab, string list, double health, double maxHealth)
        {
            // A missing or empty prefab is never caught, even by "*".
            if (health > maxHealth || string.IsNullOrEmpty(prefab)) { return false; }
            foreach (string part in (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                // "*" catches whatever a lasso lands on, so a mod's new animal is
                // caught without being enumerated here or recompiling anything.
                if (name == "*" || string.Equals(name, prefab, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        internal static double Capacity(double pull, double perHealth)
        {
            return 20 + pull * perHealth;
        }

        /// <summary>How much of its speed a cart keeps. A full hold is one; past
        /// its capacity it drags, until at three times capacity it does not
        /// move at all.</summary>
        internal static double CartSpeed(double cartMass, double capacity)
        {
            if (capacity <= 0) { return 0; }
            double load = cartMass / capacity;
            if (load <= 1) { return 1; }
            if (load >= 3) { return 0; }
            // Falls off linearly from 1 at capacity to .15 at three times capacity, then drops to
            // 0 at three times or more: a 2× load keeps .575.
            return 1 - .85 * (load - 1) / 2;
        }

        internal sealed class Pet
        {
            public string Id, Name;
            public double X, Y, Z;
        }

        internal static string SavePets(IEnumerable<Pet> pets)
        {
            var lines = new List<string>();
            foreach (Pet p in pets)
            {
                lines.Add(string.Join("|", new[]
                {
                    p.Id, (p.Name ?? "").Replace("|", "/").Replace("\n", " "),
                    p.X.ToString("0.##", CultureInfo.InvariantCulture),
                    p.Y.ToString("0.##", CultureInfo.InvariantCulture),
                    p.Z.ToString("0.##", CultureInfo.InvariantCulture)
                }));
            }
            return string.Join("\n", lines);
        }

        /// <summary>Read back what <see cref="SavePets"/> wrote; a line it cannot
        /// make sense of is skipped, not a reason to lose the rest.</summary>
        internal static List<Pet> LoadPets(string text)
        {
            var list = new List<Pet>();
            if (string.IsNullOrEmpty(text)) { return list; }
            foreach (string line in text.Split('\n'))
            {
                string[] f = line.Split('|');
                double x, y, z;
                // Exactly five fields and a non-empty Id; a line with an extra bar is skipped.
                if (f.Length == 5 && f[0].Length > 0
                    && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    list.Add(new Pet { Id = f[0], Name = f[1], X = x, Y = y, Z = z });
                }
            }
            return list;
        }

        /// <summary>Which of eight ways a step along the ground points.</summary>
        internal static int Compass(double dx, double dz)
        {
            double deg = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            if (deg < 0) { deg += 360; }
            // 0 is +Z, counting toward +X; 360 rounds to 8, which wraps back to 0.
            return (int)Math.Round(deg / 45) % 8;
        }

        internal static double PlayerShare(double pull, double hold)
        {
            if (pull <= hold || hold < 0) { return 0; }
            // The player takes the share of pull beyond hold, at most 70%: pull 30 against hold 10
            // gives .5.
            return Math.Min(.7, (pull - hold) / (pull + hold));
        }

        /// <summary>How far down the middle of a hanging leash is from its ends,
        /// for a rope drawn to sag rather than to lie straight.</summary>
        internal static double Sag(double length, double chord)
        {
            if (length <= 0 || chord >= length) { return 0; }
            // With the ends together the rope hangs as a doubled line, half its length down.
            if (chord < 1e-6) { return length / 2; }
            double lo = 0, hi = length / 2;
            // Bisects the sag whose parabola is as long as the rope; 40 halvings narrow it far
            // below any visible size.
            for (int i = 0; i < 40; i++)
            {
                double m = (lo + hi) / 2;
                if (ParabolaArc(chord, m) < length) { lo = m; } else { hi = m; }
            }
            return (lo + hi) / 2;
        }

        internal static double ParabolaArc(double c, double s)
        {
            if (s < 1e-9) { return c; }
            double q = Math.Sqrt(c * c + 16 * s * s);
            // Arc length of a parabola with span c and depth s; at s = 0 it is the straight chord.
            return q / 2 + (c * c) / (8 * s) * Math.Log((4 * s + q) / c);
        }

        /// <summary>Points along such an arc, for a leash to be drawn over rather
        /// than straight across.</summary>
        internal static V3[] Curve(V3 a, V3 b, V3 up, double length, int segments)
        {
            segments = Math.Max(segments, 1);
            var pts = new V3[segments + 1];
            double sag = Sag(length, (b - a).Length);
            // The control point sits twice as deep as the sag, since a quadratic Bézier's middle
            // reaches only halfway to its control point.
            V3 m = (a + b) * .5 - up.Normalized * (2 * sag);
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments, u = 1 - t;
                pts[i] = a * (u * u) + m * (2 * u * t) + b * (t * t);
            }
            return pts;
        }

        /// <summary>Whether a leash has to pull a creature back in.</summary>
        internal static bool Clamp(V3 creature, V3 anchor, V3 up, double length,
            double slack, out V3 corrected, out bool tooHigh)
        {
            up = up.Normalized;
            V3 along = creature - anchor;
            double vertical = V3.Dot(along, up);
            V3 horizontal = along - up * vertical;
            // Flagged when the height alone is over the length plus 2; the position is still
            // corrected.
            tooHigh = Math.Abs(vertical) > length + 2;
            // Horizontal reach is what the leash leaves after the height, plus slack; above the
            // leash's length it is slack alone.
            double reach = Math.Sqrt(Math.Max(length * length - vertical * vertical, 0)) + slack;
            double hLen = horizontal.Length;
            if (hLen <= reach) { corrected = creature; return false; }
            // The height is kept and only the horizontal part is shortened back to the reach.
            corrected = anchor + up * vertical + horizontal * (reach / hLen);
            return true;
        }

        /// <summary>How much slack a leash of this length has.</summary>
        internal static double Slack(double length)
        {
            return Math.Max(.5, length * .15);
        }

        /// <summary>Whether an enemy is near enough to be a threat to the animal on
        /// a leash there, given how far it can strike.</summary>
        internal static bool InReach(V3 enemy, V3 anchor, double length, double strike)
        {
            return (enemy - anchor).Length <= length + strike;
        }

        /// <summary>A scroll of the wheel applied to a length, clamped into its
        /// range.</summary>
        internal static int Step(int length, int delta, int min, int max)
        {
            return Math.Max(min, Math.Min(max, length + delta));
        }

        internal static bool TooFar(double distance, double length)
        {
            // Snaps at 2.5 times the length or 15 past it, whichever is more: a 4 m leash at 19 m,
            // a 20 m one at 50 m.
            return distance > Math.Max(length * 2.5, length + 15);
        }

        /// <summary>Where one in a line follows, behind the holder and a
        /// little to their side, so a team of animals is walked behind rather than
        /// stood on top of the one leading it.</summary>
        internal static V3 Behind(V3 holder, V3 forward, V3 up, double length, int index)
        {
            up = up.Normalized;
            V3 ahead = (forward - up * V3.Dot(forward, up)).Normalized;
            V3 side = new V3(ahead.Y * up.Z - ahead.Z * up.Y,
                             ahead.Z * up.X - ahead.X * up.Z,
                             ahead.X * up.Y - ahead.Y * up.X).Normalized;
            // Follows between 1 and 2 m behind, half the leash's length.
            double follow = Math.Min(2, Math.Max(length * .5, 1));
            // Index 0 is centred, then 1.5 m right, 1.5 m left, 3 m right, 3 m left, and so on.
            double lateral = (index % 2 == 0 ? 1 : -1) * ((index + 1) / 2) * 1.5;
            return holder - ahead * follow + side * lateral + up * .5;
        }

        /// <param name="errors">Where the pieces that were skipped are reported.</param>
        /// <returns>The ingredients in order of appearance.</returns>
        internal static List<KeyValuePair<string, int>> ParseRecipe(string text, List<string> errors)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(text)) { return list; }
            foreach (string part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string piece = part.Trim();
                if (piece.Length == 0) { continue; }
                int colon = piece.IndexOf(':');
                string name = (colon < 0 ? piece : piece.Substring(0, colon)).Trim();
                int amount = 1;
                // A missing amount means one; a bad number, an empty name or an amount under one
                // is reported and skipped.
                if (colon >= 0 && !int.TryParse(piece.Substring(colon + 1).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                {
                    if (errors != null) { errors.Add(piece); }
                }
                else if (name.Length == 0 || amount < 1)
                {
                    if (errors != null) { errors.Add(piece); }
                }
                else
                {
                    list.Add(new KeyValuePair<string, int>(name, amount));
                }
            }
            return list;
        }

        /// <summary>True when a shape's bounds are long in one direction and narrow
        /// in the others.</summary>
        internal static bool Elongated(double a, double b, double c)
        {
            double[] d = { Math.Abs(a), Math.Abs(b), Math.Abs(c) };
            Array.Sort(d);
            // The longest side must be at least 1 and 2.5 times the next: 3, 1, 1 passes, 2, 1, 1
            // does not.
            return d[2] >= 1 && d[2] >= 2.5 * d[1];
        }

        /// <param name="distances">How far each leashed animal is from what it is leashed to.</param>
        /// <param name="leashes">How many leashed animals there are.</param>
        /// <returns>The animals to be let go, furthest first.</returns>
        internal static List<int> Excess(IList<double> distances, int leashes)
        {
            var order = new List<int>();
            for (int i = 0; i < distances.Count; i++) { order.Add(i); }
            order.Sort((x, y) => distances[y].CompareTo(distances[x]));
            // A negative leash count counts as none, so all are let go.
            int over = Math.Max(0, distances.Count - Math.Max(leashes, 0));
            return order.GetRange(0, over);
        }
    }
}
