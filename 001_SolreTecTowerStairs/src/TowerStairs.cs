/*
 * Builds triangle meshes for stair flights and their handrails, with y up. StairGeometry holds the
 * mesh buffers. Every face goes through Quad, which appends four unshared vertices and two
 * triangles, so vertices stay grouped in fours. StairGeometry.Build sweeps the fixed curved flight
 * from its constants. StairLayout.All lists the preset layouts, and StairLayout.Build sweeps a
 * straight, mitred flight from a layout's fields and then rescales the texture coordinates Quad
 * wrote. RailGeometry turns a layout into rail and post beams placed from the same edge points.
 */
using System;
using System.Collections.Generic;

namespace SolreTec.TowerStairs
{
    /// <summary>
    /// Vertices and UVs stay index-aligned because Quad adds to both; Triangles holds indices into
    /// Vertices, six per quad.
    /// </summary>
    public sealed class StairGeometry
    {
        public const double Radius = 4;
        public const double Width = 2;
        public const double Rise = 1;
        public const double Angle = Math.PI / 8;
        public const double Thickness = 0.3;
        public const int Steps = 5;
        public const int Divisions = 3;
        public readonly List<Point> Vertices = new List<Point>();
        public readonly List<int> Triangles = new List<int>();
        public readonly List<Point> UVs = new List<Point>();

        /// <summary>
        /// Returns a point of the fixed flight at fraction t (0 to 1) of its turn, at height y;
        /// direction mirrors X. The inner edge is a straight chord from the origin to angle Angle
        /// on a circle of radius Radius centred at (0, y, -Radius). The outer edge follows the arc
        /// of radius Radius + Width about that centre, starting at z = Width. Example: inner at t =
        /// 1 gives x ≈ 1.531, z ≈ −0.305.
        /// </summary>
        public static Point Edge(double t, bool outer, double y, int direction)
        {
            if (!outer)
                return new Point(direction * Radius * Math.Sin(Angle) * t,
                    y, Radius * (Math.Cos(Angle) - 1) * t);
            return new Point(direction * (Radius + Width) * Math.Sin(Angle * t),
                y, (Radius + Width) * Math.Cos(Angle * t) - Radius);
        }

