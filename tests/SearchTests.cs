/*
 * Runs searches on small worlds that Worlds.Build makes from text rows. It checks the steps, the
 * fail reasons and the per-step data that Unit reports for forbidden directions, costlier land,
 * other units' bodies and trails, body size, wrap, transitions, waypoints, zones and line of
 * sight.
 */
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using PathFinding;
using Xunit;

/// <summary>Unit.FindPath and FindPathWithinZone, through AStar.</summary>
public class SearchTests
{
    [Fact]
    public void FindPathGoesTheCheapestWayAroundAWall()
    {
        // The wall fills column 2 in rows 0 to 2, so the only way past is 2,3. With diagonal
        // moves, going from 0,0 to 4,2 takes six steps, and step 3 is at 2,3.
        PFO lWorld = Worlds.Build("S.#..", "..#..", "..#.D", ".....");
        Unit lUnit = Worlds.Unit(lWorld, 0);

        lUnit.FindPath(null);

        Assert.True(lUnit.PathFound);
        Assert.Equal(AStarPath.FailReason.None, lUnit.FailedReason);
        Assert.Equal(6, lUnit.StepsInPath);
        Assert.Equal("0,0", Worlds.Steps(lUnit).Split(' ')[0]);
        Assert.Equal("4,2", Worlds.Steps(lUnit).Split(' ')[5]);
        Assert.Equal("2,3", Worlds.Steps(lUnit).Split(' ')[3]);
        Assert.False(lUnit.PathCrossedMaps);
        Assert.False(lUnit.PathUsesTransitions);
    }

    [Fact]
    public void ADirectionTheAffinityForbidsIsNotTaken()
    {
        PFO lWorld = Worlds.Build("S...", "....", "...D");
        Unit lUnit = Worlds.Unit(lWorld, 0);
        // Only direction 0 (+x) and direction 6 (270 degrees, +y, down) are allowed, so every step
        // adds exactly 1 to X + Y: 3 + 2 = 5 moves make six steps. Going back from 3,2 to 0,0
        // would need moves that are not allowed.
        Worlds.Profile(lWorld).LandAffinity(1, true, 1f, new Profile.AllowedDirs("10000010"), "Ground");

        lUnit.FindPath(null);
        Assert.Equal(6, lUnit.StepsInPath);
        for (short i = 1; i < lUnit.StepsInPath; i++)
            Assert.Equal(1, lUnit.GetStep(i).X - lUnit.GetStep((short)(i - 1)).X + lUnit.GetStep(i).Y - lUnit.GetStep((short)(i - 1)).Y);

        lUnit.Start = new PointMap(3, 2, 0);
        lUnit.Destination = new PointMap(0, 0, 0);
        lUnit.FindPath(null);
        Assert.Equal(AStarPath.FailReason.NoPath, lUnit.FailedReason);
    }

    [Fact]
    public void CostlierLandAndStrengthsAreGoneAroundWhenACheaperWayExists()
    {
        // The straight way along row 0 is taken on plain land. When the middle node is '~' or '9',
        // the path leaves it for the diagonal through 1,1.
        Assert.Equal("0,0 1,0 2,0", PathOn("S.D", "..."));
        Assert.Equal("0,0 1,1 2,0", PathOn("S~D", "..."));
        Assert.Equal("0,0 1,1 2,0", PathOn("S9D", "..."));

        // With unit 1's trail following its position, the path keeps to the '5' node at 1,0. Only
        // once the trail's AddNotOverride is switched on does it go through 1,1.
        PFO lWorld = Worlds.Build("S5D", "...");
        Unit lOther = Worlds.AddUnit(lWorld, 1, 1, 0);
        lOther.PathedObstacle.IsOn = true;
        lOther.TrailMode = cUnit.eTrail.Position;
        Worlds.Unit(lWorld, 0).FindPath(null);
        Assert.Equal("0,0 1,0 2,0", Worlds.Steps(Worlds.Unit(lWorld, 0)));

        lOther.PathedObstacle.AddNotOverride = true;
        Worlds.Unit(lWorld, 0).FindPath(null);
        Assert.Equal("0,0 1,1 2,0", Worlds.Steps(Worlds.Unit(lWorld, 0)));
    }

