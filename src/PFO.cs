// The world: the units, profiles, maps, transitions, strength brushes and land types that the
// path finder works over (cPFO), and the extension's world with its save and load (PFO).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Each element but a land type is found by its ushort key, as Program's Units[0] and Maps[0] show.
/// Land types are found by their position in LandTypes, so taking one out of the middle would
/// renumber every later land type that nodes and bodies hold as a short.
/// </summary>
[Serializable()]
public abstract class cPFO
{
    public abstract Dictionary<ushort, cUnit> Units { get; }
    public abstract Dictionary<ushort, cProfile> Profiles { get; }
    public abstract Dictionary<ushort, cMap> Maps { get; }
    public abstract Dictionary<ushort, Transition> Transitions { get; }
    public abstract Dictionary<ushort, StrengthBrush> StrengthBrushes { get; }
    /// <summary>A land type's number is its index here.</summary>
    public abstract List<string> LandTypes { get; }
}

namespace PathFinding
{
    [Serializable()]
    public sealed class PFO : cPFO
    {
        /// <summary>
        /// Every collection starts empty, so a new PFO is an empty world until maps, land types,
        /// profiles and units are added to it.
        /// </summary>
        private Dictionary<ushort, cUnit> mUnits = new Dictionary<ushort, cUnit>();
        private Dictionary<ushort, cProfile> mProfiles = new Dictionary<ushort, cProfile>();
        private Dictionary<ushort, cMap> mMaps = new Dictionary<ushort, cMap>();
        private Dictionary<ushort, Transition> mTransitions = new Dictionary<ushort, Transition>();
        private Dictionary<ushort, StrengthBrush> mStrengthBrushes = new Dictionary<ushort, StrengthBrush>();
        private List<string> mLandTypes = new List<string>();
        /// <summary>
        /// Both start false, and each changes only on the next SaveWorld or LoadWorld, which sets
        /// it to whether that call finished without an exception.
        /// </summary>
        private bool mLastSaveOK, mLastLoadOK;

        public override Dictionary<ushort, cUnit> Units { get { return mUnits; } }
        public override Dictionary<ushort, cProfile> Profiles { get { return mProfiles; } }
        public override Dictionary<ushort, cMap> Maps { get { return mMaps; } }
        public override Dictionary<ushort, Transition> Transitions { get { return mTransitions; } }
        public override Dictionary<ushort, StrengthBrush> StrengthBrushes { get { return mStrengthBrushes; } }
        public override List<string> LandTypes { get { return mLandTypes; } }
        public bool LastSaveOK { get { return mLastSaveOK; } }
        public bool LastLoadOK { get { return mLastLoadOK; } }

        /// <summary>
        /// The whole object graph is written, nodes and their obstacle lists included. Any
        /// exception is caught and shows only as LastSaveOK being false.
        /// </summary>
        public void SaveWorld(string fileName)
        {
            try
            {
                using (FileStream lStream = File.Create(fileName))
                    new BinaryFormatter().Serialize(lStream, this);
                mLastSaveOK = true;
            }
            catch (Exception) { mLastSaveOK = false; }
        }

        /// <summary>
        /// Replaces this world's contents with the world saved in fileName.
        /// </summary>
        public void LoadWorld(string fileName)
        {
            // The file is read into a separate PFO first, so an unreadable file or a type that
            // WorldBinder refuses throws before any field of this world changes.
            try
            {
                PFO lWorld;
                using (FileStream lStream = File.OpenRead(fileName))
                    lWorld = (PFO)new BinaryFormatter { Binder = new WorldBinder() }.Deserialize(lStream);
                // The fields are taken over rather than this object being replaced, because the
                // run data's handle and any caller such as Program's lWorld keep their reference
                // to this PFO.
                mUnits = lWorld.mUnits;
                mProfiles = lWorld.mProfiles;
                mMaps = lWorld.mMaps;
                mTransitions = lWorld.mTransitions;
                mStrengthBrushes = lWorld.mStrengthBrushes;
                mLandTypes = lWorld.mLandTypes;
                // Loaded units still point at the deserialized PFO. Pointing each unit and its
                // body obstacle at this one ties them to the world that callers hold. The cast
                // needs every value to be a Unit.
                foreach (Unit lUnit in mUnits.Values)
                {
                    lUnit.SetPFO = this;
                    ((Unit.UnitObstacle)lUnit.SelfObstacle).SetPFO = this;
                }
                mLastLoadOK = true;
            }
            catch (Exception) { mLastLoadOK = false; }
        }

        /// <summary>
        /// Lets a world file name only the world's own types and the framework types that they hold,
        /// so that a file cannot make the formatter build any other object.
        /// </summary>
        private sealed class WorldBinder : SerializationBinder
        {
            /// <summary>
            /// The generic entries are type definitions, so Dictionary&lt;ushort, cUnit&gt; matches
            /// through Dictionary&lt;,&gt;. The last two are the definitions of the comparer types
            /// behind the default comparers for ushort and string.
            /// </summary>
            private static readonly Type[] mFrameworkTypes = { typeof(string), typeof(Rectangle), typeof(Dictionary<,>), typeof(List<>), typeof(KeyValuePair<,>),
                EqualityComparer<ushort>.Default.GetType().GetGenericTypeDefinition(), EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition() };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError true, a type is not returned silently when it is not found or
                // its assembly cannot be resolved. The call throws, and LoadWorld's catch turns
                // that into a failed load.
                Type lType = Type.GetType(typeName + ", " + assemblyName, WorldAssembly, null, true);
                if (!IsWorldType(lType))
                    throw new SerializationException(typeName + " is not part of a world.");
                return lType;
            }

            /// <summary>
            /// Only the simple name is compared, so PFO's own assembly, the core library and the
            /// assembly holding Rectangle resolve whatever their version. Any other name gives
            /// null.
            /// </summary>
            private static Assembly WorldAssembly(AssemblyName name)
            {
                foreach (Type lType in new[] { typeof(PFO), typeof(object), typeof(Rectangle) })
                    if (lType.Assembly.GetName().Name == name.Name)
                        return lType.Assembly;
                return null;
            }

            /// <summary>
            /// Example: Dictionary&lt;ushort, cUnit&gt; is not an array and is not from PFO's
            /// assembly. Its definition Dictionary&lt;,&gt; is listed, ushort is primitive and
            /// cUnit comes from PFO's assembly, so it is allowed.
            /// </summary>
            private static bool IsWorldType(Type type)
            {
                if (type.IsArray)
                    return IsWorldType(type.GetElementType());
                if (type.Assembly == typeof(PFO).Assembly || type.IsPrimitive)
                    return true;
                Type lDefinition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
                // A listed non-generic type such as Rectangle has no generic arguments, and
                // TrueForAll over an empty array is true.
                return Array.IndexOf(mFrameworkTypes, lDefinition) >= 0 && Array.TrueForAll(type.GetGenericArguments(), IsWorldType);
            }
        }
    }
}
