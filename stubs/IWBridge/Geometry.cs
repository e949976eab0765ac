// Replacement for the exchange-file reader: points, boxes, matrices, meshes, lofts and SAT bodies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace IWBridge.ShapeImport
{
    public class Position
    {
        public Position()
        {
        }

        public Position(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        [XmlAttribute] public double X { get; set; }
        [XmlAttribute] public double Y { get; set; }
        [XmlAttribute] public double Z { get; set; }
    }

    public class Position2d
    {
        [XmlAttribute] public double X { get; set; }
        [XmlAttribute] public double Y { get; set; }
    }

    public class BBox2d
    {
        [XmlAttribute] public bool IsValid { get; set; }
        public Position2d Min { get; set; }
        public Position2d Max { get; set; }
    }

    // Starts empty; Min and Max are set by the first Add.
    public class BBox3d
    {
        public Position Min { get; private set; }
        public Position Max { get; private set; }

        public void Add(Position p)
        {
            if (Min == null)
            {
                Min = new Position(p.X, p.Y, p.Z);
                Max = new Position(p.X, p.Y, p.Z);
                return;
            }
            Min = new Position(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Position(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
    }

    // Affine transform: 12 numbers, row-major 3x4 [R | t], so Transform(p) = R·p + t.
    public class Matrix
    {
        private double[] _m = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };

        [XmlAttribute("Values")]
        public string ValuesText
        {
            get { return string.Join(" ", _m.Select(v => v.ToString("R", CultureInfo.InvariantCulture))); }
            set
            {
                double[] values = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (values.Length != 12)
                {
                    throw new InvalidDataException("A matrix needs 12 values, got " + values.Length + ".");
                }
                _m = values;
            }
        }

        public Position Transform(Position p)
        {
            return new Position(
                _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3],
                _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7],
                _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]);
        }

        // Right-handed rotation by angle (radians) about an axis through the origin.
        public static Matrix Rotation(double angle, Position axis)
        {
            double length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            double x = axis.X / length, y = axis.Y / length, z = axis.Z / length;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1.0 - c;
            return new Matrix
            {
                _m = new[]
                {
                    c + x * x * t, x * y * t - z * s, x * z * t + y * s, 0.0,
                    y * x * t + z * s, c + y * y * t, y * z * t - x * s, 0.0,
                    z * x * t - y * s, z * y * t + x * s, c + z * z * t, 0.0
                }
            };
        }
    }

    public class Mesh
    {
        [XmlAttribute] public string Key { get; set; } = "";
        [XmlAttribute] public string Name { get; set; } = "";

        [XmlArrayItem("Position")]
        public List<Position> Positions { get; set; } = new List<Position>();

        [XmlIgnore]
        public List<int> Indices { get; set; } = new List<int>();

        // Triangle corners as 0-based indices into Positions, separated by spaces.
        [XmlElement("Indices")]
        public string IndicesText
        {
            get { return string.Join(" ", Indices); }
            set { Indices = value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList(); }
        }

        public Matrix Transform { get; set; }
    }

    public class Profile
    {
        [XmlArrayItem("Position")]
        public List<Position> Positions { get; set; } = new List<Position>();
    }

    public class ExtrudedSection
    {
        [XmlAttribute] public bool Exterior { get; set; }
        public List<Profile> Profiles { get; set; } = new List<Profile>();
    }

    public class Extrusion
    {
        [XmlAttribute] public string AssemblyPartName { get; set; }
        public List<ExtrudedSection> Sections { get; set; } = new List<ExtrudedSection>();
    }

    public class EndPlane
    {
        [XmlAttribute] public bool IsStart { get; set; }
        [XmlAttribute] public double Skew { get; set; }
        public Position Origin { get; set; } = new Position();
        public Position Normal { get; set; } = new Position();
    }

    public class AcisGeometry
    {
        [XmlAttribute] public string Guid { get; set; } = "";
        [XmlAttribute] public string DataGuid { get; set; } = "";
        [XmlAttribute] public int Index { get; set; }
        [XmlAttribute] public string Category { get; set; } = "";
        public Matrix Transform { get; set; }

        // The SAT text of the record named by DataGuid (or Guid when DataGuid is empty).
        public string PullDataFromSourceRecord(IMXReader reader)
        {
            return reader.SatRecord(string.IsNullOrEmpty(DataGuid) ? Guid : DataGuid);
        }
    }
}
