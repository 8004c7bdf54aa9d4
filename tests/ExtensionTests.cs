/*
 * Calls the extension's entry points the way MMF2 would, on run data from Worlds.CreateRunObject
 * and on worlds that Worlds.Build makes from text rows. It checks the 0 or 1 answers of the
 * conditions, the object rectangle, the strings in the DLL, and what a separate search thread
 * leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using PathFinding;
using Xunit;

/// <summary>The entry points MMF2 calls.</summary>
public unsafe class ExtensionTests
{
    [Fact]
    public void CreateRunObjectLeavesAnEmptyWorldAndDestroyRunObjectFreesIt()
    {
        tagRDATA* rdPtr = Worlds.CreateRunObject();
        PFO lWorld = Worlds.World(rdPtr);

        Assert.Empty(lWorld.Units);
        Assert.Empty(lWorld.Profiles);
        Assert.Empty(lWorld.Maps);
        Assert.Empty(lWorld.LandTypes);
        Worlds.Build(lWorld, 0, "S.D");
        // lWorld still refers to the same PFO after DestroyRunObject, so its now empty Units and
        // Maps show what destroying did to that world.
        Assert.Equal(0, Module1.DestroyRunObject(rdPtr, 0));
        Assert.Empty(lWorld.Units);
        Assert.Empty(lWorld.Maps);
    }

    [Fact]
    public void GetObjectRectIsA32By32ObjectAtItsCorner()
    {
        tagRECT lRect = new tagRECT { left = 10, top = 20 };

        // Only left and top are set. 10 + 32 = 42 and 20 + 32 = 52 are what GetObjectRect must
        // write into right and bottom.
        Module1.GetObjectRect(null, &lRect, null, null);

        Assert.Equal(42, lRect.right);
        Assert.Equal(52, lRect.bottom);
    }

    [Fact]
    public void TheDllHoldsTheStringsThatGetObjInfosLoads()
    {
        // Code page 28591 turns each byte into exactly one char, so the UTF-16 bytes of each
        // expected string can be searched for in the DLL as text.
        Encoding lBytes = Encoding.GetEncoding(28591);
        string lDll = lBytes.GetString(File.ReadAllBytes(typeof(Module1).Assembly.Location));

        foreach (string lString in new[] { "Pathfinding Object", "Games graphics and media",
            "Copyright (C) Games graphics and media", "Finds A* paths for units with profiles over maps" })
            Assert.Contains(lBytes.GetString(Encoding.Unicode.GetBytes(lString)), lDll);
    }

    [Fact]
    public void WorldSaveOKAndWorldLoadOKTellWhetherTheLastSaveAndLoadWorked()
    {
        tagRDATA* rdPtr = Worlds.CreateRunObject();
        PFO lWorld = Worlds.Build(Worlds.World(rdPtr), 0, "S.#.", "..#D", "....");
        string lFile = Path.GetTempFileName();
        Assert.Equal(0, Module1.WorldSaveOK(rdPtr, 0, 0));

        // The folder does not exist, so File.Create throws and the flag stays 0.
        lWorld.SaveWorld(Path.Combine(lFile + ".missing", "world"));
        Assert.Equal(0, Module1.WorldSaveOK(rdPtr, 0, 0));
        lWorld.SaveWorld(lFile);
        Assert.Equal(1, Module1.WorldSaveOK(rdPtr, 0, 0));

        lWorld.Units.Clear();
        lWorld.Maps.Clear();
        lWorld.LoadWorld(lFile);
        Assert.Equal(1, Module1.WorldLoadOK(rdPtr, 0, 0));
        Unit lLoaded = Worlds.Unit(lWorld, 0);
        lLoaded.FindPath(null);
        // The '#' at 2,0 and 2,1 is passed diagonally by way of 2,2. This only works if the loaded
        // maps, land types and profile are in place.
        Assert.Equal("0,0 1,1 2,2 3,1", Worlds.Steps(lLoaded));
        Assert.Contains(lLoaded, ((Map)lWorld.Maps[0]).NodeAt(0, 0).UnitObstaclesHere);

        lWorld.LoadWorld(lFile + ".missing");
        Assert.Equal(0, Module1.WorldLoadOK(rdPtr, 0, 0));

        // A file that names a type outside the world is refused rather than built.
        PFO lForeign = new PFO();
        // Reflection puts in a dictionary whose comparer is a type from this test class. Saving it
        // works, but loading it is refused, and the unit loaded earlier is still the one in the
        // world.
        typeof(PFO).GetField("mUnits", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(lForeign, new Dictionary<ushort, cUnit>(new ForeignComparer()));
        lForeign.SaveWorld(lFile);
        lWorld.LoadWorld(lFile);
        Assert.Equal(0, Module1.WorldLoadOK(rdPtr, 0, 0));
        Assert.Same(lLoaded, Worlds.Unit(lWorld, 0));
        File.Delete(lFile);
    }

    [Serializable]
    private sealed class ForeignComparer : IEqualityComparer<ushort>
    {
        public bool Equals(ushort x, ushort y) { return x == y; }
        public int GetHashCode(ushort x) { return x; }
    }

    [Fact]
    public void UnitSeparateThreadPathFindDoneOnceTheThreadHasFoundThePath()
    {
        tagRDATA* rdPtr = Worlds.CreateRunObject();
        PFO lWorld = Worlds.Build(Worlds.World(rdPtr), 0, "S...", "###.", "D...");
        Assert.Equal(0, Module1.UnitSeparateThreadPathFindDone(rdPtr, 0, 0));

        Module1.UnitFindPathInSeparateThread(rdPtr, 0, 0);
        // Waits at most 500 polls of 10 ms each.
        for (int i = 0; i < 500 && Module1.UnitSeparateThreadPathFindDone(rdPtr, 0, 0) == 0; i++) Thread.Sleep(10);

        Assert.Equal(1, Module1.UnitSeparateThreadPathFindDone(rdPtr, 0, 0));
        // From S at 0,0 to D at 0,2 the path must go round the '###' row by way of 3,1: 0,0 1,0
        // 2,0 3,1 2,2 1,2 0,2 is seven steps.
        Assert.Equal(7, Worlds.Unit(lWorld, 0).StepsInPath);
        Assert.Equal(0, Module1.DestroyRunObject(rdPtr, 0));
    }
}
