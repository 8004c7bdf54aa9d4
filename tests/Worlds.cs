using System;
using System.Drawing;
using System.Runtime.InteropServices;
using PathFinding;

/// <summary>Worlds made as MMF2 makes them: through CreateRunObject on zeroed run data.</summary>
internal static unsafe class Worlds
{
    internal static tagRDATA* CreateRunObject()
    {
        // AllocHGlobal does not clear memory, so the buffer is zeroed before CreateRunObject reads
        // it.
        int lSize = Module1.GetRunObjectDataSize(null, null);
        byte* rdPtr = (byte*)Marshal.AllocHGlobal(lSize);
        for (int i = 0; i < lSize; i++) rdPtr[i] = 0;
        Module1.CreateRunObject((tagRDATA*)rdPtr, null, null);
        return (tagRDATA*)rdPtr;
    }

    internal static PFO World(tagRDATA* rdPtr)
    {
        // The world's root is read as a pointer stored at a fixed offset in the run data.
        return Module1.GetPfo((PfoRoot*)(*(nint*)((nint)rdPtr + 360L)));
    }

    /// <summary>
    /// A world with map 0 made of rows: '.' Ground, '#' Wall, '~' Mud (weight 5), a digit Ground
    /// of that strength; profile 0 (weight 1 on Ground, line of sight, all directions); and unit 0
    /// of profile 0 going from 'S' to 'D'.
    /// </summary>
    internal static PFO Build(params string[] rows)
    {
        return Build(World(CreateRunObject()), 0, rows);
    }

    internal static PFO Build(PFO world, ushort mapKey, params string[] rows)
    {
        cPFO lWorld = world;
        Map lMap = new Map(ref lWorld, mapKey, new Size(rows[0].Length, rows.Length), "Map", "Ground", 0f);
        world.Maps.Add(mapKey, lMap);
        // Land types are added only once, so Wall and Mud keep their indexes when a second map is
        // built into the same world.
        foreach (string lLand in new[] { "Wall", "Mud" })
            if (!world.LandTypes.Contains(lLand)) world.LandTypes.Add(lLand);
        // Profile 0 and unit 0 come with the first map only. Later maps reuse them, and an S or D
        // there moves unit 0's start or destination onto that map.
        if (!world.Profiles.ContainsKey(0))
        {
            Profile lProfile = new Profile(ref lWorld, 0, "Profile");
            lProfile.LandAffinity(1, true, 1f, new Profile.AllowedDirs("11111111"), "Ground");
            lProfile.LandAffinity(5, true, 1f, new Profile.AllowedDirs("11111111"), "Mud");
            world.Profiles.Add(0, lProfile);
            world.Units.Add(0, new Unit(ref lWorld, 0, 0, "Unit"));
        }
        Unit lUnit = (Unit)world.Units[0];
        for (short y = 0; y < rows.Length; y++)
            for (short x = 0; x < rows[y].Length; x++)
            {
                Node n = lMap.NodeAt(x, y);
                char c = rows[y][x];
                if (c == '#') n.LandType = (short)world.LandTypes.IndexOf("Wall");
                if (c == '~') n.LandType = (short)world.LandTypes.IndexOf("Mud");
                // '9' - '0' gives strength 9.
                if (char.IsDigit(c)) n.Strength = c - '0';
                if (c == 'S') lUnit.Start = new PointMap(x, y, mapKey);
                if (c == 'D') lUnit.Destination = new PointMap(x, y, mapKey);
            }
        return world;
    }

    internal static Unit Unit(PFO world, ushort key) { return (Unit)world.Units[key]; }

    internal static Profile Profile(PFO world) { return (Profile)world.Profiles[0]; }

    /// <summary>Adds unit key of profile 0 standing at x, y of map 0.</summary>
    internal static Unit AddUnit(PFO world, ushort key, short x, short y)
    {
        cPFO lWorld = world;
        Unit lUnit = new Unit(ref lWorld, key, 0, "Unit" + key);
        world.Units.Add(key, lUnit);
        lUnit.Start = new PointMap(x, y, 0);
        lUnit.Destination = new PointMap(x, y, 0);
        // Start and destination are the same node, so the unit gets a path of one node and stands
        // there.
        lUnit.FindPath(null);
        return lUnit;
    }

    /// <summary>The path's steps as "x,y" separated by spaces.</summary>
    internal static string Steps(Unit unit)
    {
        string lSteps = "";
        for (short i = 0; i < unit.StepsInPath; i++)
            lSteps += (i > 0 ? " " : "") + unit.GetStep(i).X + "," + unit.GetStep(i).Y;
        return lSteps;
    }
}
