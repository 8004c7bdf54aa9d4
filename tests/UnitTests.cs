/*
 * Exercises a unit on small worlds that Worlds.Build makes from text rows, where 'S' and 'D' set
 * unit 0's start and destination. Every test first calls FindPath(null) to give the unit its path.
 * Only then do stepping, facing, obstacle placement and cloning have steps to work on. The helpers
 * Facing, Where and Strengths turn each result into a short array or string, so one assertion can
 * check all of it.
 */
using System.Drawing;
using PathFinding;
using Xunit;

/// <summary>What a unit does with its path: walk, face, stand on the map, be copied.</summary>
public class UnitTests
{
    [Fact]
    public void AdvanceWalksAlongThePathAndStopsAtItsEnds()
    {
        // A single row from 0,0 to 5,0 gives a path of six steps, indices 0 to 5.
        Unit lUnit = Worlds.Unit(Worlds.Build("S....D"), 0);
        lUnit.FindPath(null);

        lUnit.Advance(2);
        Assert.Equal(2, lUnit.PositionIndex);
        Assert.Same(lUnit.GetStep(2), lUnit.Position);
        // Advance clamps to the path's ends: from index 2, +10 stops at 5 and -10 stops at 0.
        lUnit.Advance(10);
        Assert.Equal(5, lUnit.PositionIndex);
        Assert.Equal(5, lUnit.Position.X);
        lUnit.Advance(-10);
        Assert.Equal(0, lUnit.PositionIndex);
        lUnit.AdvanceToDestination();
        Assert.Same(lUnit.GetStep(5), lUnit.Position);
        lUnit.AdvanceToStart();
        Assert.Same(lUnit.GetStep(0), lUnit.Position);

        // With the path cleared, Advance has nothing to walk, so the position stays null and the
        // index stays -1.
        lUnit.ClearPathAndPosition();
        lUnit.Advance(1);
        Assert.Null(lUnit.Position);
        Assert.Equal(-1, lUnit.PositionIndex);
        Assert.Equal(0, lUnit.StepsInPath);
    }

    [Fact]
    public void GetFacingAngleIsTheLastStepsDirectionOrTheProfilesFirstOne()
    {
        // Each pair holds the facing from GetFacingAngle(false) and then GetFacingAngle(true),
        // taken at the destination. Walking east gives 0, north up the rows gives 90, and
        // down-left gives 225.
        Assert.Equal(new short[] { 0, 0 }, Facing(false, "S.D"));
        Assert.Equal(new short[] { 90, 8 }, Facing(false, "D", ".", "S"));
        Assert.Equal(new short[] { 225, 20 }, Facing(false, "..S", "...", "D.."));
        // With wrapping, the asserted facing for D..S is the same as walking east.
        Assert.Equal(new short[] { 0, 0 }, Facing(true, "D..S"));

        PFO lWorld = Worlds.Build("S.D");
        Unit lUnit = Worlds.Unit(lWorld, 0);
        lUnit.FindPath(null);
        // Standing at the start, with no InitialDir set on the profile, the unit reports -1.
        Assert.Equal(-1, lUnit.GetFacingAngle(false));
        Worlds.Profile(lWorld).InitialDir = 3;
        Assert.Equal(90, lUnit.GetFacingAngle(false));
        Assert.Equal(8, lUnit.GetFacingAngle(true));
    }

    private static short[] Facing(bool wrap, params string[] rows)
    {
        PFO lWorld = Worlds.Build(rows);
        Worlds.Profile(lWorld).Wrap = wrap;
        Unit lUnit = Worlds.Unit(lWorld, 0);
        lUnit.FindPath(null);
        lUnit.AdvanceToDestination();
        return new[] { lUnit.GetFacingAngle(false), lUnit.GetFacingAngle(true) };
    }

    [Fact]
    public void TheUnitStandsOnTheNodesOfItsBodyAndItsTrail()
    {
        // The 2x2 body is on a 6x2 map, and after Advance(2) its top-left node is 2,0.
        PFO lWorld = Worlds.Build("S...D.", "......");
        Worlds.Profile(lWorld).SizeNOffset = new Rectangle(0, 0, 2, 2);
        Unit lUnit = Worlds.Unit(lWorld, 0);
        lUnit.FindPath(null);
        lUnit.Advance(2);
        Map lMap = (Map)lWorld.Maps[0];

        Assert.Equal("2,0 3,0 2,1 3,1", Where(lMap, n => n.UnitObstaclesHere.Contains(lUnit)));
        // In the default trail mode, PathObstaclesHere holds none of the unit's nodes.
        Assert.Equal("", Where(lMap, n => n.PathObstaclesHere.Contains(lUnit)));
        lUnit.TrailMode = cUnit.eTrail.Forwards;
        // Forwards covers the steps from position 2 to destination 5, widened by the body, and is
        // filtered to row 0 because the body also fills row 1.
        Assert.Equal("2,0 3,0 4,0 5,0", Where(lMap, n => n.PathObstaclesHere.Contains(lUnit) && n.LocationSquare.Y == 0));
        lUnit.TrailMode = cUnit.eTrail.Backwards;
        Assert.Equal("0,0 1,0 2,0 3,0", Where(lMap, n => n.PathObstaclesHere.Contains(lUnit) && n.LocationSquare.Y == 0));
        lUnit.TrailMode = cUnit.eTrail.Position;
        Assert.Equal("2,0 3,0 2,1 3,1", Where(lMap, n => n.PathObstaclesHere.Contains(lUnit)));
        lUnit.TrailMode = cUnit.eTrail.Custom;
        lUnit.CustomForwardSteps = 1;
        lUnit.CustomBackwardSteps = 1;
        // One step each way covers positions 1 to 3; the 2-wide body adds 4, giving 1,0 to 4,0.
        Assert.Equal("1,0 2,0 3,0 4,0", Where(lMap, n => n.PathObstaclesHere.Contains(lUnit) && n.LocationSquare.Y == 0));
    }

