// Stand-in for the Revit geometry types that the add-in uses: points, transforms, boxes and lines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(XYZ p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; }
        public UV Max { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    // Only rotations about Z and translations occur in the model, so a transform keeps the X and Y
    // basis in plan.
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        private XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        private XYZ BasisY { get; set; } = new XYZ(0, 1, 0);

        /// <summary>
        /// The axis argument is ignored and the rotation is always about Z through the origin,
        /// unlike Revit, which turns about the axis given.
        /// </summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            return new Transform { BasisX = new XYZ(Math.Cos(angle), Math.Sin(angle), 0), BasisY = new XYZ(-Math.Sin(angle), Math.Cos(angle), 0) };
        }

        public XYZ OfPoint(XYZ p) => new XYZ(Origin.X + p.X * BasisX.X + p.Y * BasisY.X, Origin.Y + p.X * BasisX.Y + p.Y * BasisY.Y, Origin.Z + p.Z);
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 1e-6) throw new ArgumentException("The points are too close to make a line.");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
    }

    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> _items = new List<Curve>();
        public void Append(Curve curve) => _items.Add(curve);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ModelCurveArray : IEnumerable
    {
        private readonly List<ModelCurve> _items = new List<ModelCurve>();
        public void Append(ModelCurve curve) => _items.Add(curve);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point, double rotation) { Point = point; Rotation = rotation; }
        public XYZ Point { get; }
        public double Rotation { get; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }
}
