// Stand-in for RhinoCommon, the API of the Rhino host, which is not to be had here.
// Only the members that Bravovio calls, doing the real geometry; the display pipeline
// renders nothing and records each draw call instead.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10, Yards = 19 }

    public static class RhinoMath
    {
        private static readonly Dictionary<UnitSystem, double> metersPerUnit = new Dictionary<UnitSystem, double>
        {
            { UnitSystem.Microns, 1e-6 }, { UnitSystem.Millimeters, 0.001 }, { UnitSystem.Centimeters, 0.01 },
            { UnitSystem.Meters, 1.0 }, { UnitSystem.Kilometers, 1000.0 }, { UnitSystem.Inches, 0.0254 },
            { UnitSystem.Feet, 0.3048 }, { UnitSystem.Miles, 1609.344 }, { UnitSystem.Yards, 0.9144 },
        };

        /// <summary>Scale from one unit to another; 1 when either has no size (None).</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
            => metersPerUnit.TryGetValue(from, out var f) && metersPerUnit.TryGetValue(to, out var t) ? f / t : 1.0;
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    }
}

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal Vector3d Unit => this * (1.0 / Math.Sqrt(this * this));
        internal static Vector3d Cross(Vector3d a, Vector3d b)
            => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>
        /// Uses only the top three rows and never divides by the fourth homogeneous coordinate,
        /// unlike RhinoCommon, so a projective transform moves points differently here.
        /// </summary>
        public void Transform(Transform xform)
        {
            var m = xform.m;
            this = new Point3d(m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
                               m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
                               m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);
        }
        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Line
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
    }

    public struct Plane
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; private set; }
        public Vector3d YAxis { get; private set; }
        public Vector3d ZAxis { get; private set; }
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;
        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

        /// <summary>Orthonormal frame: X along xDirection, Y the part of yDirection square to it.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection.Unit;
            ZAxis = Vector3d.Cross(XAxis, yDirection).Unit;
            YAxis = Vector3d.Cross(ZAxis, XAxis);
        }

        internal Vector3d[] Axes => new[] { XAxis, YAxis, ZAxis };

        /// <summary>
        /// Always returns true, even for a transform that flattens the frame; RhinoCommon's
        /// Plane.Transform returns false when the transformation fails.
        /// </summary>
        public bool Transform(Transform xform)
        {
            Point3d o = Origin, x = Origin + XAxis, y = Origin + YAxis;
            o.Transform(xform); x.Transform(xform); y.Transform(xform);
            this = new Plane(o, x - o, y - o);
            return true;
        }
    }

    public struct Transform
    {
        internal double[,] m;

        /// <summary>The map p → to.Origin + Σ s[i]·toAxis[i]·(fromAxis[i]·(p − from.Origin)).</summary>
        static Transform Frames(Plane from, Plane to, double[] s)
        {
            var t = new Transform { m = new double[4, 4] };
            Vector3d[] a = from.Axes, b = to.Axes;
            var o = new Vector3d(from.OriginX, from.OriginY, from.OriginZ);
            var target = new[] { to.OriginX, to.OriginY, to.OriginZ };
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    for (int i = 0; i < 3; i++)
                        t.m[r, c] += s[i] * Comp(b[i], r) * Comp(a[i], c);
                t.m[r, 3] = target[r] - (t.m[r, 0] * o.X + t.m[r, 1] * o.Y + t.m[r, 2] * o.Z);
            }
            t.m[3, 3] = 1;
            return t;
        }

        internal static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
            => Frames(plane, plane, new[] { xScaleFactor, yScaleFactor, zScaleFactor });

        public static Transform PlaneToPlane(Plane plane0, Plane plane1) => Frames(plane0, plane1, new[] { 1.0, 1.0, 1.0 });

        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform { m = new double[4, 4] };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        t.m[r, c] += a.m[r, k] * b.m[k, c];
            return t;
        }
    }

    public struct Quaternion
    {
        public double A, B, C, D;
        public Quaternion(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }

        /// <summary>The rotation that takes plane0's axes onto plane1's.</summary>
        public static Quaternion Rotation(Plane plane0, Plane plane1)
        {
            var r = Transform.PlaneToPlane(plane0, plane1).m;
            double tr = r[0, 0] + r[1, 1] + r[2, 2];
            Quaternion q;
            if (tr > 0)
            {
                double s = 2 * Math.Sqrt(1 + tr);
                q = new Quaternion(s / 4, (r[2, 1] - r[1, 2]) / s, (r[0, 2] - r[2, 0]) / s, (r[1, 0] - r[0, 1]) / s);
            }
            else if (r[0, 0] > r[1, 1] && r[0, 0] > r[2, 2])
            {
                double s = 2 * Math.Sqrt(1 + r[0, 0] - r[1, 1] - r[2, 2]);
                q = new Quaternion((r[2, 1] - r[1, 2]) / s, s / 4, (r[0, 1] + r[1, 0]) / s, (r[0, 2] + r[2, 0]) / s);
            }
            else if (r[1, 1] > r[2, 2])
            {
                double s = 2 * Math.Sqrt(1 + r[1, 1] - r[0, 0] - r[2, 2]);
                q = new Quaternion((r[0, 2] - r[2, 0]) / s, (r[0, 1] + r[1, 0]) / s, s / 4, (r[1, 2] + r[2, 1]) / s);
            }
            else
            {
                double s = 2 * Math.Sqrt(1 + r[2, 2] - r[0, 0] - r[1, 1]);
                q = new Quaternion((r[1, 0] - r[0, 1]) / s, (r[0, 2] + r[2, 0]) / s, (r[1, 2] + r[2, 1]) / s, s / 4);
            }
            return q;
        }

        public bool Unitize()
        {
            double len = Math.Sqrt(A * A + B * B + C * C + D * D);
            if (len == 0) return false;
            this = new Quaternion(A / len, B / len, C / len, D / len);
            return true;
        }

        /// <summary>The world frame rotated by this unit quaternion, origin at 0.</summary>
        public bool GetRotation(out Plane plane)
        {
            var x = new Vector3d(1 - 2 * (C * C + D * D), 2 * (B * C + A * D), 2 * (B * D - A * C));
            var y = new Vector3d(2 * (B * C - A * D), 1 - 2 * (B * B + D * D), 2 * (C * D + A * B));
            plane = new Plane(new Point3d(0, 0, 0), x, y);
            return true;
        }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
    }

    public class MeshVertexList : List<Point3d>
    {
        public int Add(double x, double y, double z)
        {
            Add(new Point3d(x, y, z));
            return Count - 1;
        }
    }

    public class Mesh
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();

        /// <summary>
        /// Copies only the vertex list, the one thing this mesh holds; a RhinoCommon duplicate also
        /// carries faces, normals, colours and the rest.
        /// </summary>
        public Mesh DuplicateMesh()
        {
            var dup = new Mesh();
            dup.Vertices.AddRange(Vertices);
            return dup;
        }

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = Vertices[i];
                p.Transform(xform);
                Vertices[i] = p;
            }
            return true;
        }

        /// <summary>
        /// The accurate flag is ignored and the box is always the exact extent of the vertices,
        /// whereas in RhinoCommon false may give a looser box.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices);
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public static BoundingBox Empty => new BoundingBox { Min = new Point3d(1, 0, 0), Max = new Point3d(-1, 0, 0) };
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }

        public void Union(Point3d point) => Union(new BoundingBox { Min = point, Max = point });

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }
}

