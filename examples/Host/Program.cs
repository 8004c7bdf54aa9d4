// Does MMF2's part for the extension, and no more: creates the run object, builds a world from a
// text map ('.' land the profile walks on, '#' land it has no affinity for, 'S' start,
// 'D' destination), finds the path, saves and loads the world, finds the path again in a thread
// of its own, and destroys the run object.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using PathFinding;

internal static unsafe class Program
{
    private static int Main(string[] args)
    {
        string[] lRows = File.ReadAllLines(args[0]);
        int lSize = Module1.GetRunObjectDataSize(null, null);
        tagRDATA* rdPtr = (tagRDATA*)Marshal.AllocHGlobal(lSize);
        for (int i = 0; i < lSize; i++) ((byte*)rdPtr)[i] = 0;
        Module1.CreateRunObject(rdPtr, null, null);

        cPFO lWorld = Module1.GetPfo((PfoRoot*)(*(nint*)((nint)rdPtr + 360L)));
        int lWidth = 0;
        foreach (string lRow in lRows) lWidth = Math.Max(lWidth, lRow.Length);
        lWorld.Maps.Add(0, new Map(ref lWorld, 0, new Size(lWidth, lRows.Length), "Map", "Ground", 0f));
        lWorld.LandTypes.Add("Wall");
        Profile lProfile = new Profile(ref lWorld, 0, "Walker");
        lProfile.LandAffinity(1, true, 1f, new Profile.AllowedDirs("11111111"), "Ground");
        lWorld.Profiles.Add(0, lProfile);
        Unit lUnit = new Unit(ref lWorld, 0, 0, "Unit");
        lWorld.Units.Add(0, lUnit);
        for (short y = 0; y < lRows.Length; y++)
            for (short x = 0; x < lRows[y].Length; x++)
            {
                char c = lRows[y][x];
                if (c == '#') ((Map)lWorld.Maps[0]).NodeAt(x, y).LandType = (short)lWorld.LandTypes.IndexOf("Wall");
                if (c == 'S') lUnit.Start = new PointMap(x, y, 0);
                if (c == 'D') lUnit.Destination = new PointMap(x, y, 0);
            }

        lUnit.FindPath(null);
        if (lUnit.PathFound)
        {
            Console.WriteLine("Path of " + lUnit.StepsInPath + " steps:");
            for (short i = 0; i < lUnit.StepsInPath; i++)
                Console.WriteLine("  " + lUnit.GetStep(i).X + "," + lUnit.GetStep(i).Y);
        }
        else Console.WriteLine("No path: " + lUnit.FailedReason);

        string lFile = Path.Combine(Path.GetTempPath(), "pathfinding-host.world");
        PFO lPfo = (PFO)lWorld;
        lPfo.SaveWorld(lFile);
        Console.WriteLine("WorldSaveOK: " + Module1.WorldSaveOK(rdPtr, 0, 0));
        lPfo.LoadWorld(lFile);
        Console.WriteLine("WorldLoadOK: " + Module1.WorldLoadOK(rdPtr, 0, 0));
        File.Delete(lFile);

        Module1.UnitFindPathInSeparateThread(rdPtr, 0, 0);
        while (Module1.UnitSeparateThreadPathFindDone(rdPtr, 0, 0) == 0) Thread.Sleep(10);
        Console.WriteLine("UnitSeparateThreadPathFindDone: 1, path found: " + ((Unit)lWorld.Units[0]).PathFound);

        Module1.DestroyRunObject(rdPtr, 0);
        Marshal.FreeHGlobal((IntPtr)rdPtr);
        return 0;
    }
}
