// Stand-in for the Revit API (Autodesk.Revit.DB): vectors, transforms and planes, with real maths (lengths in feet).
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        internal const double Tolerance = 1e-9;

        public XYZ() { }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero => new XYZ();
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(DotProduct(this));

        public double DistanceTo(XYZ other) => (this - other).GetLength();

        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;

        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < Tolerance ? new XYZ() : this / length;
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(double s, XYZ a) => new XYZ(s * a.X, s * a.Y, s * a.Z);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() => FormattableString.Invariant($"({X:0.######}, {Y:0.######}, {Z:0.######})");
    }

    // Affine map: p -> Origin + p.X * BasisX + p.Y * BasisY + p.Z * BasisZ.
    public class Transform
    {
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;

        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        // Right-handed rotation by angle (radians) about an axis through the origin (Rodrigues).
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            Func<XYZ, XYZ> rotate = v => c * v + s * k.CrossProduct(v) + (k.DotProduct(v) * (1 - c)) * k;
            return new Transform { BasisX = rotate(XYZ.BasisX), BasisY = rotate(XYZ.BasisY), BasisZ = rotate(XYZ.BasisZ) };
        }

        public XYZ OfVector(XYZ v) => v.X * BasisX + v.Y * BasisY + v.Z * BasisZ;

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        // The right operand is applied first.
        public Transform Multiply(Transform right) => new Transform
        {
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
            Origin = OfPoint(right.Origin)
        };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform Inverse
        {
            get
            {
                // Rows of the inverse 3x3 are the cross products of the columns over the determinant.
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                if (Math.Abs(det) < XYZ.Tolerance)
                {
                    throw new InvalidOperationException("The transform is not invertible.");
                }
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
                XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
                XYZ r2 = BasisX.CrossProduct(BasisY) / det;
                var inverse = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inverse.Origin = -inverse.OfVector(Origin);
                return inverse;
            }
        }
    }

    public class Plane
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            // The in-plane axes depend on the normal only.
            XYZ reference = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            XVec = reference.CrossProduct(Normal).Normalize();
            YVec = Normal.CrossProduct(XVec);
        }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal.GetLength() < XYZ.Tolerance)
            {
                throw new ArgumentException("The normal is zero.");
            }
            return new Plane(normal, origin);
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
    }
}