        /// <summary>
        /// a to d must go round the face in order, since it is split as the fans a-b-c and a-c-d;
        /// outward is the side the face should show.
        /// </summary>
        internal void Quad(Point a, Point b, Point c, Point d, Point outward)
        {
            // Face normal as (b − a) × (c − a).
            double nx = (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
            double ny = (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z);
            double nz = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            // Swapping b and d reverses the winding to a, d, c, b, flipping both triangles without
            // moving the face.
            if (nx * outward.X + ny * outward.Y + nz * outward.Z < 0)
            {
                var swap = b; b = d; d = swap;
            }
            int i = Vertices.Count;
            // Picks a planar texture projection: up or down faces map X and Z, faces mostly along
            // X map Z and Y, the rest map X and Y.
            bool flat = Math.Abs(outward.Y) > 0.5;
            bool faceZ = Math.Abs(outward.X) > Math.Abs(outward.Z);
            foreach (var v in new[] { a, b, c, d })
            {
                Vertices.Add(v);
                double u = flat ? Math.Abs(v.X) : faceZ ? v.Z + 0.5 : Math.Abs(v.X);
                double w = flat ? v.Z + 0.5 : v.Y + Thickness;
                // Each metre spans 0.25 across and 0.125 down, offset by 0.025.
                UVs.Add(new Point(0.025 + u * 0.25, 0.025 + w * 0.125, 0));
            }
            Triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        /// <summary>
        /// Each of the Steps treads is cut into Divisions segments, and each segment is a closed
        /// box of six quads: 90 quads, 360 vertices and 540 indices in all. Any direction but ±1
        /// throws.
        /// </summary>
        public static StairGeometry Build(int direction)
        {
            if (direction != 1 && direction != -1)
                throw new ArgumentException("Direction must be +1 or -1.");
            var geometry = new StairGeometry();
            for (int step = 0; step < Steps; step++)
            {
                // Tread tops are flat at the height where their step ends, e.g. 0.2 for step 0.
                double y1 = (step + 1) * Rise / Steps;
                for (int segment = 0; segment < Divisions; segment++)
                {
                    // Fractions of the whole turn; step 0, segment 1 gives t1 = 1/15, t2 = 2/15.
                    double t1 = (step + segment / (double)Divisions) / Steps;
                    double t2 = (step + (segment + 1) / (double)Divisions) / Steps;
                    var ia = Edge(t1, false, y1, direction); var oa = Edge(t1, true, y1, direction);
                    var ob = Edge(t2, true, y1, direction); var ib = Edge(t2, false, y1, direction);
                    // The underside follows the slope t·Rise less Thickness rather than stepping:
                    // about −0.233 at t1 = 1/15.
                    var da = Edge(t1, false, t1 * Rise - Thickness, direction);
                    var dao = Edge(t1, true, t1 * Rise - Thickness, direction);
                    var db = Edge(t2, false, t2 * Rise - Thickness, direction);
                    var dbo = Edge(t2, true, t2 * Rise - Thickness, direction);
                    double mid = Angle * (t1 + t2) / 2;
                    // Radial direction at the segment's middle angle, away from the turn centre;
                    // it orients the two curved walls.
                    Point outward = new Point(direction * Math.Sin(mid), 0, Math.Cos(mid));
                    geometry.Quad(ia, oa, ob, ib, new Point(0, 1, 0)); // top
                    geometry.Quad(da, db, dbo, dao, new Point(0, -1, 0)); // bottom
                    geometry.Quad(ia, ib, db, da, new Point(-outward.X, 0, -outward.Z)); // inner radius
                    geometry.Quad(oa, dao, dbo, ob, outward); // outer radius
                    // End caps face back and forward along the turn, perpendicular to the radius
                    // at t1 and t2.
                    geometry.Quad(ia, da, dao, oa, new Point(-direction * Math.Cos(Angle * t1), 0, Math.Sin(Angle * t1)));
                    geometry.Quad(ib, ob, dbo, db, new Point(direction * Math.Cos(Angle * t2), 0, -Math.Sin(Angle * t2)));
                }
            }
            return geometry;
        }
    }

    /// <summary>
    /// A preset flight: a straight run of Length along X turning by Angle at its joins, with a free
    /// edge Width away, on the inner side when Inside. Legacy layouts reuse the fixed StairGeometry
    /// flight.
    /// </summary>
    public sealed class StairLayout
    {
        public string Id, Label;
        public double Length, Angle, Width, Rise;
        public int Steps;
        public bool Inside, Legacy, SmoothWalking;
        /// <summary>
        /// Returns eight layouts. Later passes rewrite fields in place, so their order decides the
        /// final values.
        /// </summary>
        public static StairLayout[] All()
        {
            var layouts = new List<StairLayout> { new StairLayout { Id = "r4_outer", Label = "R4", Legacy = true, Rise = StairGeometry.Rise, Angle = StairGeometry.Angle } };
            // pole1 gives Angle π/4 with Rise 0.6 over 3 steps, or Width 1 and Rise 0.4 over 2
            // steps when inside. Otherwise the layout gets Angle π/8, Width 2 and Rise 1 over 5
            // steps.
            foreach (bool pole1 in new[] { true, false })
            foreach (bool inside in new[] { false, true })
                layouts.Add(new StairLayout { Id = (pole1 ? "pole1_turn2_" : "pole2_turn1_") + (inside ? "inside" : "outside"),
                    Label = (pole1 ? "2m / 2 clicks" : "2m / 1 click") + (inside ? " Inside" : " Outside"),
                    Length = 2, Angle = pole1 ? Math.PI / 4 : Math.PI / 8, Width = inside && pole1 ? 1 : 2,
                    Rise = pole1 && inside ? 0.4 : pole1 ? 0.6 : 1, Steps = pole1 && inside ? 2 : pole1 ? 3 : 5, Inside = inside });
            foreach (var layout in layouts)
                if (layout.Id == "pole1_turn2_inside")
                    layout.Label = "2m / 2 clicks Inside 1m wide";
            layouts.Add(new StairLayout { Id = "pole2_turn2_inside_wide", Label = "2m / 2 clicks Inside 2m wide", Length = 2, Angle = Math.PI / 4, Width = 2, Rise = 0.4, Steps = 2, Inside = true });

            foreach (bool inside in new[] { false, true })
                layouts.Add(new StairLayout { Id = "pole1_turn2_restored_" + (inside ? "inside" : "outside"),
                    Label = "1m / 2 clicks " + (inside ? "Inside" : "Outside"), Length = 1, Angle = Math.PI / 4,
                    Width = inside ? 1 : 2, Rise = inside ? 0.4 : 0.6, Steps = inside ? 2 : 3, Inside = inside });

            // Supersede the ladder-like variants above with a smooth walking ramp.
            foreach (var layout in layouts)
                if (!layout.Legacy && layout.Length == 2 && Math.Abs(layout.Angle - Math.PI / 4) < 1e-9)
                {
                    // Applies to the three Length-2, π/4 layouts, giving 0.125 per step; the
                    // Length-1 layouts keep their values.
                    layout.Rise = 1;
                    layout.Steps = 8;
                    layout.SmoothWalking = true;
                }

            // Overwrites earlier labels: pole1_turn2_inside (π/4, inside, width 1) becomes "2M-45°
            // Inner Narrow".
            foreach (var layout in layouts)
                if (!layout.Legacy && layout.Length == 2)
                    layout.Label = "2M-" + (layout.Angle > Math.PI / 8 ? "45°" : "22.5°") + " " + (layout.Inside ? "Inner" : "Outer")
                        + (layout.Inside && layout.Width == 1 ? " Narrow" : "");
            // Length-2 non-legacy layouts come first, then by Angle descending, inside first, then
            // Width ascending. This yields the five 2M labels from 45° Inner Narrow to 22.5°
            // Outer, then the Length-1 inside and outside layouts, and the legacy one last.
            layouts.Sort((a, b) => (a.Legacy || a.Length != 2).CompareTo(b.Legacy || b.Length != 2) != 0
                ? (a.Legacy || a.Length != 2).CompareTo(b.Legacy || b.Length != 2)
                : b.Angle.CompareTo(a.Angle) != 0 ? b.Angle.CompareTo(a.Angle)
                : b.Inside.CompareTo(a.Inside) != 0 ? b.Inside.CompareTo(a.Inside)
                : a.Width.CompareTo(b.Width));
            return layouts.ToArray();
        }
        /// <summary>
        /// The fixed edge runs along z = 0 from 0 to direction·Length. The free edge, at z =
        /// ±Width, is stretched by mitre at both ends so that neighbouring segments meet at half
        /// the turn. Example: Length 2, π/4, Width 2 outside gives mitre ≈ 0.828 and x from −0.828
        /// to 2.828; inside, it shrinks to 0.828 to 1.172.
        /// </summary>
        public Point Edge(double t, bool free, double y, int direction)
        {
            if (Legacy) return StairGeometry.Edge(t, free, y, direction);
            double offset = free ? (Inside ? -Width : Width) : 0;
            double mitre = offset * Math.Tan(Angle / 2);
            return new Point(direction * (-mitre + t * (Length + 2 * mitre)), y, offset);
        }

        public StairGeometry Build(int direction, bool walkingCollision = false)
        {
            if (Legacy) return StairGeometry.Build(direction);
            if (direction != 1 && direction != -1)
                throw new ArgumentException("Invalid direction");
            // At this width an inside free edge has zero or negative length (Length + 2·mitre ≤
            // 0). For Length 2 and π/4 the limit is 2.414.
            if (Inside && Width >= Length / (2 * Math.Tan(Angle / 2)))
                throw new ArgumentException("Stairs reach circle centre");
            var geometry = new StairGeometry();
            for (int step = 0; step < Steps; step++)
            {
                double t1 = (double)step / Steps, t2 = (double)(step + 1) / Steps;
                double y1 = t2 * Rise;
                // For a smooth-walking collision mesh, each tread's front is lowered to t1·Rise,
                // so the tops form one slope instead of steps.
                double collisionY1 = walkingCollision && SmoothWalking ? t1 * Rise : y1;
                var ia = Edge(t1, false, collisionY1, direction); var oa = Edge(t1, true, collisionY1, direction);
                var ob = Edge(t2, true, y1, direction); var ib = Edge(t2, false, y1, direction);
                var da = Edge(t1, false, t1 * Rise - StairGeometry.Thickness, direction);
                var dao = Edge(t1, true, t1 * Rise - StairGeometry.Thickness, direction);
                var db = Edge(t2, false, t2 * Rise - StairGeometry.Thickness, direction);
                var dbo = Edge(t2, true, t2 * Rise - StairGeometry.Thickness, direction);
                // For inset stairs the inward radius is negative Z.
                double inward = Inside ? -1 : 1;
                geometry.Quad(ia, oa, ob, ib, new Point(0, 1, 0));
                geometry.Quad(da, db, dbo, dao, new Point(0, -1, 0));
                // Faces are axis-aligned here; outside, the fixed-edge wall faces −Z and the free
                // wall +Z, and inside reverses this.
                geometry.Quad(ia, ib, db, da, new Point(0, 0, -inward));
                geometry.Quad(oa, dao, dbo, ob, new Point(0, 0, inward));
                geometry.Quad(ia, da, dao, oa, new Point(-direction, 0, 0));
                geometry.Quad(ib, ob, dbo, db, new Point(direction, 0, 0));
            }
            double minX = double.MaxValue, maxX = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var v in geometry.Vertices)
            {
                if (v.X < minX) minX = v.X; if (v.X > maxX) maxX = v.X;
                if (v.Z < minZ) minZ = v.Z; if (v.Z > maxZ) maxZ = v.Z;
            }
            // One scale serves both texture axes, so that the plan fits 0.62 and the depth or
            // height fits 0.29. Example: extents 3.657 by 2 give min(0.170, 0.145) = 0.145.
            double u = Math.Min(0.62 / Math.Max(maxX - minX, maxZ - minZ),
                0.29 / Math.Max(maxZ - minZ, Rise + StairGeometry.Thickness));
            // Steps by four because Quad adds exactly four vertices per face; the first three give
            // the normal.
            for (int i = 0; i < geometry.Vertices.Count; i += 4)
            {
                var a = geometry.Vertices[i]; var b = geometry.Vertices[i + 1]; var c = geometry.Vertices[i + 2];
                double nx = (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
                double ny = (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z);
                double nz = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                // Faces dominated by Y map X and Z, end caps facing X map Z and Y, and the long
                // walls map X and Y.
                bool flat = Math.Abs(ny) > Math.Max(Math.Abs(nx), Math.Abs(nz));
                for (int j = 0; j < 4; j++)
                {
                    var v = geometry.Vertices[i + j];
                    double x = Math.Abs(nx) > Math.Abs(nz) && !flat ? v.Z - minZ : v.X - minX;
                    double y = flat ? v.Z - minZ : v.Y + StairGeometry.Thickness;
                    geometry.UVs[i + j] = new Point(0.025 + x * u, 0.025 + y * u, 0);
                }
            }
            return geometry;
        }
    }

    /// <summary>
    /// TextureStart carries the rail length already covered by earlier beams, so the texture
    /// continues.
    /// </summary>
    public struct RailBeam { public Point A, B; public double Size, TextureStart;
        public RailBeam(Point a, Point b, double size, double textureStart = 0) { A = a; B = b; Size = size; TextureStart = textureStart; } }

    public static class RailGeometry
    {
        public const double Height = 1;
        /// <summary>
        /// Height is measured above the slope t·Rise. Straight rails follow the layout edge. Curved
        /// ones follow an arc about (direction·Length/2, z = −centre); dividing by cos(Angle/2)
        /// makes the arc pass through the edge's mitred corners at t = 0 and 1. Example: Length 2,
        /// π/4 gives centre ≈ 2.414 and a fixed-edge radius ≈ 2.613.
        /// </summary>
        public static Point Path(StairLayout l, int dir, bool free, bool curved, double t, double height)
        {
            if (!curved) return l.Edge(t, free, t * l.Rise + height, dir);
            double centre = l.Length / (2 * Math.Tan(l.Angle / 2));
            double offset = free ? (l.Inside ? -l.Width : l.Width) : 0;
            double radius = (centre + offset) / Math.Cos(l.Angle / 2);
            double a = (t - .5) * l.Angle;
            return new Point(dir * (l.Length / 2 + radius * Math.Sin(a)), t * l.Rise + height, -centre + radius * Math.Cos(a));
        }
        public static List<RailBeam> Build(StairLayout l, int dir, bool free, bool curved)
        {
            var beams = new List<RailBeam>();
            // A curved rail becomes 12 straight beams, a straight one a single beam.
            int n = curved ? 12 : 1;
            foreach (double height in new[] { .45, Height })
            {
                double u = height == Height ? .613 : .217;
                for (int i = 0; i < n; i++)
                {
                    var a = Path(l, dir, free, curved, i / (double)n, height);
                    var b = Path(l, dir, free, curved, (i + 1) / (double)n, height);
                    beams.Add(new RailBeam(a, b, height == Height ? .2 : .14, u));
                    // Adds each beam's 3D length to the texture offset.
                    u += Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2) + Math.Pow(b.Z - a.Z, 2));
                }
            }
            // Posts are spaced at most 0.75 apart along the plan length: Length 2 gives 3
            // intervals and four posts.
            var lo = l.Edge(0, free, 0, dir); var hi = l.Edge(1, free, 0, dir);
            double d = Math.Sqrt(Math.Pow(hi.X - lo.X, 2) + Math.Pow(hi.Z - lo.Z, 2));
            int intervals = Math.Max(1, (int)Math.Ceiling(d / .75));
            for (int i = 0; i <= intervals; i++)
            {
                double t = i / (double)intervals;
                // A post stands 0.05 below the tread top under it, or at 0 at the start. The 1e-8
                // stops a boundary t rounding up a step: with 8 steps, Rise 1 and t = 0.5, the
                // foot is 0.45.
                double foot = t == 0 ? 0 : Math.Ceiling(t * l.Steps - 1e-8) * l.Rise / l.Steps - .05;
                beams.Add(new RailBeam(l.Edge(t, free, foot, dir), Path(l, dir, free, curved, t, Height), .18, .131 + i * .371));
            }
            return beams;
        }
    }
}