namespace Rhino.Display
{
    using Rhino.Geometry;

    public enum PointStyle { X, ActivePoint, RoundActivePoint }

    public class DisplayMaterial
    {
        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
    }

    /// <summary>Renders nothing: each draw call is kept in Drawn as (method, geometry, colour).</summary>
    public class DisplayPipeline
    {
        public List<(string Method, object Geometry, Color Color)> Drawn { get; } = new List<(string, object, Color)>();

        /// <summary>
        /// Thickness, point style and radius, text position and justification, and the material's
        /// transparency are dropped, so only the method, geometry and colour can be checked;
        /// RhinoCommon draws with all of them.
        /// </summary>
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Drawn.Add((nameof(DrawPolyline), polyline.ToArray(), color));
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Drawn.Add((nameof(DrawPoint), point, color));
        public void DrawArrow(Line line, Color color) => Drawn.Add((nameof(DrawArrow), line, color));
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Drawn.Add((nameof(DrawMeshShaded), mesh, material.Diffuse));
        public void DrawMeshWires(Mesh mesh, Color color) => Drawn.Add((nameof(DrawMeshWires), mesh, color));
        public void Draw2dText(string text, Color color, Point3d worldPosition, bool middleJustified) => Drawn.Add((nameof(Draw2dText), text, color));
    }
}