    private static string PathOn(params string[] rows)
    {
        Unit lUnit = Worlds.Unit(Worlds.Build(rows), 0);
        lUnit.FindPath(null);
        return Worlds.Steps(lUnit);
    }

    [Fact]
    public void AnotherUnitsBodyOfABlockedLandTypeClosesTheNodesItStandsOn()
    {
        // On a single row the only way from S to D is through 1,0. A body of land type Wall
        // standing there leaves no path until the body is switched off.
        PFO lWorld = Worlds.Build("S.D");
        Unit lOther = Worlds.AddUnit(lWorld, 1, 1, 0);
        lOther.SelfObstacle.LandType = (short)lWorld.LandTypes.IndexOf("Wall");
        lOther.SelfObstacle.IsOn = true;
        Unit lUnit = Worlds.Unit(lWorld, 0);

        lUnit.FindPath(null);
        Assert.Equal(AStarPath.FailReason.NoPath, lUnit.FailedReason);

        lOther.SelfObstacle.IsOn = false;
        lUnit.FindPath(null);
        Assert.Equal("0,0 1,0 2,0", Worlds.Steps(lUnit));
    }

    [Fact]
    public void ABodyOfSeveralNodesNeedsRoomForAllOfThem()
    {
        // Row 2 is open only at 2,2, which is too narrow for a 2 by 2 body. Opening 1,2 gives two
        // open columns side by side. A body at 3,3 would also cover x = 4, past the edge of a map
        // four nodes wide, so that destination is blocked.
        PFO lWorld = Worlds.Build("S...", "....", "##.#", "..D.", "....");
        Worlds.Profile(lWorld).SizeNOffset = new Rectangle(0, 0, 2, 2);
        Unit lUnit = Worlds.Unit(lWorld, 0);

        lUnit.FindPath(null);
        Assert.Equal(AStarPath.FailReason.NoPath, lUnit.FailedReason);

        ((Map)lWorld.Maps[0]).NodeAt(1, 2).LandType = 0;
        lUnit.FindPath(null);
        Assert.True(lUnit.PathFound);

        lUnit.Destination = new PointMap(3, 3, 0);
        lUnit.FindPath(null);
        Assert.Equal(AStarPath.FailReason.DestinationBlocked, lUnit.FailedReason);
    }

    [Fact]
    public void WithWrapThePathCrossesTheMapsEdge()
    {
        // The map is four nodes wide, so with wrap one step to the right from 3,0 lands on 0,0.
        PFO lWorld = Worlds.Build("D..S");
        Unit lUnit = Worlds.Unit(lWorld, 0);

        lUnit.FindPath(null);
        Assert.Equal("3,0 2,0 1,0 0,0", Worlds.Steps(lUnit));

        Worlds.Profile(lWorld).Wrap = true;
        lUnit.FindPath(null);
        Assert.Equal("3,0 0,0", Worlds.Steps(lUnit));
    }

    [Fact]
    public void ATransitionLeadsOntoASecondMap()
    {
        // The transition joins 2,0 on map 0 to 0,0 on map 1. Three steps on each map make six in
        // all; item 3 is the first step on map 1 and carries transition key 7.
        PFO lWorld = Worlds.Build(Worlds.Build("S.."), 1, "..D");
        lWorld.Transitions.Add(7, new Transition(new PointMap(2, 0, 0), new PointMap(0, 0, 1)));
        Unit lUnit = Worlds.Unit(lWorld, 0);

        lUnit.FindPath(null);

        Assert.Equal(6, lUnit.StepsInPath);
        Assert.Equal(1, lUnit.GetStep(3).MapKey);
        Assert.True(lUnit.PathCrossedMaps);
        Assert.True(lUnit.PathUsesTransitions);
        Assert.Equal(7, lUnit.GetTransitionAtItem(3));
        Assert.Equal(-1, lUnit.GetTransitionAtItem(2));
    }

