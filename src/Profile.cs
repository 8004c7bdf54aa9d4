// Profiles: how a kind of unit sees the maps: its body, its first facing, whether the maps wrap
// round for it, and its affinity for each land type. A land type it has no affinity for cannot
// be entered by its units.
using System;
using System.Collections.Generic;
using System.Drawing;

[Serializable()]
public abstract class cProfile
{
    /// <summary>The body's offset from the unit's position, and its size.</summary>
    public abstract Rectangle SizeNOffset { get; set; }
    /// <summary>0 none, 1-8 = 0, 45, ... 315 degrees.</summary>
    public abstract short InitialDir { get; set; }
}

[Serializable()]
public sealed class Profile : cProfile
{
    private Rectangle mSizeNOffset = new Rectangle(0, 0, 1, 1);
    private short mInitialDir;
    private bool mWrap;
    private Dictionary<string, Affinity> mAffinities = new Dictionary<string, Affinity>();

    public Profile(ref cPFO owner, ushort key, string name)
    {
    }

    public override Rectangle SizeNOffset
    {
        get { return mSizeNOffset; }
        set { mSizeNOffset = value; }
    }
    public override short InitialDir
    {
        get { return mInitialDir; }
        set { mInitialDir = value; }
    }
    /// <summary>The maps wrap round at both edges for this profile.</summary>
    public bool Wrap
    {
        get { return mWrap; }
        set { mWrap = value; }
    }

    public void LandAffinity(int weight, bool lineOfSight, float strengthModifier, AllowedDirs allowedDirs, string landType)
    {
        mAffinities[landType] = new Affinity(weight, lineOfSight, strengthModifier, allowedDirs);
    }

    /// <summary>The affinity for the land type with that name, or null.</summary>
    internal Affinity AffinityFor(string landType)
    {
        Affinity lAffinity;
        mAffinities.TryGetValue(landType, out lAffinity);
        return lAffinity;
    }

    [Serializable()]
    internal sealed class Affinity
    {
        internal readonly int Weight;
        internal readonly bool LineOfSight;
        internal readonly float StrengthModifier;
        internal readonly AllowedDirs Dirs;

        internal Affinity(int weight, bool lineOfSight, float strengthModifier, AllowedDirs allowedDirs)
        {
            Weight = weight; LineOfSight = lineOfSight; StrengthModifier = strengthModifier; Dirs = allowedDirs;
        }
    }

    /// <summary>
    /// Eight '0'/'1', the k-th for moving at k*45 degrees: 0 = +x, 90 = -y (up).
    /// </summary>
    [Serializable()]
    public sealed class AllowedDirs
    {
        private string mDirs;

        public AllowedDirs(string dirs)
        {
            mDirs = dirs;
        }

        internal bool Allows(int direction)
        {
            return mDirs[direction] == '1';
        }
    }
}
