/*
 * Works out a pen for each feeder and answers whether a point lies in one. A pen is the set of
 * grid cells reached from the feeder by flood fill without passing through a building piece.
 * Changed and Added put feeders into a dirty set and push back a two-second quiet time. Once that
 * time has passed and no run is active, Tick starts Work, which steps Find for each dirty feeder a
 * slice at a time, then stores or drops its pen. Removed takes a feeder out of both collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Leash;

internal static class Pens
{
    /// <summary>
    /// Last computed pen per feeder; a feeder whose fill reached the grid edge has no entry.
    /// </summary>
    private static readonly Dictionary<Feeder, Pen> pens = new();
    /// <summary>
    /// Feeders waiting to be recomputed; the set collapses repeated marks into one recompute.
    /// </summary>
    private static readonly HashSet<Feeder> dirty = new();
    /// <summary>
    /// -1 means the layer mask is not resolved yet; Find fills it on first use.
    /// </summary>
    private static int mask = -1;
    /// <summary>
    /// Shared hit buffer for the overlap query, so one cell sees at most 16 colliders.
    /// </summary>
    private static readonly Collider[] hits = new Collider[16];
    /// <summary>
    /// Tick waits until this time; each new mark moves it two seconds ahead, so a burst of changes
    /// yields a single run.
    /// </summary>
    private static float dirtyAt;
    /// <summary>
    /// Set while Work runs so Tick cannot start a second pass over the same pens.
    /// </summary>
    private static bool working;

    // Загон: клетки size x size вокруг кормушки; inside — клетки, до которых
    // дошли от неё, не проходя сквозь стену.  Дошли до края сетки — загона нет.
    internal sealed class Pen
    {
        internal Feeder feeder;
        internal Vector3 origin;
        internal Vector3 up;
        internal Vector3 a;
        internal Vector3 b;
        internal float cell;
        internal int size;
        internal bool[] inside;
        internal float area;

        /// <summary>
        /// Projects the offset onto a and b and shifts by size/2 so the feeder sits in the centre
        /// cell. For example, with cell 2 and size 20, an offset of 3 along a gives floor(1.5)+10 =
        /// 11. Points more than 6 units along up are outside.
        /// </summary>
        internal bool Contains(Vector3 p)
        {
            var d = p - origin;
            if (Mathf.Abs(Vector3.Dot(d, up)) > 6f) return false;
            var ia = Mathf.FloorToInt(Vector3.Dot(d, a) / cell) + size / 2;
            var ib = Mathf.FloorToInt(Vector3.Dot(d, b) / cell) + size / 2;
            return ia >= 0 && ib >= 0 && ia < size && ib < size && inside[ib * size + ia];
        }
    }

    // Стена в клетке — любая постройка (кроме кормушки), задетая коробкой над клеткой.
    // Ответ запоминается в grid.wall.
    private static bool IsWall(int x, int y, ref Grid grid)
    {
        // Cells are stored row-major; the wall cache uses 0 for unknown, 1 for wall and -1 for
        // clear.
        var key = y * grid.size + x;
        if (grid.wall[key] != 0) return grid.wall[key] > 0;
        // Box centred on the cell middle (index minus size/2 plus half a cell along a and b),
        // lifted 1.2 along up, and turned by rot.
        var count = Physics.OverlapBoxNonAlloc(grid.origin + grid.a * ((x - grid.size / 2 + 0.5f) * grid.cell)
            + grid.b * ((y - grid.size / 2 + 0.5f) * grid.cell) + grid.up * 1.2f, grid.half, hits, grid.rot, mask,
            QueryTriggerInteraction.Ignore);
        var w = false;
        for (var j = 0; j < count && !w; j++)
        {
            var wear = hits[j].GetComponentInParent<WearNTear>();
            // Colliders without a WearNTear parent, such as terrain, are skipped. Pieces carrying
            // a Feeder are also skipped, so the feeder does not wall itself in.
            if (wear == null || wear.GetComponent<Feeder>() != null) continue;
            w = true;
        }
        grid.wall[key] = (sbyte)(w ? 1 : -1);
        return w;
    }

    internal static Pen Of(Feeder f) => f != null && pens.TryGetValue(f, out var p) ? p : null;

    internal static bool IsInPen(Vector3 p)
    {
        foreach (var pen in pens.Values)
        {
            if (pen != null && pen.Contains(p)) return true;
        }
        return false;
    }
    internal static Pen At(Vector3 p)
    {
        foreach (var pen in pens.Values)
        {
            if (pen != null && pen.Contains(p)) return pen;
        }
        return null;
    }
    internal static void Changed(Vector3 at)
    {
        if (!Plugin.On(Plugin.PensOn)) return;
        foreach (var f in Feeder.All)
        {
            // The grid reaches half of PenMaxSize along each axis, about 0.71 of it at a corner,
            // so 0.75 covers every cell a change could touch.
            if (f != null && Vector3.Distance(f.transform.position, at) < Plugin.PenMaxSize.Value * 0.75f)
            {
                dirty.Add(f);
                dirtyAt = Time.time + 2f;
            }
        }
    }
    internal static void Added(Feeder f)
    {
        if (Plugin.On(Plugin.PensOn))
        {
            dirty.Add(f);
            dirtyAt = Time.time + 2f;
        }
    }
    internal static void Removed(Feeder f)
    {
        pens.Remove(f);
        dirty.Remove(f);
    }

    internal static void Tick()
    {
        if (working || dirty.Count == 0 || Time.time < dirtyAt || Plugin.Instance == null) return;
        Plugin.Instance.StartCoroutine(Work());
    }
    private static IEnumerator Work()
    {
        working = true;
        // Copying and then clearing means feeders marked during this run wait for the next one
        // instead of being lost.
        var list = new List<Feeder>(dirty);
        dirty.Clear();
        foreach (var f in list)
        {
            if (f == null) continue;
            Pen result = null;
            var find = Find(f, p => result = p);
            // Find is stepped by hand rather than yielded, so an exception inside it can be caught
            // here. After a failure result stays null and the feeder's pen is removed.
            while (true)
            {
                bool next;
                try
                {
                    next = find.MoveNext();
                }
                catch (Exception e)
                {
                    Plugin.Warn("pen: " + e.Message);
                    break;
                }
                if (!next) break;
                yield return null;
            }
            // The feeder may have been destroyed during the frames the search took.
            if (f == null) continue;
            if (result != null) pens[f] = result;
            else pens.Remove(f);
            Plugin.Debug(result != null ? $"pen round {f.name}: {result.area:0} m²" : "no pen round " + f.name);
        }
        working = false;
    }

    /// <summary>
    /// Search parameters passed by ref to IsWall; the wall array is shared, so cached answers last
    /// for the whole search.
    /// </summary>
    private struct Grid
    {
        public int size;
        public sbyte[] wall;
        public Vector3 origin, a;
        public float cell;
        public Vector3 b, up, half;
        public Quaternion rot;
    }
    private static IEnumerator Find(Feeder f, Action<Pen> done)
    {
        if (mask == -1)
            mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
        var cell = Plugin.PenCell.Value;
        // Grid width in cells: PenMaxSize 30 with PenCell 2 gives 15.
        var size = Mathf.CeilToInt(Plugin.PenMaxSize.Value / cell);
        var o = f.transform.position;
        var up = Planet.Up(o);
        // Horizontal axis perpendicular to up; when up is nearly parallel to forward the cross
        // product vanishes, so right is used instead.
        var a = Vector3.Cross(up, Vector3.forward);
        if (a.sqrMagnitude < 0.01f) a = Vector3.Cross(up, Vector3.right);
        a.Normalize();
        var b = Vector3.Cross(a, up);
        var rot = Quaternion.LookRotation(b, up);
        var wall = new sbyte[size * size];
        var seen = new bool[size * size];
        var queue = new Queue<int>();
        var start = (size / 2) * size + size / 2;
        queue.Enqueue(start);
        seen[start] = true;
        var found = 0;
        var open = false;
        // Boxes are 0.45 of a cell wide so neighbouring queries leave a gap. With a half height of
        // 1.1 around a 1.2 lift, each box spans 0.1 to 2.3 above the origin.
        var half = new Vector3(cell * 0.45f, 1.1f, cell * 0.45f);
        var grid = new Grid { size = size, wall = wall, origin = o, a = a, cell = cell, b = b, up = up, half = half, rot = rot };
        while (true)
        {
            if (queue.Count == 0) break;
            var at = queue.Dequeue();
            // Each dequeued cell adds to found, which becomes the pen area.
            found++;
            var ax = at % size;
            var by = at / size;
            // Reaching any border cell means the enclosure is open, so the search stops with no
            // pen.
            if (ax == 0 || by == 0 || ax == size - 1 || by == size - 1)
            {
                open = true;
                break;
            }
            void Try(int x, int y)
            {
                if (x < 0 || y < 0 || x >= size || y >= size) return;
                var k = y * size + x;
                // The start cell is never tested for a wall; only its neighbours are.
                if (seen[k] || IsWall(x, y, ref grid)) return;
                seen[k] = true;
                queue.Enqueue(k);
            }
            Try(ax - 1, by);
            Try(ax + 1, by);
            Try(ax, by - 1);
            Try(ax, by + 1);
            // Hands control back every 300 cells so a large grid is spread over frames.
            if (found % 300 == 0) yield return null;
        }
        if (open || f == null)
        {
            done(null);
            yield break;
        }
        // A closed fill has emptied the queue, so seen holds exactly the found cells, and the area
        // is found × cell².
        done(new Pen { feeder = f, origin = o, up = up, a = a, b = b, cell = cell, size = size, inside = seen, area = found * cell * cell });
    }
}

public static class Api
{
    public static bool IsInPen(Vector3 point) => Pens.IsInPen(point);
}