    [Fact]
    public void WaypointsArePassedInOrderAndAZoneIsNotLeft()
    {
        PFO lWorld = Worlds.Build(".....", "S...D", ".....");
        Unit lUnit = Worlds.Unit(lWorld, 0);

        lUnit.FindPath(new List<PointMap> { new PointMap(2, 2, 0), new PointMap(2, 0, 0) });

        Assert.Equal("2,2", Worlds.Steps(lUnit).Split(' ')[2]);
        Assert.Equal("2,0", Worlds.Steps(lUnit).Split(' ')[4]);
        // An item that reaches a waypoint gives that waypoint's index in the list: 0 for 2,2 and 1
        // for 2,0. Every other item gives -1.
        Assert.Equal(new short[] { -1, -1, 0, -1, 1, -1, -1 }, new[] { 0, 1, 2, 3, 4, 5, 6 }.Select(i => lUnit.GetWaypointAtItem((short)i)));

        lWorld = Worlds.Build("S~D", "...");
        lUnit = Worlds.Unit(lWorld, 0);
        // The zone is row 0 only, so the '~' at 1,0, which an open search goes round, has to be
        // crossed.
        lUnit.FindPathWithinZone(new Rectangle(0, 0, 3, 1), null);
        Assert.Equal("0,0 1,0 2,0", Worlds.Steps(lUnit));
    }

    [Fact]
    public void TheLineOfSightStartReachesBackAsFarAsTheLandLetsTheProfileSee()
    {
        PFO lWorld = Worlds.Build("S....", ".....", "....D");
        Unit lUnit = Worlds.Unit(lWorld, 0);

        // With line of sight on the land, item 4 sees all the way back to the start. With it off,
        // the line of sight starts at item 4 itself.
        lUnit.FindPath(null);
        Assert.Same(lUnit.GetStep(0), lUnit.GetLOSStartItem(4));

        Worlds.Profile(lWorld).LandAffinity(1, false, 1f, new Profile.AllowedDirs("11111111"), "Ground");
        lUnit.FindPath(null);
        Assert.Same(lUnit.GetStep(4), lUnit.GetLOSStartItem(4));
    }

    [Fact]
    public void ASearchThatCannotBeDoneFailsWithItsReason()
    {
        PFO lWorld = Worlds.Build("S.#.", "..#.", "###D");
        Unit lUnit = Worlds.Unit(lWorld, 0);
        // Each step changes the unit further, so the order matters. 1,1 is outside a 1 by 1 zone
        // at 0,0; the waypoint 3,0 is cut off just like D; 89,80 is off the map; 2,0 and 2,1 are
        // wall; a cleared start is off the map; and profile key -1 names no profile.
        PointMap lStart = lUnit.Start, lDestination = lUnit.Destination;

        Assert.Equal(AStarPath.FailReason.NoPath, Fail(lUnit, () => lUnit.FindPath(null)));
        lUnit.Destination = new PointMap(1, 1, 0);
        Assert.Equal(AStarPath.FailReason.OutsideZone, Fail(lUnit, () => lUnit.FindPathWithinZone(new Rectangle(0, 0, 1, 1), null)));
        Assert.Equal(AStarPath.FailReason.NoPath, Fail(lUnit, () => lUnit.FindPath(new List<PointMap> { new PointMap(3, 0, 0) })));
        lUnit.Destination = new PointMap(89, 80, 0);
        Assert.Equal(AStarPath.FailReason.DestinationOffMap, Fail(lUnit, () => lUnit.FindPath(null)));
        lUnit.Destination = new PointMap(2, 0, 0);
        Assert.Equal(AStarPath.FailReason.DestinationBlocked, Fail(lUnit, () => lUnit.FindPath(null)));
        lUnit.Start = new PointMap(2, 1, 0);
        Assert.Equal(AStarPath.FailReason.StartBlocked, Fail(lUnit, () => lUnit.FindPath(null)));
        lUnit.ClearStart();
        Assert.Equal(AStarPath.FailReason.StartOffMap, Fail(lUnit, () => lUnit.FindPath(null)));
        lUnit.WithWhichProfileKey = -1;
        Assert.Equal(AStarPath.FailReason.NoProfile, Fail(lUnit, () => lUnit.FindPath(null)));
    }

    /// <summary>
    /// Every failed search must leave no path, no steps and no position.
    /// </summary>
    private static AStarPath.FailReason Fail(Unit unit, System.Action find)
    {
        find();
        Assert.False(unit.PathFound);
        Assert.Equal(0, unit.StepsInPath);
        Assert.Null(unit.Position);
        return unit.FailedReason;
    }
}
