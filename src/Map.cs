// Maps and what they are made of: nodes, positions on a map (PointMap), one-way transitions
// between positions, and strength brushes that shape a unit body's strengths.
using System;
using System.Collections.Generic;
using System.Drawing;

[Serializable()]
public abstract class cMap
{
    public abstract ushort Key { get; }
    public abstract Size GetSize();
}

[Serializable()]
public sealed class Map : cMap
{
    private ushort mKey;
    private Node[,] mNodes;

    /// <summary>
    /// Every node starts with landType (added to the world's land types if it is new) and strength.
    /// </summary>
    public Map(ref cPFO owner, ushort key, Size size, string name, string landType, float strength)
    {
        mKey = key;
        if (!owner.LandTypes.Contains(landType)) owner.LandTypes.Add(landType);
        short lLandType = Convert.ToInt16(owner.LandTypes.IndexOf(landType));
        mNodes = new Node[size.Width, size.Height];
        for (short x = 0; x < size.Width; x++)
            for (short y = 0; y < size.Height; y++)
                mNodes[x, y] = new Node(new PointMap(x, y, key), lLandType, strength);
    }

    public override ushort Key { get { return mKey; } }
    public override Size GetSize() { return new Size(mNodes.GetLength(0), mNodes.GetLength(1)); }
    public Node NodeAt(PointMap p) { return mNodes[p.X, p.Y]; }
    public Node NodeAt(short x, short y) { return mNodes[x, y]; }
}

[Serializable()]
public sealed class Node
{
    private List<cUnit> mUnitObstaclesHere = new List<cUnit>();
    private List<cUnit> mPathObstaclesHere = new List<cUnit>();
    private PointMap mLocationSquare;
    private short mLandType;
    private float mStrength;

    public Node(PointMap location, short landType, float strength)
    {
        mLocationSquare = location; mLandType = landType; mStrength = strength;
    }

    /// <summary>The units whose body stands here.</summary>
    public List<cUnit> UnitObstaclesHere { get { return mUnitObstaclesHere; } }
    /// <summary>The units whose trail passes here.</summary>
    public List<cUnit> PathObstaclesHere { get { return mPathObstaclesHere; } }
    public PointMap LocationSquare { get { return mLocationSquare; } }
    public short LandType { get { return mLandType; } set { mLandType = value; } }
    public float Strength { get { return mStrength; } set { mStrength = value; } }
}

[Serializable()]
public sealed class PointMap : ICloneable
{
    private short mX, mY;
    private ushort mMapKey;

    public PointMap(short x, short y, ushort mapKey)
    {
        mX = x; mY = y; mMapKey = mapKey;
    }

    public short X { get { return mX; } }
    public short Y { get { return mY; } }
    public ushort MapKey { get { return mMapKey; } }
    public object Clone() { return new PointMap(mX, mY, mMapKey); }
}

/// <summary>A one-way link from a position to a position on the same or another map.</summary>
[Serializable()]
public sealed class Transition
{
    private PointMap mFrom, mTo;

    public Transition(PointMap from, PointMap to)
    {
        mFrom = from; mTo = to;
    }

    public PointMap From { get { return mFrom; } }
    public PointMap To { get { return mTo; } }
}

/// <summary>Values 0..1 laid over a unit's body, from weakest to strongest.</summary>
[Serializable()]
public sealed class StrengthBrush
{
    private float[,] mValues;

    public StrengthBrush(float[,] values)
    {
        mValues = values;
    }

    /// <summary>x, y in 0..1 across the brush.</summary>
    public float StrengthAt(ref float x, ref float y, ref float weakest, ref float strongest)
    {
        float v = mValues[(int)Math.Round(x * (mValues.GetLength(0) - 1)), (int)Math.Round(y * (mValues.GetLength(1) - 1))];
        return weakest + v * (strongest - weakest);
    }
}
