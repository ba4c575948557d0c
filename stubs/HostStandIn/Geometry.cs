// Stand-in for the host framework's geometry (not the framework itself): points, boxes, the 4x4
// affine matrix, polygon clipping and section planes, only as far as RenderFormats calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using VectorDraw.Generics;

namespace VectorDraw.Geometry
{
    public class gPoint
    {
        public double x, y, z;
        public gPoint() { }
        public gPoint(double x, double y, double z = 0) { this.x = x; this.y = y; this.z = z; }
        public gPoint(gPoint p) : this(p.x, p.y, p.z) { }
    }

    public class Vector : gPoint
    {
        public Vector(double x, double y, double z) : base(x, y, z) { }
    }

    public class gPoints : List<gPoint>
    {
        public gPoints() { }
        public gPoints(IEnumerable<gPoint> points) : base(points) { }

        /// <summary>Appends the first point when the last one differs from it.</summary>
        public void makeClosed()
        {
            if (Count == 0) return;
            gPoint f = this[0], l = this[Count - 1];
            if (f.x != l.x || f.y != l.y || f.z != l.z) Add(new gPoint(f));
        }

        public Box GetBox()
        {
            Box box = new Box();
            foreach (gPoint p in this) box.AddPoint(p);
            return box;
        }

        /// <summary>The outline of a triangle strip: the even points forward, the odd ones back.</summary>
        public static gPoints gPointsFromTriangleStrip(gPoints strip)
        {
            gPoints outline = new gPoints();
            for (int i = 0; i < strip.Count; i += 2) outline.Add(strip[i]);
            for (int i = strip.Count - 1 - strip.Count % 2; i > 0; i -= 2) outline.Add(strip[i]);
            return outline;
        }
    }

    /// <summary>An axis-aligned box, y up; it enumerates its four corners as an outline.</summary>
    public class Box : IEnumerable<gPoint>
    {
        public gPoint Min, Max;
        public Box() { }
        public Box(Box box) { if (!box.IsEmpty) { Min = new gPoint(box.Min); Max = new gPoint(box.Max); } }
        public bool IsEmpty { get { return Min == null; } }
        public double Left { get { return Min.x; } }
        public double Right { get { return Max.x; } }
        public double Bottom { get { return Min.y; } }
        public double Top { get { return Max.y; } }
        public double Width { get { return Max.x - Min.x; } }
        public double Height { get { return Max.y - Min.y; } }

