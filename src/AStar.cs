// The A* search that finds a unit's path over the world's maps, as its profile sees them, and
// the path it finds (AStarPath).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

/// <summary>
/// Finds a unit's cheapest path on a grid of maps joined by one-way transitions, using A* search.
/// FindPath checks its inputs and lines up the start, any waypoints and the destination. It then
/// runs Search.Leg on each pair in turn, and every leg appends to the same parallel step,
/// transition and waypoint lists. Positions are packed into long keys: the map key in bits 32 and
/// up, x in bits 16–31 and y in bits 0–15. The packed steps are decoded into PointMaps, and each
/// step gets the earliest earlier step that can see it. The result is wrapped in an AStarPath.
/// </summary>
public static class AStar
{
    // The 8 moves, the k-th at k*45 degrees: 0 = +x, 90 = -y (up).
    private static readonly short[] mDX = { 1, 1, 0, -1, -1, -1, 0, 1 };
    private static readonly short[] mDY = { 0, -1, -1, -1, 0, 1, 1, 1 };
    /// <summary>
    /// This is roughly the square root of 2. A diagonal step's entry cost is multiplied by it.
    /// </summary>
    private const float Diagonal = 1.414f;

    /// <summary>
    /// Finds the cheapest path from start through each waypoint to destination for unit, whose own
    /// obstacles do not count. withinZone keeps every position inside zone. reserved has no effect.
    /// </summary>
    public static AStarPath FindPath(ref cPFO pfo, PointMap start, PointMap destination, short profileKey,
        ref cUnit unit, bool withinZone, Rectangle zone, bool reserved, List<PointMap> waypoints)
    {
        // The watch starts before any check, so failed searches also report their elapsed time.
        Stopwatch lWatch = Stopwatch.StartNew();
        // A negative key is rejected before the cast to ushort, which would turn -1 into 65535.
        if (profileKey < 0 || !pfo.Profiles.ContainsKey((ushort)profileKey))
            return new AStarPath(AStarPath.FailReason.NoProfile, lWatch.ElapsedMilliseconds);
        // One Search serves every leg and every line-of-sight test, so its transition index and
        // lowest weight are built only once.
        Search lSearch = new Search(pfo, (Profile)pfo.Profiles[(ushort)profileKey], unit, withinZone, zone);
        AStarPath.FailReason lReason = AStarPath.FailReason.None;
        // The checks run in this order, and the first one that fails sets the reason. Cost with
        // direction -1 tests only whether the body can stand there, not how it entered.
        if (start == null || !lSearch.OnMap(start)) lReason = AStarPath.FailReason.StartOffMap;
        else if (destination == null || !lSearch.OnMap(destination)) lReason = AStarPath.FailReason.DestinationOffMap;
        else if (float.IsNaN(lSearch.Cost(start.MapKey, start.X, start.Y, -1))) lReason = AStarPath.FailReason.StartBlocked;
        else if (float.IsNaN(lSearch.Cost(destination.MapKey, destination.X, destination.Y, -1))) lReason = AStarPath.FailReason.DestinationBlocked;
        else if (withinZone && (!zone.Contains(start.X, start.Y) || !zone.Contains(destination.X, destination.Y)))
            lReason = AStarPath.FailReason.OutsideZone;
        if (lReason != AStarPath.FailReason.None) return new AStarPath(lReason, lWatch.ElapsedMilliseconds);

        List<PointMap> lPoints = new List<PointMap> { start };
        if (waypoints != null) lPoints.AddRange(waypoints);
        lPoints.Add(destination);
        // These three lists stay parallel, with one entry per step, across all legs.
        List<long> lSteps = new List<long>();
        List<short> lTransitionAt = new List<short>(), lWaypointAt = new List<short>();
        for (int l = 0; l + 1 < lPoints.Count; l++)
        {
            // A null or off-map waypoint or destination fails the whole path with NoPath, just as
            // an unreachable one does.
            if (lPoints[l + 1] == null || !lSearch.OnMap(lPoints[l + 1]) || !lSearch.Leg(Key(lPoints[l]), Key(lPoints[l + 1]), lSteps, lTransitionAt, lWaypointAt))
                return new AStarPath(AStarPath.FailReason.NoPath, lWatch.ElapsedMilliseconds);
            // Every leg but the last ends on waypoint l. For example, with start, W0, W1 and
            // destination, the legs end marked 0, 1 and then -1 (the destination).
            if (l + 1 < lPoints.Count - 1) lWaypointAt[lWaypointAt.Count - 1] = (short)l;
        }
        // Decodes each key back into a position: bits 16–31 give x, bits 0–15 give y, and bits 32
        // and up give the map key.
        List<PointMap> lPath = lSteps.Select(k => new PointMap((short)(k >> 16), (short)k, (ushort)(k >> 32))).ToList();
        List<short> lLOSStart = new List<short>();
        for (short i = 0; i < lPath.Count; i++)
        {
            // The scan stops at j == i at the latest. So a step with no clear line from any
            // earlier step on its map points to itself, and step 0 always points to itself.
            short j = 0;
            while (j < i && (lPath[j].MapKey != lPath[i].MapKey || !lSearch.ClearLine(lPath[j], lPath[i]))) j++;
            lLOSStart.Add(j);
        }
        return new AStarPath(lPath, lTransitionAt, lWaypointAt, lLOSStart, lWatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// x and y are cast to ushort so that negative values don't spread sign bits into the other
    /// fields. For example, map 1, x 3, y 2 gives 0x1_0003_0002.
    /// </summary>
    private static long Key(ushort mapKey, int x, int y) { return ((long)mapKey << 32) | ((long)(ushort)x << 16) | (ushort)y; }
    private static long Key(PointMap p) { return Key(p.MapKey, p.X, p.Y); }

    private sealed class Search
    {
        private readonly cPFO mPFO;
        private readonly Profile mProfile;
        private readonly cUnit mUnit;
        private readonly bool mWithinZone;
        private readonly Rectangle mZone;
        /// <summary>
        /// Transitions are indexed by their From key, so Leg finds every transition out of a node
        /// with a single lookup.
        /// </summary>
        private readonly Dictionary<long, List<KeyValuePair<ushort, Transition>>> mTransitionsFrom = new Dictionary<long, List<KeyValuePair<ushort, Transition>>>();
        private readonly float mLowestWeight;

        internal Search(cPFO pfo, Profile profile, cUnit unit, bool withinZone, Rectangle zone)
        {
            mPFO = pfo; mProfile = profile; mUnit = unit; mWithinZone = withinZone; mZone = zone;
            foreach (KeyValuePair<ushort, Transition> lT in pfo.Transitions)
            {
                long lFrom = Key(lT.Value.From);
                if (!mTransitionsFrom.ContainsKey(lFrom)) mTransitionsFrom[lFrom] = new List<KeyValuePair<ushort, Transition>>();
                mTransitionsFrom[lFrom].Add(lT);
            }
            // Strengths are taken as costs (not below 0), so no move costs less than this a step.
            mLowestWeight = pfo.LandTypes.Select(t => profile.AffinityFor(t)).Where(a => a != null)
                .Select(a => (float)Math.Max(0, a.Weight)).DefaultIfEmpty(0).Min();
        }

        internal bool OnMap(PointMap p)
        {
            // Only the bounds are tested, even when the profile wraps.
            return mPFO.Maps.ContainsKey(p.MapKey) && p.X >= 0 && p.Y >= 0
                && p.X < mPFO.Maps[p.MapKey].GetSize().Width && p.Y < mPFO.Maps[p.MapKey].GetSize().Height;
        }

        /// <summary>
        /// The effective land type and strength of a node: its own, then each other unit's body
        /// standing there, then each other unit's trail, lowest priority first.
        /// </summary>
        private short Effective(cMap m, Node n, out float strength)
        {
            // Starts from the node's own values. Each obstacle below may replace the land type,
            // and either add to or replace the strength.
            short lLandType = n.LandType;
            strength = n.Strength;
            short x = n.LocationSquare.X, y = n.LocationSquare.Y;
            foreach (cUnit u in n.UnitObstaclesHere)
            {
                // The searching unit's own body is skipped so that it never blocks itself.
                if (u == mUnit || !u.SelfObstacle.IsOn) continue;
                float s = u.SelfObstacle.GetStrengthAt(ref x, ref y, ref m);
                // float.MinValue means the body leaves this node unchanged.
                if (s == float.MinValue) continue;
                if (u.SelfObstacle.LandType >= 0) lLandType = u.SelfObstacle.LandType;
                strength = u.SelfObstacle.AddNotOverride ? strength + s : s;
            }
            // Returning early here skips the sort when no trail passes through the node.
            if (n.PathObstaclesHere.Count == 0) return lLandType;
            // Trails are sorted by ascending priority, so the highest priority is applied last and
            // wins when it overrides.
            foreach (cUnit u in n.PathObstaclesHere.Where(u => u != mUnit && u.PathedObstacle.IsOn).OrderBy(u => u.PathedObstacle.Priority))
            {
                if (u.PathedObstacle.LandType >= 0) lLandType = u.PathedObstacle.LandType;
                strength = u.PathedObstacle.AddNotOverride ? strength + u.PathedObstacle.Strength : u.PathedObstacle.Strength;
            }
            return lLandType;
        }

        private Profile.Affinity AffinityAt(cMap m, Node n, out float strength)
        {
            short lLandType = Effective(m, n, out strength);
            // A land type outside the list, such as -1, gives a null affinity. A null affinity
            // makes the node impassable to Cost and opaque to ClearLine.
            return lLandType >= 0 && lLandType < mPFO.LandTypes.Count ? mProfile.AffinityFor(mPFO.LandTypes[lLandType]) : null;
        }

        /// <summary>
        /// The highest node cost of the body standing at x, y, entered moving in direction
        /// (-1: by a transition, or standing); NaN where the body cannot be.
        /// </summary>
        internal float Cost(ushort mapKey, int x, int y, int direction)
        {
            if (!mPFO.Maps.ContainsKey(mapKey)) return float.NaN;
            Map m = (Map)mPFO.Maps[mapKey];
            Size lSize = m.GetSize();
            // The rectangle gives the body's cells relative to x, y. The cost is the highest value
            // over all of those cells.
            Rectangle r = mProfile.SizeNOffset;
            float lCost = 0;
            for (int j = 0; j < r.Height; j++)
                for (int i = 0; i < r.Width; i++)
                {
                    int bx = x + r.X + i, by = y + r.Y + j;
                    // The double modulo handles negative values. For example, with width 10, bx =
                    // -1 gives ((-1 % 10) + 10) % 10 = 9.
                    if (mProfile.Wrap) { bx = ((bx % lSize.Width) + lSize.Width) % lSize.Width; by = ((by % lSize.Height) + lSize.Height) % lSize.Height; }
                    else if (bx < 0 || by < 0 || bx >= lSize.Width || by >= lSize.Height) return float.NaN;
                    float lStrength;
                    Profile.Affinity a = AffinityAt(m, m.NodeAt((short)bx, (short)by), out lStrength);
                    // A direction of -1 skips the allowed-direction test. This happens when
                    // standing still or arriving by a transition.
                    if (a == null || (direction >= 0 && !a.Dirs.Allows(direction))) return float.NaN;
                    // For example, weight 1 with strength 0.5 and modifier 2 gives 1 + 0.5 × 2 =
                    // 2.
                    lCost = Math.Max(lCost, a.Weight + lStrength * a.StrengthModifier);
                }
            return lCost;
        }

        /// <summary>Whether every node on the straight line from a to b lets the profile see through.</summary>
        internal bool ClearLine(PointMap a, PointMap b)
        {
            // This walks a Bresenham line on a's map with no wrapping. It checks both ends, and
            // only the single cell at each point rather than the whole body.
            Map m = (Map)mPFO.Maps[a.MapKey];
            int x = a.X, y = a.Y, dx = Math.Abs(b.X - x), dy = -Math.Abs(b.Y - y);
            int sx = x < b.X ? 1 : -1, sy = y < b.Y ? 1 : -1, e = dx + dy;
            while (true)
            {
                float lStrength;
                Profile.Affinity lAffinity = AffinityAt(m, m.NodeAt((short)x, (short)y), out lStrength);
                if (lAffinity == null || !lAffinity.LineOfSight) return false;
                if (x == b.X && y == b.Y) return true;
                int e2 = 2 * e;
                // Both branches can run in the same pass, which gives a diagonal step.
                if (e2 >= dy) { e += dy; x += sx; }
                if (e2 <= dx) { e += dx; y += sy; }
            }
        }

        private float Heuristic(long from, long to, bool sameMapOnly)
        {
            // When the maps differ, or a transition leads onto the goal's map, the heuristic is 0.
            // The search then expands by cost alone.
            if ((from >> 32) != (to >> 32) || !sameMapOnly) return 0;
            Size lSize = mPFO.Maps[(ushort)(to >> 32)].GetSize();
            // This is the octile distance scaled by the lowest step weight. For example, dx 5 and
            // dy 2 give (3 + 1.414 × 2) × mLowestWeight.
            int dx = Math.Abs((short)(from >> 16) - (short)(to >> 16)), dy = Math.Abs((short)from - (short)to);
            // With wrapping, the shorter way round the map is used.
            if (mProfile.Wrap) { dx = Math.Min(dx, lSize.Width - dx); dy = Math.Min(dy, lSize.Height - dy); }
            return (Math.Max(dx, dy) - Math.Min(dx, dy) + Diagonal * Math.Min(dx, dy)) * mLowestWeight;
        }

        /// <summary>
        /// Adds the cheapest way from one position to another to the steps (without repeating
        /// the first when steps already ends there); false when there is none.
        /// </summary>
        internal bool Leg(long from, long to, List<long> steps, List<short> transitionAt, List<short> waypointAt)
        {
            // A transition onto the goal's map could make a way shorter than the straight one.
            bool lSameMapOnly = !mPFO.Transitions.Values.Any(t => t.To.MapKey == (ushort)(to >> 32));
            Dictionary<long, float> g = new Dictionary<long, float> { { from, 0 } };
            Dictionary<long, long> lParent = new Dictionary<long, long>();
            // Records, for each node reached, the transition key used to enter it, or -1 for an
            // ordinary move.
            Dictionary<long, short> lVia = new Dictionary<long, short>();
            HashSet<long> lClosed = new HashSet<long>();
            // Entries are ordered by estimated total cost, then by sequence number. The unique
            // sequence number stops the set from dropping entries with equal cost, and breaks ties
            // first in, first out.
            SortedSet<Tuple<float, long, long>> lOpen = new SortedSet<Tuple<float, long, long>>();
            long lSeq = 0;
            lOpen.Add(Tuple.Create(Heuristic(from, to, lSameMapOnly), lSeq++, from));
            while (lOpen.Count > 0)
            {
                long k = lOpen.Min.Item3;
                lOpen.Remove(lOpen.Min);
                // Older, costlier entries for a node stay in the open set. They are skipped here
                // once the node is closed.
                if (!lClosed.Add(k)) continue;
                if (k == to)
                {
                    List<long> lLeg = new List<long> { k };
                    while (lParent.ContainsKey(lLeg[lLeg.Count - 1])) lLeg.Add(lParent[lLeg[lLeg.Count - 1]]);
                    lLeg.Reverse();
                    // When earlier legs exist, the first node is skipped because the previous leg
                    // already ended there. A leg from a point to itself then adds nothing.
                    for (int l = steps.Count == 0 ? 0 : 1; l < lLeg.Count; l++)
                    {
                        steps.Add(lLeg[l]);
                        // The leg's first node has no lVia entry, so it is recorded as -1.
                        transitionAt.Add(lVia.ContainsKey(lLeg[l]) ? lVia[lLeg[l]] : (short)-1);
                        waypointAt.Add(-1);
                    }
                    return true;
                }
                ushort lMapKey = (ushort)(k >> 32);
                int x = (short)(k >> 16), y = (short)k;
                Size lSize = mPFO.Maps[lMapKey].GetSize();
                List<Tuple<long, int, float, short>> lMoves = new List<Tuple<long, int, float, short>>();
                for (int d = 0; d < 8; d++)
                {
                    int nx = x + mDX[d], ny = y + mDY[d];
                    // Adding the size once is enough, because neighbour offsets are never below
                    // -1.
                    if (mProfile.Wrap) { nx = (nx + lSize.Width) % lSize.Width; ny = (ny + lSize.Height) % lSize.Height; }
                    else if (nx < 0 || ny < 0 || nx >= lSize.Width || ny >= lSize.Height) continue;
                    lMoves.Add(Tuple.Create(Key(lMapKey, nx, ny), d, d % 2 == 0 ? 1f : Diagonal, (short)-1));
                }
                List<KeyValuePair<ushort, Transition>> lTransitions;
                if (mTransitionsFrom.TryGetValue(k, out lTransitions))
                    foreach (KeyValuePair<ushort, Transition> lT in lTransitions)
                        if (OnMap(lT.Value.To)) lMoves.Add(Tuple.Create(Key(lT.Value.To), -1, 1f, (short)lT.Key));
                foreach (Tuple<long, int, float, short> lMove in lMoves)
                {
                    long n = lMove.Item1;
                    int nx = (short)(n >> 16), ny = (short)n;
                    // The zone is tested on x and y only, whatever map the position is on.
                    if (lClosed.Contains(n) || (mWithinZone && !mZone.Contains(nx, ny))) continue;
                    float c = Cost((ushort)(n >> 32), nx, ny, lMove.Item2);
                    if (float.IsNaN(c)) continue;
                    // For example, a diagonal move into a node of cost 2 adds 1.414 × 2 = 2.828.
                    float lG = g[k] + lMove.Item3 * c;
                    float lOld;
                    // Only a strictly cheaper route replaces the recorded parent, so the first
                    // route found wins ties.
                    if (g.TryGetValue(n, out lOld) && lOld <= lG) continue;
                    g[n] = lG; lParent[n] = k; lVia[n] = lMove.Item4;
                    lOpen.Add(Tuple.Create(lG + Heuristic(n, to, lSameMapOnly), lSeq++, n));
                }
            }
            // Every reachable node has been closed without reaching the goal.
            return false;
        }
    }
}

[Serializable()]
public sealed class AStarPath
{
    public enum FailReason { None, NoProfile, StartOffMap, DestinationOffMap, StartBlocked, DestinationBlocked, OutsideZone, NoPath }

    private List<PointMap> mSteps;
    private List<short> mTransitionAt, mWaypointAt, mLOSStart;
    private FailReason mFailedReason;
    private long mTimeTaken;

    /// <summary>An empty path, not successful.</summary>
    public AStarPath() : this(new List<PointMap>(), new List<short>(), new List<short>(), new List<short>(), 0) { }

    /// <summary>
    /// Chaining to this() gives empty lists, so the accessors work on a failed path.
    /// </summary>
    internal AStarPath(FailReason reason, long timeTaken) : this()
    {
        mFailedReason = reason; mTimeTaken = timeTaken;
    }

    internal AStarPath(List<PointMap> steps, List<short> transitionAt, List<short> waypointAt, List<short> losStart, long timeTaken)
    {
        mSteps = steps; mTransitionAt = transitionAt; mWaypointAt = waypointAt; mLOSStart = losStart; mTimeTaken = timeTaken;
    }

    public int Count { get { return mSteps.Count; } }
    public PointMap Item(short i) { return mSteps[i]; }
    /// <summary>
    /// Success is defined by having steps. Failed paths keep their lists empty.
    /// </summary>
    public bool SuccessfulPath { get { return mSteps.Count > 0; } }
    public FailReason FailedReason { get { return mFailedReason; } }
    /// <summary>How long the search took, in ms.</summary>
    public long TimeTaken { get { return mTimeTaken; } }
    /// <summary>
    /// Any returns false on an empty path, so mSteps[0] is never read then.
    /// </summary>
    public bool CrossedMaps { get { return mSteps.Any(p => p.MapKey != mSteps[0].MapKey); } }
    public bool UsesTransitions { get { return mTransitionAt.Any(t => t != -1); } }
    /// <summary>The key of the transition taken to reach step i, else -1.</summary>
    public short TransitionAtItem(short i) { return mTransitionAt[i]; }
    /// <summary>The index of the waypoint that step i is, else -1.</summary>
    public short WaypointAtItem(short i) { return mWaypointAt[i]; }
    /// <summary>The earliest step on the same map that step i can be seen from.</summary>
    public PointMap LOSStartItem(short i) { return mSteps[mLOSStart[i]]; }

    public AStarPath DeepClone()
    {
        AStarPath lClone = new AStarPath(mSteps.Select(p => (PointMap)p.Clone()).ToList(), new List<short>(mTransitionAt),
            new List<short>(mWaypointAt), new List<short>(mLOSStart), mTimeTaken);
        // Set here because the step-list constructor leaves it at its default.
        lClone.mFailedReason = mFailedReason;
        return lClone;
    }
}