    /// <summary>
    /// Scans row by row, so the matches come out in the order the asserted strings use; no match
    /// gives "".
    /// </summary>
    private static string Where(Map map, System.Func<Node, bool> test)
    {
        string lNodes = "";
        for (short y = 0; y < map.GetSize().Height; y++)
            for (short x = 0; x < map.GetSize().Width; x++)
                if (test(map.NodeAt(x, y))) lNodes += (lNodes == "" ? "" : " ") + x + "," + y;
        return lNodes;
    }

    [Fact]
    public void TheBodysGradientShapesItsStrengths()
    {
        PFO lWorld = Worlds.Build("S....", ".....", ".....", ".....", ".....");
        Worlds.Profile(lWorld).SizeNOffset = new Rectangle(0, 0, 5, 5);
        Unit lUnit = Worlds.Unit(lWorld, 0);
        // With the destination equal to the start, the path is a single node and the 5x5 body
        // stays put.
        lUnit.Destination = lUnit.Start;
        lUnit.FindPath(null);
        cUnit.cUnitObstacle lBody = lUnit.SelfObstacle;
        lBody.IsOn = true;
        lBody.Weakest = 1;
        lBody.Strongest = 9;
        lWorld.StrengthBrushes.Add(3, new StrengthBrush(new float[,] { { 0, 0, 0 }, { 0, 1, 0 }, { 0, 0, 0 } }));

        // With its default gradient, the body is at Weakest (1) at the centre and both corners.
        Assert.Equal(new float[] { 1, 1, 1 }, Strengths(lWorld, lBody));
        lBody.GradientStyle = cUnit.eGradient.Circle;
        float[] lCircle = Strengths(lWorld, lBody);
        Assert.True(lCircle[0] > lCircle[1]);
        lBody.GradientStyle = cUnit.eGradient.Square;
        Assert.True(Strengths(lWorld, lBody)[0] > Strengths(lWorld, lBody)[1]);
        lBody.GradientStyle = cUnit.eGradient.Linear;
        Assert.True(Strengths(lWorld, lBody)[1] > Strengths(lWorld, lBody)[2]);
        lBody.SBrush = 3;
        lBody.GradientStyle = cUnit.eGradient.Brush;
        // The brush's centre cell gives Strongest (9) at the centre and its zero cells give
        // Weakest at the corners.
        Assert.Equal(new float[] { 9, 1, 1 }, Strengths(lWorld, lBody));

        lBody.MinThreshold = 2;
        // MinThreshold 2 turns the corner values of 1 into float.MinValue.
        Assert.Equal(new float[] { 9, float.MinValue, float.MinValue }, Strengths(lWorld, lBody));
    }

    /// <summary>The strengths at the body's centre, its top left corner and its bottom right corner.</summary>
    private static float[] Strengths(PFO world, cUnit.cUnitObstacle body)
    {
        cMap lMap = world.Maps[0];
        // GetStrengthAt takes its coordinates by ref, so they are locals; c serves as both x and y
        // for the centre 2,2.
        short c = 2, a = 0, b = 4;
        return new[] { body.GetStrengthAt(ref c, ref c, ref lMap), body.GetStrengthAt(ref a, ref a, ref lMap), body.GetStrengthAt(ref b, ref b, ref lMap) };
    }

    [Fact]
    public void ParentlessDeepCloneCopiesTheUnitWithoutItsWorld()
    {
        PFO lWorld = Worlds.Build("S..D");
        Unit lUnit = Worlds.Unit(lWorld, 0);
        lUnit.FindPath(null);
        lUnit.Advance(1);
        lUnit.TrailMode = cUnit.eTrail.Position;
        lUnit.SelfObstacle.GradientStyle = cUnit.eGradient.Circle;
        lUnit.SelfObstacle.IsOn = true;
        lUnit.SelfObstacle.Strongest = 4;
        lUnit.PathedObstacle.Strength = 3;

        // The clone should carry the path, the position, the trail mode and both obstacles'
        // settings.
        Unit lClone = lUnit.ParentlessDeepClone();

        Assert.Equal(Worlds.Steps(lUnit), Worlds.Steps(lClone));
        Assert.Equal(1, lClone.PositionIndex);
        Assert.Equal(1, lClone.Position.X);
        Assert.Equal(cUnit.eTrail.Position, lClone.TrailMode);
        Assert.Equal(cUnit.eGradient.Circle, lClone.SelfObstacle.GradientStyle);
        Assert.True(lClone.SelfObstacle.IsOn);
        Assert.Equal(4, lClone.SelfObstacle.Strongest);
        Assert.Equal(3, lClone.PathedObstacle.Strength);
    }
}
