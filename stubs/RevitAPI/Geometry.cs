// Stand-in for Revit's API (Autodesk.Revit.DB geometry and ids): written from the add-ins' calls,
// it computes in memory what Revit would.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public bool Equals(ElementId other) { return !(other is null) && other.Value == Value; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(); }

        public static bool operator ==(ElementId left, ElementId right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ElementId left, ElementId right) { return !(left == right); }
    }

    /// <summary>
    /// Only the three coordinates are kept here; Revit's XYZ also offers vector operations such as
    /// Add, Subtract, DotProduct, CrossProduct and DistanceTo.
    /// </summary>
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

    }

    /// <summary>
    /// An origin and three basis vectors; points map as origin + x·BasisX + y·BasisY + z·BasisZ.
    /// </summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);

        public static Transform Identity { get { return new Transform(); } }

        public static Transform CreateTranslation(XYZ vector) { return new Transform { Origin = vector }; }

        public XYZ OfPoint(XYZ point)
        {
            return new XYZ(
                Origin.X + point.X * BasisX.X + point.Y * BasisY.X + point.Z * BasisZ.X,
                Origin.Y + point.X * BasisX.Y + point.Y * BasisY.Y + point.Z * BasisZ.Y,
                Origin.Z + point.X * BasisX.Z + point.Y * BasisY.Z + point.Z * BasisZ.Z);
        }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }

        public BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