        public void AddPoint(gPoint p)
        {
            if (IsEmpty) { Min = new gPoint(p); Max = new gPoint(p); return; }
            Min = new gPoint(Math.Min(Min.x, p.x), Math.Min(Min.y, p.y), Math.Min(Min.z, p.z));
            Max = new gPoint(Math.Max(Max.x, p.x), Math.Max(Max.y, p.y), Math.Max(Max.z, p.z));
        }
        public void AddBox(Box box)
        {
            if (box.IsEmpty) return;
            AddPoint(box.Min);
            AddPoint(box.Max);
        }
        public void TransformBy(Matrix matrix)
        {
            if (IsEmpty) return;
            gPoints corners = TogPoints();
            Min = null;
            foreach (gPoint p in corners) AddPoint(matrix.Transform(p));
        }
        public Box ToBox() { return new Box(this); }
        public gPoints TogPoints() { return new gPoints(this); }
        public IEnumerator<gPoint> GetEnumerator()
        {
            if (IsEmpty) yield break;
            yield return new gPoint(Left, Bottom);
            yield return new gPoint(Right, Bottom);
            yield return new gPoint(Right, Top);
            yield return new gPoint(Left, Top);
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// A 4x4 affine transform applied to column vectors. Operations compose in call order:
    /// a.Multiply(b) and a * b mean "a, then b".
    /// </summary>
    public class Matrix
    {
        private double[,] m = new double[4, 4];

        public Matrix() { IdentityMatrix(); }
        public Matrix(Matrix other) { m = (double[,])other.m.Clone(); }
        public static Matrix Identity { get { return new Matrix(); } }

        public void IdentityMatrix()
        {
            m = new double[4, 4];
            for (int i = 0; i < 4; i++) m[i, i] = 1;
        }

        /// <summary>This, then next.</summary>
        public void Multiply(Matrix next)
        {
            double[,] r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i, j] += next.m[i, k] * m[k, j];
            m = r;
        }
        public static Matrix operator *(Matrix first, Matrix next)
        {
            Matrix r = new Matrix(first);
            r.Multiply(next);
            return r;
        }

        public void TranslateMatrix(double dx, double dy, double dz = 0)
        {
            Matrix t = new Matrix();
            t.m[0, 3] = dx; t.m[1, 3] = dy; t.m[2, 3] = dz;
            Multiply(t);
        }
        public void TranslateMatrix(gPoint offset) { TranslateMatrix(offset.x, offset.y, offset.z); }
        public void ScaleMatrix(double sx, double sy, double sz = 1)
        {
            Matrix s = new Matrix();
            s.m[0, 0] = sx; s.m[1, 1] = sy; s.m[2, 2] = sz;
            Multiply(s);
        }
        public void RotateZMatrix(double angle)
        {
            Matrix r = new Matrix();
            r.m[0, 0] = Math.Cos(angle); r.m[0, 1] = -Math.Sin(angle);
            r.m[1, 0] = Math.Sin(angle); r.m[1, 1] = Math.Cos(angle);
            Multiply(r);
        }

        /// <summary>The inverse by Gauss-Jordan elimination; null when the matrix is singular.</summary>
        public Matrix GetInvertion()
        {
            double[,] a = (double[,])m.Clone();
            Matrix inv = new Matrix();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) return null;
                for (int k = 0; k < 4; k++)
                {
                    double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t;
                    t = inv.m[c, k]; inv.m[c, k] = inv.m[p, k]; inv.m[p, k] = t;
                }
                double d = a[c, c];
                for (int k = 0; k < 4; k++) { a[c, k] /= d; inv.m[c, k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c || a[r, c] == 0) continue;
                    double f = a[r, c];
                    for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv.m[r, k] -= f * inv.m[c, k]; }
                }
            }
            return inv;
        }

        public gPoint Transform(gPoint p)
        {
            return new gPoint(m[0, 0] * p.x + m[0, 1] * p.y + m[0, 2] * p.z + m[0, 3],
                              m[1, 0] * p.x + m[1, 1] * p.y + m[1, 2] * p.z + m[1, 3],
                              m[2, 0] * p.x + m[2, 1] * p.y + m[2, 2] * p.z + m[2, 3]);
        }
        /// <summary>Transforms the list in place.</summary>
        public void Transform(gPoints points)
        {
            for (int i = 0; i < points.Count; i++) points[i] = Transform(points[i]);
        }
        /// <summary>A transformed copy; a triangle strip is first turned into its outline.</summary>
        public gPoints Transform(gPoints points, bool isTriangleStrip)
        {
            gPoints r = new gPoints(isTriangleStrip ? gPoints.gPointsFromTriangleStrip(points) : points);
            Transform(r);
            return r;
        }

        /// <summary>{a,b,c,d,e,f} of SVG's matrix(); null when the 2D part is degenerate.</summary>
        public double[] As2dMatrix()
        {
            if (Math.Abs(m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) < 1e-300) return null;
            return new double[] { m[0, 0], m[1, 0], m[0, 1], m[1, 1], m[0, 3], m[1, 3] };
        }
    }

    public static class Globals
    {
        public static bool AreEqual(double a, double b, double tolerance) { return Math.Abs(a - b) <= tolerance; }
    }

    public class GpcWrapper
    {
        public enum ClippingOperation { INTERSECTION, Union }

        /// <summary>
        /// Sutherland-Hodgman: the part of polygon that lies inside the closed polygon clip, which
        /// must be convex. The result is closed.
        /// </summary>
        public static gPoints Intersect(gPoints polygon, gPoints clip)
        {
            gPoints result = new gPoints(polygon);
            double area = 0;
            for (int i = 0; i + 1 < clip.Count; i++) area += clip[i].x * clip[i + 1].y - clip[i + 1].x * clip[i].y;
            for (int i = 0; i + 1 < clip.Count && result.Count > 0; i++)
            {
                gPoint a = clip[i], b = clip[i + 1];
                if (a.x == b.x && a.y == b.y) continue;
                // Left of a->b is inside for a counter-clockwise clip polygon.
                double nx = -(b.y - a.y) * Math.Sign(area), ny = (b.x - a.x) * Math.Sign(area);
                result = CutByPlane(result, a, new Vector(nx, ny, 0));
            }
            result.makeClosed();
            return result;
        }

        /// <summary>The part of the closed polygon on the side that normal points to from origin.</summary>
        internal static gPoints CutByPlane(gPoints polygon, gPoint origin, gPoint normal)
        {
            gPoints r = new gPoints();
            for (int i = 0; i < polygon.Count; i++)
            {
                gPoint p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                double dp = Distance(p, origin, normal), dq = Distance(q, origin, normal);
                if (dp >= 0) r.Add(p);
                if ((dp < 0) != (dq < 0)) r.Add(Between(p, q, dp / (dp - dq)));
            }
            return r;
        }
        internal static double Distance(gPoint p, gPoint origin, gPoint normal)
        {
            return (p.x - origin.x) * normal.x + (p.y - origin.y) * normal.y + (p.z - origin.z) * normal.z;
        }
        internal static gPoint Between(gPoint p, gPoint q, double t)
        {
            return new gPoint(p.x + (q.x - p.x) * t, p.y + (q.y - p.y) * t, p.z + (q.z - p.z) * t);
        }
    }

    public enum ClipTestFlag { AllLeft, SomethingLeft, NothingLeft }

    public interface ISectionClips
    {
        int Count { get; }
        bool IsVisible(gPoint point);
        ClipTestFlag CLipPoints(gPoints polygon);
        void CLipPoints(vdArray<gPoints> polylines);
    }

    /// <summary>Section planes, each a point and a normal; the side the normal points to is kept.</summary>
    public class SectionPlanes : ISectionClips
    {
        private readonly List<gPoint[]> planes = new List<gPoint[]>();
        public int Count { get { return planes.Count; } }
        public void Add(gPoint origin, Vector normal) { planes.Add(new gPoint[] { origin, normal }); }

        public bool IsVisible(gPoint point)
        {
            return planes.TrueForAll(pl => GpcWrapper.Distance(point, pl[0], pl[1]) >= 0);
        }

        /// <summary>Cuts the closed polygon in place.</summary>
        public ClipTestFlag CLipPoints(gPoints polygon)
        {
            if (polygon.TrueForAll(IsVisible)) return ClipTestFlag.AllLeft;
            gPoints r = new gPoints(polygon);
            foreach (gPoint[] pl in planes) r = GpcWrapper.CutByPlane(r, pl[0], pl[1]);
            if (r.Count > 0) r.makeClosed();
            polygon.Clear();
            polygon.AddRange(r);
            return r.Count < 3 ? ClipTestFlag.NothingLeft : ClipTestFlag.SomethingLeft;
        }

        /// <summary>Replaces the polylines by their pieces inside every plane.</summary>
        public void CLipPoints(vdArray<gPoints> polylines)
        {
            foreach (gPoint[] pl in planes)
            {
                List<gPoints> pieces = new List<gPoints>();
                foreach (gPoints line in polylines)
                {
                    gPoints piece = new gPoints();
                    for (int i = 0; i < line.Count; i++)
                    {
                        double d = GpcWrapper.Distance(line[i], pl[0], pl[1]);
                        if (i > 0)
                        {
                            double dp = GpcWrapper.Distance(line[i - 1], pl[0], pl[1]);
                            if ((dp < 0) != (d < 0)) piece.Add(GpcWrapper.Between(line[i - 1], line[i], dp / (dp - d)));
                        }
                        if (d >= 0) piece.Add(line[i]);
                        else if (piece.Count > 0) { pieces.Add(piece); piece = new gPoints(); }
                    }
                    if (piece.Count > 0) pieces.Add(piece);
                }
                polylines.Clear();
                polylines.AddRange(pieces.FindAll(p => p.Count > 1));
            }
        }
    }
}
