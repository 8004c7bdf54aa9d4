/*
 * Models a unit that finds a path across the maps held by its owning cPFO, moves along that path
 * one step at a time, and marks map nodes with itself as an obstacle. Unit keeps a start, a
 * destination, the AStarPath found and an index into that path. Every method that moves the unit
 * first removes its earlier marks from the nodes, then changes position and stamps the profile's
 * footprint again. The footprint at the current position goes into each node's UnitObstaclesHere,
 * and the footprint over the path steps chosen by the trail mode goes into PathObstaclesHere. The
 * nested UnitObstacle precomputes a strength grid over the footprint and answers per-cell lookups,
 * including footprints that wrap past map edges.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Runtime.InteropServices;

[Serializable()]
public sealed partial class Unit : cUnit
{
    private string mName;
    private ushort mKey;
    /// <summary>
    /// Key into mPFO.Profiles. -1 means the unit has no profile: no footprint is stamped,
    /// CacheStrengths leaves the grid empty, and GetFacingAngle returns -1.
    /// </summary>
    private short mWithWhichProfileKey;

    PointMap mStart, mDestination;
    AStarPath mPath;
    PointMap mCurrentPosition;
    /// <summary>
    /// Index of mCurrentPosition within mPath. -1 means there is no usable path, and in that case
    /// Advance, AdvanceToStart and AdvanceToDestination only remove marks and move nothing.
    /// </summary>
    short mCurrentPositionIndex;
    cUnitObstacle mSelfObstacle;
    cPathObstacle mPathObstacle;
    /// <summary>
    /// Cells where the last stamping pass added this unit to UnitObstaclesHere, kept so the clean
    /// pass removes exactly those entries. mLastPathObstacles does the same for PathObstaclesHere.
    /// </summary>
    List<PointMap> mLastUnitObstacles;
    List<PointMap> mLastPathObstacles;
    eTrail mTrailMode;
    ushort mCustomForwardSteps, mCustomBackwardSteps;

    cPFO mPFO;

    /// <summary>
    /// Returns true for an empty name, or when no unit in mPFO.Units already uses lName. The
    /// empty-name test comes before the loop, so an empty name never touches mPFO.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    private bool FreeName(string lName)
    {
        if (lName == "") return true;
        foreach (cUnit aUnit in mPFO.Units.Values)
            if (aUnit.Name == lName) return false;
        return true;
    }

    private Unit Me { get { return this; } }

    /// <summary>
    /// A name already used by another unit is replaced with "". The Name setter does not check for
    /// duplicates. The self obstacle gets its own copy of the owner, so its strength caching
    /// depends on that reference.
    /// </summary>
    public Unit(ref cPFO owner, ushort key, short profileKey, string name)
    {
        mPFO = owner;
        mKey = key;
        mWithWhichProfileKey = profileKey;
        mName = FreeName(name) ? name : "";
        mSelfObstacle = new UnitObstacle(this, owner);
        mPathObstacle = new PathObstacle();
        mPathObstacle.LandType = -1;
        mLastUnitObstacles = new List<PointMap>();
        mLastPathObstacles = new List<PointMap>();
        mPath = new AStarPath();
        mCurrentPositionIndex = -1;
    }

    /// <summary>
    /// Replaces only this unit's owner. The self obstacle keeps the owner it had, and its own
    /// SetPFO changes that one.
    /// </summary>
    public cPFO SetPFO
    {
        set { mPFO = value; }
    }
    public override string Name
    {
        get { return mName; }
        set { mName = value; }
    }
    public override ushort Key
    {
        get { return mKey; }
        set { mKey = value; }
    }
    public override short WithWhichProfileKey
    {
        get { return mWithWhichProfileKey; }
        set { mWithWhichProfileKey = value; }
    }

    /// <summary>
    /// Removes the old marks and stamps again, so the node marks match the new mode at once instead
    /// of at the next move.
    /// </summary>
    public cUnit.eTrail TrailMode
    {
        get { return mTrailMode; }
        set
        {
            mTrailMode = value;
            SetUnitObstaclesAndPathObstacles(true);
            SetUnitObstaclesAndPathObstacles(false);
        }
    }
    /// <summary>
    /// The step counts only affect stamping in Custom mode, so other modes skip the re-stamp here.
    /// </summary>
    public ushort CustomForwardSteps
    {
        get { return mCustomForwardSteps; }
        set
        {
            mCustomForwardSteps = value;
            if (mTrailMode == cUnit.eTrail.Custom)
            {
                SetUnitObstaclesAndPathObstacles(true);
                SetUnitObstaclesAndPathObstacles(false);
            }
        }
    }
    public ushort CustomBackwardSteps
    {
        get { return mCustomBackwardSteps; }
        set
        {
            mCustomBackwardSteps = value;
            if (mTrailMode == cUnit.eTrail.Custom)
            {
                SetUnitObstaclesAndPathObstacles(true);
                SetUnitObstaclesAndPathObstacles(false);
            }
        }
    }

    public override cUnit.cUnitObstacle SelfObstacle
    {
        get { return mSelfObstacle; }
        set { mSelfObstacle = value; }
    }
    public override cUnit.cPathObstacle PathedObstacle
    {
        get { return mPathObstacle; }
        set { mPathObstacle = value; }
    }

    public PointMap Start
    {
        get { return mStart; }
        set { mStart = value; }
    }
    public PointMap Destination
    {
        get { return mDestination; }
        set { mDestination = value; }
    }
    public long TimeTakenForPathFind
    {
        get { return mPath.TimeTaken; }
    }

    /// <summary>
    /// With clean set, removes this unit from every node it marked last time. Otherwise it stamps
    /// the footprint and the trail. Stamping does not clear earlier marks, so callers run a clean
    /// pass first. That way the two lists describe only the current stamp.
    /// </summary>
    public override void SetUnitObstaclesAndPathObstacles([MarshalAs(UnmanagedType.U1)] bool clean)
    {
        if (clean == true)
        {
            if (mLastUnitObstacles != null)
            {
                // Each recorded PointMap carries its own MapKey, so marks left on several maps are
                // all removed.
                for (int l = 0; l < mLastUnitObstacles.Count; l++)
                    ((Map)mPFO.Maps[mLastUnitObstacles[l].MapKey]).NodeAt(mLastUnitObstacles[l]).UnitObstaclesHere.Remove(this);
                mLastUnitObstacles.Clear();
            }
            if (mLastPathObstacles != null)
            {
                for (int l = 0; l < mLastPathObstacles.Count; l++)
                    ((Map)mPFO.Maps[mLastPathObstacles[l].MapKey]).NodeAt(mLastPathObstacles[l]).PathObstaclesHere.Remove(this);
                mLastPathObstacles.Clear();
            }
        }
        else
        {
            int w;
            short x, y, z;
            int y1, y2, x2, x1;

            // The profile's SizeNOffset gives the footprint size and its offset from the unit's
            // position. Each footprint cell is marked at the current position.
            if (mWithWhichProfileKey >= 0)
            {
                Profile p = (Profile)mPFO.Profiles[Convert.ToUInt16(mWithWhichProfileKey)];
                if (mCurrentPosition != null)
                {
                    Map m = (Map)mPFO.Maps[mCurrentPosition.MapKey];
                    for (y = 0; y <= Convert.ToInt16(p.SizeNOffset.Height - 1); y += 1)
                        for (x = 0; x <= Convert.ToInt16(p.SizeNOffset.Width - 1); x += 1)
                        {
                            // Adding the map size before the modulo keeps negative offsets in
                            // range. For example, with map width 10, position X 0 and offset X -1,
                            // column 0 lands at (0+10-1+0)%10 = 9.
                            if (p.Wrap == true)
                            {
                                Node lN = m.NodeAt(Convert.ToInt16((mCurrentPosition.X + m.GetSize().Width + p.SizeNOffset.X + x) % m.GetSize().Width),
													Convert.ToInt16((mCurrentPosition.Y + m.GetSize().Height + p.SizeNOffset.Y + y) % m.GetSize().Height));
                                // The Contains check stops a node from listing this unit twice, so
                                // each node gets at most one entry per pass.
                                if (!lN.UnitObstaclesHere.Contains(this)) { lN.UnitObstaclesHere.Add(this); mLastUnitObstacles.Add(lN.LocationSquare); }
                            }
                            else
                            {
                                // Without wrap, a cell is the position plus the offset plus the
                                // cell index. For example, position X 4 with offset X -1 puts
                                // column 0 at X 3.
                                y1 = mCurrentPosition.Y; x1 = mCurrentPosition.X;
                                x2 = p.SizeNOffset.X; y2 = p.SizeNOffset.Y;
                                Node lN = m.NodeAt(Convert.ToInt16(x + (x1 + x2)), Convert.ToInt16(y + (y1 + y2)));
                                if (!lN.UnitObstaclesHere.Contains(this)) { lN.UnitObstaclesHere.Add(this); mLastUnitObstacles.Add(lN.LocationSquare); }
                            }   
                        }
                }
            }
            if (mWithWhichProfileKey >= 0)
            {
                Profile p = (Profile)mPFO.Profiles[Convert.ToUInt16(mWithWhichProfileKey)];
                // Trail mode None marks no path steps. The other modes filter path indices against
                // the current index before stamping.
                if (mPath != null && mTrailMode != eTrail.None)
                    for (w = 0; w <= Convert.ToInt16(mPath.Count - 1); w += 1)
                    {
                        Map m = (Map)mPFO.Maps[mPath.Item(Convert.ToInt16(w)).MapKey];
                        switch (mTrailMode)
                        {
                            // Forwards keeps steps from the current index onward, Backwards keeps
                            // steps up to it, and Position keeps only the current step.
                            case eTrail.Forwards: if (w < mCurrentPositionIndex) { continue; } break;
                            case eTrail.Backwards: if (w > mCurrentPositionIndex) { continue; } break;
                            case eTrail.Position: if (w != mCurrentPositionIndex) { continue; } break;
                            // Custom keeps steps from ci minus the backward count to ci plus the
                            // forward count, inclusive. For example, ci 5 with 2 forward and 1
                            // backward keeps steps 4 to 7.
                            case eTrail.Custom: short ci = mCurrentPositionIndex;
                                bool lNotBehind, lNotAhead, lAhead, lBehind;
                                lAhead = w > mCustomForwardSteps + ci;
                                lBehind = w < ci - mCustomBackwardSteps;
                                lNotBehind = lBehind == false; lNotAhead = lAhead == false;
                                if (((lNotBehind & lNotAhead)) == false) { continue; } break;
                        }

                        // Here y walks the footprint width and z walks its height. The cell
                        // arithmetic matches the footprint stamping above.
                        for (z = 0; z <= Convert.ToInt16(p.SizeNOffset.Height - 1); z += 1)
                            for (y = 0; y <= Convert.ToInt16(p.SizeNOffset.Width - 1); y += 1)
                                if (p.Wrap == true)
                                {
                                    Node lN = m.NodeAt(Convert.ToInt16((mPath.Item(Convert.ToInt16(w)).X + m.GetSize().Width + p.SizeNOffset.X + y) % m.GetSize().Width),
                                                Convert.ToInt16((mPath.Item(Convert.ToInt16(w)).Y + m.GetSize().Height + p.SizeNOffset.Y + z) % m.GetSize().Height));
                                    // Footprints of neighbouring path steps overlap, so this check
                                    // keeps each shared node listed once, with one record in
                                    // mLastPathObstacles.
                                    if (!lN.PathObstaclesHere.Contains(this))
                                    { lN.PathObstaclesHere.Add(this); mLastPathObstacles.Add(lN.LocationSquare); }
                                }
                                else
                                {
                                    x1 = mPath.Item(Convert.ToInt16(w)).X; y1 = mPath.Item(Convert.ToInt16(w)).Y;
                                    x2 = p.SizeNOffset.X; y2 = p.SizeNOffset.Y;
                                    Node lN = m.NodeAt(Convert.ToInt16(y + (x1 + x2)), Convert.ToInt16(z + (y1 + y2)));
                                    if (!lN.PathObstaclesHere.Contains(this))
                                    { lN.PathObstaclesHere.Add(this); mLastPathObstacles.Add(lN.LocationSquare); }
                                }
                    }
            }
        }
    }
    
    /// <summary>
    /// Removes the old marks, runs the search without a zone (false, plus an empty rectangle),
    /// moves the unit to the first step and stamps again.
    /// </summary>
    public void FindPath(List<PointMap> lWaypoints)
    {
        Rectangle lZone = new Rectangle();
        SetUnitObstaclesAndPathObstacles(true);

        cUnit lUnit = this;
        mPath = AStar.FindPath(ref mPFO, mStart, mDestination, mWithWhichProfileKey, ref lUnit,
            false, lZone, false, lWaypoints);
        // An empty result leaves the unit without a position, with index -1. The final stamping
        // call then marks no footprint.
        if (mPath.Count == 0)
        {
            mCurrentPosition = null;
            mCurrentPositionIndex = -1;
        }
        else
        {
            mCurrentPosition = mPath.Item(0);
            mCurrentPositionIndex = 0;
        }
        SetUnitObstaclesAndPathObstacles(false);
    }

    /// <summary>
    /// The same sequence as FindPath, except the search is told to use the given zone rectangle.
    /// </summary>
    public void FindPathWithinZone(Rectangle zone, List<PointMap> lWaypoints)
    {
        SetUnitObstaclesAndPathObstacles(true);

        cUnit lUnit = this;
        mPath = AStar.FindPath(ref mPFO, mStart, mDestination, mWithWhichProfileKey, ref lUnit,
            true, zone, false, lWaypoints);
        if (mPath.Count == 0)
        {
            mCurrentPosition = null;
            mCurrentPositionIndex = -1;
        }
        else
        {
            mCurrentPosition = mPath.Item(0);
            mCurrentPositionIndex = 0;
        }
        SetUnitObstaclesAndPathObstacles(false);
    }

    /// <summary>
    /// Moves the index by places and clamps it to the path. For example, with 10 steps and index 8,
    /// places 5 gives 13, which clamps to 9, and places -20 clamps to 0.
    /// </summary>
    public void Advance(short places)
    {
        SetUnitObstaclesAndPathObstacles(true);

        if (mCurrentPositionIndex != -1)
        {
            // Convert.ToInt16 throws OverflowException if the sum leaves the Int16 range.
            mCurrentPositionIndex = Convert.ToInt16(mCurrentPositionIndex + places);
            if (mCurrentPositionIndex < 0) mCurrentPositionIndex = 0;
            if (mCurrentPositionIndex >= mPath.Count) mCurrentPositionIndex = Convert.ToInt16(mPath.Count - 1);
            mCurrentPosition = mPath.Item(mCurrentPositionIndex);
            SetUnitObstaclesAndPathObstacles(false);
        }
    }

    /// <summary>
    /// Returns the unit to the first path step. If there is no path (index -1), the marks stay
    /// removed.
    /// </summary>
    public void AdvanceToStart()
    {
        SetUnitObstaclesAndPathObstacles(true);

        if (mCurrentPositionIndex != -1)
        {
            mCurrentPosition = mPath.Item(0);
            mCurrentPositionIndex = 0;
            SetUnitObstaclesAndPathObstacles(false);
        }
    }

    /// <summary>
    /// Moves the unit to the last path step. If there is no path, the marks are removed and not
    /// stamped again.
    /// </summary>
    public void AdvanceToDestination()
    {
        SetUnitObstaclesAndPathObstacles(true);

        if (mCurrentPositionIndex != -1)
        {
            mCurrentPosition = mPath.Item(Convert.ToInt16(mPath.Count - 1));
            mCurrentPositionIndex = Convert.ToInt16(mPath.Count - 1);
            SetUnitObstaclesAndPathObstacles(false);
        }
    }

    /// <summary>
    /// Only forgets the start point. The path, position and node marks stay as they are.
    /// </summary>
    public void ClearStart()
    {
        mStart = null;
    }

    public void ClearDestination()
    {
        mDestination = null;
    }

    /// <summary>
    /// Removes the marks and does not stamp again, so the unit marks no nodes until a new path is
    /// found.
    /// </summary>
    public void ClearPathAndPosition()
    {
        SetUnitObstaclesAndPathObstacles(true);
        mCurrentPosition = null;
        mCurrentPositionIndex = -1;
        mPath = new AStarPath();
    }

    /// <summary>
    /// The setter swaps the path without touching the position, the index or the node marks, so the
    /// caller must keep them consistent with the new path.
    /// </summary>
    public AStarPath PathAccess
    {
        get { return mPath; }
        set { mPath = value; }
    }

    public int StepsInPath
    {
        get { return mPath.Count; }
    }

    public PointMap GetStep(Int16 i)
    {
        return mPath.Item(i);
    }

    public PointMap GetLOSStartItem(Int16 i)
    {
        return mPath.LOSStartItem(i);
    }

    public Int16 GetTransitionAtItem(Int16 i)
    {
        return mPath.TransitionAtItem(i);
    }

    public Int16 GetWaypointAtItem(Int16 i)
    {
        return mPath.WaypointAtItem(i);
    }

    public bool PathFound
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return mPath.SuccessfulPath; }
    }

    public bool PathCrossedMaps
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return mPath.CrossedMaps; }
    }

    public bool PathUsesTransitions
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get { return mPath.UsesTransitions; }
    }

    /// <summary>
    /// The setter does not re-stamp node marks. GetStrengthAt reads Position directly, so strength
    /// lookups follow the new value at once.
    /// </summary>
    public override PointMap Position
    {
        get { return mCurrentPosition; }
        set { mCurrentPosition = value; }
    }
    public Int16 PositionIndex
    {
        get { return mCurrentPositionIndex; }
        set { mCurrentPositionIndex = value; }
    }

    /// <summary>
    /// Returns the direction of the last move in degrees, or in 11.25-degree units when the flag is
    /// set. It returns -1 when no direction is known.
    /// </summary>
    public Int16 GetFacingAngle([MarshalAs(UnmanagedType.U1)] bool MMFDirectionNot360)
    {
        if (mWithWhichProfileKey == -1) return -1;

        // A move direction exists only after the unit has left the first step. Otherwise the
        // profile's InitialDir is used.
        if (mCurrentPosition != null && mCurrentPosition != mPath.Item(0))
        {
            Int16 lAngle = -1;
            // Steps on different maps give no direction, so the angle stays -1.
            if (mPath.Item(mCurrentPositionIndex).MapKey ==
                mPath.Item(Convert.ToInt16(mCurrentPositionIndex - 1)).MapKey)
            {
                Int16 Xamount, Yamount;
                int X2, Y2;
                Y2 = mPath.Item(Convert.ToInt16(mCurrentPositionIndex - 1)).Y;
                Yamount = Convert.ToInt16(mPath.Item(Convert.ToInt16(mCurrentPositionIndex)).Y - Y2);
                X2 = mPath.Item(Convert.ToInt16(mCurrentPositionIndex - 1)).X;
                Xamount = Convert.ToInt16(mPath.Item(Convert.ToInt16(mCurrentPositionIndex)).X - X2);
                // A jump larger than one cell means the move wrapped across a map edge. The sign
                // flips: X 9 to X 0 on a width-10 map gives -9, which becomes 1.
                if (Xamount > 1) { Xamount = -1; }
                if (Xamount < -1) { Xamount = 1; }
                if (Yamount > 1) { Yamount = -1; }
                if (Yamount < -1) { Yamount = 1; }
                Int16 Z;
                // Both loops run exactly once. X holds the Y change and Z holds the X change.
                for (Z = Xamount; Z <= Xamount; Z += 1)
                {
                    Int16 X;
                    for (X = Yamount; X <= Yamount; X += 1)
                    {
                        if ((X != 0) | (Z != 0))
                        {
                            // Angles count counter-clockwise from +X, and a negative Y change
                            // counts as up. So (1,0) gives 0, (0,-1) gives 90, (-1,0) gives 180
                            // and (0,1) gives 270.
                            switch (X)
                            {
                                case -1: switch (Z)
                                    {
                                        case 1: lAngle = 45; break;
                                        case 0: lAngle = 90; break;
                                        case -1: lAngle = 135; break;
                                    }
                                    break;
                                case 0:
                                    switch (Z)
                                    {
                                        case 1: lAngle = 0; break;
                                        case -1: lAngle = 180; break;
                                    }
                                    break;
                                case 1:
                                    switch (Z)
                                    {
                                        case 1: lAngle = 315; break;
                                        case 0: lAngle = 270; break;
                                        case -1: lAngle = 225; break;
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            // Also reached when both changes are zero, because then no case sets an angle.
            if (lAngle == -1) { return -1; }
            // Dividing by 11.25 gives one of 32 direction steps. For example, 90 degrees becomes
            // 8.
            if (MMFDirectionNot360)
            { return Convert.ToInt16((lAngle) / 11.25); }
            return lAngle;
        }
        else if (mPFO.Profiles[Convert.ToUInt16(mWithWhichProfileKey)].InitialDir == 0) { return -1; }
        else if (mCurrentPosition != null)
        {
            // InitialDir n maps to (n-1)*45 degrees, or (n-1)*4 units. For example, InitialDir 3
            // gives 90 degrees, or 8.
            if (MMFDirectionNot360) { return Convert.ToInt16((mPFO.Profiles[Convert.ToUInt16(mWithWhichProfileKey)].InitialDir - 1) * 45.0 / 11.25); }
            return Convert.ToInt16(((mPFO.Profiles[Convert.ToUInt16(mWithWhichProfileKey)].InitialDir) * 45) - 45);
        }
        // Reached when there is no position and InitialDir is non-zero.
        return -1;
    }

    public AStarPath.FailReason FailedReason
    {
        get { return mPath.FailedReason; }
    }
    
    /// <summary>
    /// Builds a copy with no owner, so it marks no nodes and does no cache lookups until an owner
    /// is assigned.
    /// </summary>
    public Unit ParentlessDeepClone()
    {
        cPFO lNoPFO = null;
        // The empty name makes FreeName return before it reads the null owner's units.
        Unit lClone = new Unit(ref lNoPFO, Key, WithWhichProfileKey, "");
        
        if (mStart != null) { lClone.mStart = (PointMap)mStart.Clone(); }
        if (mDestination != null) { lClone.mDestination = (PointMap)mDestination.Clone(); }
        lClone.mPath = mPath.DeepClone();
        if (mCurrentPosition != null) { lClone.mCurrentPosition = (PointMap)mCurrentPosition.Clone(); }
        lClone.mCurrentPositionIndex = mCurrentPositionIndex;
        lClone.mTrailMode = mTrailMode;
        lClone.mCustomForwardSteps = mCustomForwardSteps;
        lClone.mCustomBackwardSteps = mCustomBackwardSteps;
        // CalledCacheBefore is copied before IsOn, so the IsOn setter does not start a first
        // cache. Any recache the setters below do start returns early because this obstacle's
        // owner is null, which leaves the clone's strength grid empty.
        lClone.mSelfObstacle.CalledCacheBefore = mSelfObstacle.CalledCacheBefore;
        lClone.mSelfObstacle.GradientStyle = mSelfObstacle.GradientStyle;
        lClone.mSelfObstacle.IsOn = mSelfObstacle.IsOn;
        lClone.mSelfObstacle.LandType = mSelfObstacle.LandType;
        lClone.mSelfObstacle.AddNotOverride = mSelfObstacle.AddNotOverride;
        lClone.mSelfObstacle.Weakest = mSelfObstacle.Weakest;
        lClone.mSelfObstacle.Strongest = mSelfObstacle.Strongest;
        lClone.mSelfObstacle.LinearAngle = mSelfObstacle.LinearAngle;
        lClone.mSelfObstacle.MinThreshold = mSelfObstacle.MinThreshold;
        lClone.mSelfObstacle.MaxThreshold = mSelfObstacle.MaxThreshold;
        lClone.mSelfObstacle.SBrush = mSelfObstacle.SBrush;
        lClone.mPathObstacle.AddNotOverride = mPathObstacle.AddNotOverride;
        lClone.mPathObstacle.IsOn = mPathObstacle.IsOn;
        lClone.mPathObstacle.LandType = mPathObstacle.LandType;
        lClone.mPathObstacle.Strength = mPathObstacle.Strength;
        // The lists are new, but they hold the same PointMap objects as the source.
        for (Int16 i = 0; i < mLastUnitObstacles.Count; i += 1)
            lClone.mLastUnitObstacles.Add(mLastUnitObstacles[i]);
        for (Int16 i = 0; i < mLastPathObstacles.Count; i += 1)
            lClone.mLastPathObstacles.Add(mLastPathObstacles[i]);
        return lClone;
    }

    /// <summary>
    /// Holds the strength settings for the unit's own footprint. It caches one strength per
    /// footprint cell so that GetStrengthAt is only a lookup.
    /// </summary>
    [Serializable()]
    public sealed class UnitObstacle : cUnit.cUnitObstacle
    {
        private Unit mParentUnit;

        private bool mOn;
        private Int16 mLandType;
        private bool mAdd;
        private float mWeakest, mStrongest, mLinearAngle;

        /// <summary>
        /// Indexed [x][y], with columns outer. It is filled by CacheStrengths and empty until that
        /// has run with an owner and a profile.
        /// </summary>
        private List<List<float>> mReadyStrengths;
        private cUnit.eGradient mGradient;
        private float mMinThreshold, mMaxThreshold;
        private Int16 mStrengthBrush;

        private bool mCalledCacheBefore;

        cPFO mPFO;
        public cPFO SetPFO { set { mPFO = value; } }

        /// <summary>
        /// Thresholds start at the extreme float values, so every computed strength passes until
        /// they are narrowed.
        /// </summary>
        public UnitObstacle(Unit parentUnit, cPFO owner)
        {
            mParentUnit = parentUnit;
            mPFO = owner;
            mReadyStrengths = new List<List<float>>();
            mLandType = -1;
            mStrengthBrush = -1;
            mMinThreshold = float.MinValue;
            mMaxThreshold = float.MaxValue;
        }

        /// <summary>
        /// The first time this is set, it builds the cache and records that fact, so later toggles
        /// do not rebuild it.
        /// </summary>
        public override bool IsOn
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mOn; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                mOn = value;
                if (mCalledCacheBefore == false)
                { CacheStrengths(); mCalledCacheBefore = true; }
            }
        }
        public override bool CalledCacheBefore
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mCalledCacheBefore; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mCalledCacheBefore = value; }

        }
        public override Int16 LandType
        {
            get { return mLandType; }
            set { mLandType = value; }
        }
        public override bool AddNotOverride
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mAdd; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mAdd = value; }
        }
        /// <summary>
        /// Weakest, Strongest, GradientStyle and the thresholds rebuild the cache only when their
        /// value actually changes.
        /// </summary>
        public override float Weakest
        {
            get { return mWeakest; }
            set
            {
                if (value != mWeakest)
                {
                    mWeakest = value;
                    CacheStrengths();
                }
            }
        }
        public override float Strongest
        {
            get { return mStrongest; }
            set
            {
                if (value != mStrongest)
                {
                    mStrongest = value;
                    CacheStrengths();
                }
            }
        }
        public override cUnit.eGradient GradientStyle
        {
            get { return mGradient; }
            set
            {
                if (value != mGradient)
                {
                    mGradient = value;
                    CacheStrengths();
                }
            }
        }
        /// <summary>
        /// Only the Linear gradient uses the angle, so other styles skip the rebuild.
        /// </summary>
        public override float LinearAngle
        {
            get { return mLinearAngle; }
            set
            {
                if (value != mLinearAngle)
                {
                    mLinearAngle = value;
                    if (mGradient == cUnit.eGradient.Linear) { CacheStrengths(); }
                }
            }
        }
        /// <summary>
        /// Only the Brush gradient reads the strength brush, so other styles skip the rebuild.
        /// </summary>
        public override Int16 SBrush
        {
            get { return mStrengthBrush; }
            set
            {
                if (value != mStrengthBrush)
                {
                    mStrengthBrush = value;
                    if (mGradient == cUnit.eGradient.Brush) { CacheStrengths(); }
                }
            }
        }
        public override float MinThreshold
        {
            get { return mMinThreshold; }
            set
            {
                if (value != mMinThreshold)
                {
                    mMinThreshold = value;
                    CacheStrengths();
                }
            }
        }
        public override float MaxThreshold
        {
            get { return mMaxThreshold; }
            set
            {
                if (value != mMaxThreshold)
                {
                    mMaxThreshold = value;
                    CacheStrengths();
                }
            }
        }

        /// <summary>
        /// Clears the grid, draws the gradient into a bitmap the size of the footprint, then turns
        /// each cell into a strength.
        /// </summary>
        public override void CacheStrengths()
        {
            mReadyStrengths.Clear();

            // Without a profile or an owner the grid stays empty, and GetStrengthAt then returns 0
            // everywhere.
            if (mParentUnit.WithWhichProfileKey == -1 || mPFO == null) return;
            cProfile p = mPFO.Profiles[Convert.ToUInt16(mParentUnit.WithWhichProfileKey)];

            float fresult;

            Bitmap bmp = null;
            Int16 x, y;
            StrengthBrush gbrush = null;

            // Clear start rectangle covering the whole footprint.
            Rectangle r = new Rectangle(0, 0, p.SizeNOffset.Width, p.SizeNOffset.Height);
            Color[] CSurround = new Color[1];

            switch (mGradient)
            {
                // White-to-black linear gradient across the rectangle at mLinearAngle.
                case eGradient.Linear:
                    Color CHigh = Color.Black, CLow = Color.White;
                    LinearGradientBrush LBox = new LinearGradientBrush(r, CLow, CHigh, mLinearAngle);
                    bmp = new Bitmap(p.SizeNOffset.Width, p.SizeNOffset.Height);
                    Graphics.FromImage(bmp).FillRectangle(LBox, r);
                    break;
                case eGradient.Square:
                    // The path rectangle shrinks by one (but never below 1) so its outline fits
                    // inside the bitmap pixels. The centre is white and the edge black.
                    r.Width = Math.Max(1, r.Width - 1); r.Height = Math.Max(1, r.Height - 1);
                    GraphicsPath SGP = new GraphicsPath();
                    SGP.AddRectangle(r);
                    PathGradientBrush SBox = new PathGradientBrush(SGP);
                    Color SC = Color.White;
                    SBox.CenterColor = SC;
                    Color SS = Color.Black;
                    CSurround[0] = SS;
                    SBox.SurroundColors = CSurround;
                    bmp = new Bitmap(p.SizeNOffset.Width, p.SizeNOffset.Height);
                    Graphics.FromImage(bmp).FillRectangle(SBox, r);
                    break;
                case eGradient.Circle:
                    r.Width = Math.Max(1, r.Width - 1); r.Height = Math.Max(1, r.Height - 1);
                    GraphicsPath CGP = new GraphicsPath();
                    CGP.AddEllipse(r);
                    PathGradientBrush CBox = new PathGradientBrush(CGP);
                    Color CC = Color.White;
                    CBox.CenterColor = CC;
                    Color CS = Color.Black;
                    CSurround[0] = CS;
                    CBox.SurroundColors = CSurround;
                    bmp = new Bitmap(p.SizeNOffset.Width, p.SizeNOffset.Height);
                    Graphics.FromImage(bmp).FillRectangle(CBox, r);
                    break;
                // No bitmap is drawn. The shrunken size only divides cell coordinates into the
                // 0-to-1 range.
                case eGradient.Brush:
                    r.Width = Math.Max(1, r.Width - 1); r.Height = Math.Max(1, r.Height - 1);
                    break;
            }

            gbrush = null;
            // An unknown brush key leaves gbrush null, so every cell gets strength 0 before the
            // threshold check.
            if (mStrengthBrush != -1) {if (mPFO.StrengthBrushes.ContainsKey(Convert.ToUInt16(mStrengthBrush)) == true)
                gbrush = mPFO.StrengthBrushes[Convert.ToUInt16(mStrengthBrush)]; }

            for (x = 0; x <= Convert.ToInt16(p.SizeNOffset.Width - 1); x += 1)
            {
                mReadyStrengths.Add(new List<float>());
                for (y = 0; y <= Convert.ToInt16(p.SizeNOffset.Height - 1); y += 1)
                {
                    switch (mGradient)
                    {
                        // Every cell gets the same value, mWeakest, or float.MinValue when it
                        // falls outside the thresholds.
                        case eGradient.NoGradient: if (mWeakest >= mMinThreshold && mWeakest <= mMaxThreshold) { fresult = mWeakest; } else { fresult = float.MinValue; } break;
                        case eGradient.Brush: if (gbrush != null)
                            {
                                // Coordinates are normalised by the shrunken size. For example,
                                // width 5 gives a divisor of 4, so columns 0 to 4 map to 0, 0.25,
                                // 0.5, 0.75 and 1.
                                float xx, yy, vv, ss; xx = (float)((double)x / (double)r.Width); yy = (float)((double)y / (double)r.Height); vv = Weakest; ss = Strongest;
                                float q = gbrush.StrengthAt(ref xx, ref yy, ref vv, ref ss);
                                fresult = q;	
                            } else { fresult = 0; }
                            if (!(fresult >= mMinThreshold && fresult <= mMaxThreshold)) { fresult = float.MinValue; }
                            break;
                        // Blends between Weakest and Strongest by the blue channel: white gives
                        // Strongest, black gives Weakest. For example, with B 51, Weakest 0 and
                        // Strongest 10, the result is 0.2*10 + 0.8*0 = 2.
                        default: Color c, c1; c = bmp.GetPixel(x, y); c1 = bmp.GetPixel(x, y); double qq, qq1; qq1 = Weakest;
                            qq = (1.00 - c1.B / 255.0) * qq1;
                            double qw;
                            qw = Strongest;
                            fresult = Convert.ToSingle(c.B / 255.0 * qw + qq);

                            // Out-of-range strengths become float.MinValue, so a cell filtered out
                            // is distinct from 0.
                            if (!(fresult >= mMinThreshold && fresult <= mMaxThreshold)) { fresult = float.MinValue; }
                            break;
                    }
                    mReadyStrengths[x].Add(fresult);
                }
            }
        }

        /// <summary>
        /// Returns the cached strength for map cell (X,Y). It returns 0 when the obstacle is off,
        /// the grid is empty, the unit has no position, is on another map or has no profile. The
        /// cell must lie in the footprint, directly or wrapped, or the index falls outside the
        /// grid.
        /// </summary>
        public override float GetStrengthAt(ref Int16 X, ref Int16 Y, ref cMap lMap)
        {
            if (mOn == true)
            {
                if (mReadyStrengths.Count > 0)
                    if ((mParentUnit.Position != null) && (mParentUnit.Position.MapKey == lMap.Key))
                    {
                        int XX, YY, IX, IY;
                        Rectangle SizeNOffset = new Rectangle();
                        if (mParentUnit.WithWhichProfileKey != -1)
                        {
                            SizeNOffset = mPFO.Profiles[Convert.ToUInt16(mParentUnit.WithWhichProfileKey)].SizeNOffset;
                            // Inside the unwrapped footprint, the index is the offset of the cell
                            // from position plus SizeNOffset.
                            if (X >= (SizeNOffset.X + mParentUnit.Position.X))
                                if (X <= (SizeNOffset.Width + (mParentUnit.Position.X - 1) + SizeNOffset.X))
                                    if (Y >= (SizeNOffset.Y + mParentUnit.Position.Y))
                                        if (Y <= (SizeNOffset.Height + (mParentUnit.Position.Y - 1) + SizeNOffset.Y))
                                        {
                                            YY = Y - mParentUnit.Position.Y;
                                            XX = X - mParentUnit.Position.X; 
                                            return mReadyStrengths[XX - SizeNOffset.X][YY - SizeNOffset.Y];
                                        }
                            // A cell left of the footprint belongs to the wrapped part, so the map
                            // width is added back. For example, with width 10, position X 9,
                            // offset 0 and footprint width 3, X 0 gives 10 + (0-9-0) = column 1.
                            if (X < (SizeNOffset.X + mParentUnit.Position.X))
                            {
                                if (Y < (SizeNOffset.Y + mParentUnit.Position.Y))
                                {
                                    IY = Y - mParentUnit.Position.Y - SizeNOffset.Y; IX = X - mParentUnit.Position.X - SizeNOffset.X; return mReadyStrengths[lMap.GetSize().Width + IX][lMap.GetSize().Height + IY];
                                }
                                else if (Y > (SizeNOffset.Height + (mParentUnit.Position.Y - 1) + SizeNOffset.Y))
                                {
                                    IY = Y - mParentUnit.Position.Y - lMap.GetSize().Height; IX = X - mParentUnit.Position.X - SizeNOffset.X;
                                    return mReadyStrengths[lMap.GetSize().Width + IX][IY - SizeNOffset.Y];
                                }
                                else
                                {
                                    IY = Y - mParentUnit.Position.Y; IX = X - mParentUnit.Position.X - SizeNOffset.X;
                                    return mReadyStrengths[lMap.GetSize().Width + IX][IY - SizeNOffset.Y];
                                }
                            }
                            else if (X > (SizeNOffset.Width + (mParentUnit.Position.X - 1) + SizeNOffset.X))
                            {
                                if (Y < (SizeNOffset.Y + mParentUnit.Position.Y))
                                {
                                    // A cell right of the footprint wrapped the other way, so the
                                    // map width is taken off. For example, with width 10, position
                                    // X 0 and offset -2, X 8 gives 8-0-10 = -2, then -2-(-2) =
                                    // column 0.
                                    IY = Y - mParentUnit.Position.Y - SizeNOffset.Y; IX = X - mParentUnit.Position.X - lMap.GetSize().Width;
                                    return mReadyStrengths[IX - SizeNOffset.X][lMap.GetSize().Height + IY];
                                }
                                else if (Y > (SizeNOffset.Height + (mParentUnit.Position.Y - 1) + SizeNOffset.Y))
                                {
                                    IY = Y - mParentUnit.Position.Y - lMap.GetSize().Height; IX = X - mParentUnit.Position.X - lMap.GetSize().Width;
                                    return mReadyStrengths[IX - SizeNOffset.X][IY - SizeNOffset.Y];
                                }
                                else
                                {
                                    IY = Y - mParentUnit.Position.Y; IX = X - mParentUnit.Position.X - lMap.GetSize().Width;
                                    return mReadyStrengths[IX - SizeNOffset.X][IY - SizeNOffset.Y];
                                }
                            }
                            else
                            {
                                // Column inside the footprint but row outside it: only the row
                                // index is corrected by the map height.
                                if (Y < (SizeNOffset.Y + mParentUnit.Position.Y))
                                {
                                    IY = Y - mParentUnit.Position.Y - SizeNOffset.Y; IX = X - mParentUnit.Position.X;
                                    return mReadyStrengths[IX - SizeNOffset.X][lMap.GetSize().Height + IY];
                                }
                                else if (Y > (SizeNOffset.Height + (mParentUnit.Position.Y - 1) + SizeNOffset.Y))
                                {
                                    IY = Y - mParentUnit.Position.Y - lMap.GetSize().Height; IX = X - mParentUnit.Position.X;
                                    return mReadyStrengths[IX - SizeNOffset.X][IY - SizeNOffset.Y];
                                }
                            }
                        }
                    }
            }
            // Covers every case where the obstacle is off or the unit cannot be placed on this
            // map.
            return 0;
        }
    }


    /// <summary>
    /// Settings for the marks stamped over path steps. Unlike UnitObstacle, it caches nothing and
    /// has no per-cell strength.
    /// </summary>
    [Serializable()]
    public sealed class PathObstacle : cUnit.cPathObstacle
    {
        private bool mOn;
        private Int16 mLandType;
        private bool mAdd;
        private float mStrength;
        private ushort mPriority;

        public override bool IsOn
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mOn; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mOn = value; }

        }
        public override Int16 LandType
        {
            get { return mLandType; }
            set { mLandType = value; }
        }
        public override bool AddNotOverride
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return mAdd; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { mAdd = value; }
        }
        public override float Strength
        {
            get { return mStrength; }
            set { mStrength = value; }
        }
        public override ushort Priority
        {
            get { return mPriority; }
            set { mPriority = value; }
        }
    }
}
