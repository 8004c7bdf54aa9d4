// The abstract unit (cUnit) that Unit fills in, with its obstacles: its body on the map
// (cUnitObstacle) and the trail of its path (cPathObstacle).
using System;

[Serializable()]
public abstract class cUnit
{
    public enum eTrail { None, Forwards, Backwards, Position, Custom }
    public enum eGradient { NoGradient, Linear, Square, Circle, Brush }

    public abstract string Name { get; set; }
    public abstract ushort Key { get; set; }
    public abstract short WithWhichProfileKey { get; set; }
    public abstract cUnitObstacle SelfObstacle { get; set; }
    public abstract cPathObstacle PathedObstacle { get; set; }
    public abstract PointMap Position { get; set; }
    public abstract void SetUnitObstaclesAndPathObstacles(bool clean);

    [Serializable()]
    public abstract class cUnitObstacle
    {
        public abstract bool IsOn { get; set; }
        public abstract bool CalledCacheBefore { get; set; }
        /// <summary>The land type the body turns its nodes into; -1 leaves them as they are.</summary>
        public abstract Int16 LandType { get; set; }
        public abstract bool AddNotOverride { get; set; }
        public abstract float Weakest { get; set; }
        public abstract float Strongest { get; set; }
        public abstract eGradient GradientStyle { get; set; }
        public abstract float LinearAngle { get; set; }
        public abstract Int16 SBrush { get; set; }
        public abstract float MinThreshold { get; set; }
        public abstract float MaxThreshold { get; set; }
        public abstract void CacheStrengths();
        /// <summary>The strength the body gives the node X, Y of lMap; float.MinValue: no effect.</summary>
        public abstract float GetStrengthAt(ref Int16 X, ref Int16 Y, ref cMap lMap);
    }

    [Serializable()]
    public abstract class cPathObstacle
    {
        public abstract bool IsOn { get; set; }
        public abstract Int16 LandType { get; set; }
        public abstract bool AddNotOverride { get; set; }
        public abstract float Strength { get; set; }
        public abstract ushort Priority { get; set; }
    }
}
