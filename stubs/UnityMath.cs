// Stand-in for UnityEngine's math types: the members that the plug-ins call, with the
// rotations and matrices handed to System.Numerics.
using System;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    /// <summary>
    /// Unity's Vector3 also offers == with a small tolerance. This stub defines no ==, so vectors
    /// compare only through the exact field-by-field Equals.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Vector3(Num.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal Num.Vector3 AsNumerics => new Num.Vector3(x, y, z);

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => AsNumerics.LengthSquared();

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(Num.Vector3.Cross(a.AsNumerics, b.AsNumerics));
        public static float Distance(Vector3 a, Vector3 b) => Num.Vector3.Distance(a.AsNumerics, b.AsNumerics);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.AsNumerics + b.AsNumerics);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.AsNumerics - b.AsNumerics);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.AsNumerics * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.AsNumerics / d);
    }

    public struct Quaternion
    {
        internal readonly Num.Quaternion value;

        Quaternion(Num.Quaternion value) => this.value = value;

        public static Quaternion identity => new Quaternion(Num.Quaternion.Identity);

        public static Vector3 operator *(Quaternion rotation, Vector3 point) =>
            new Vector3(Num.Vector3.Transform(point.AsNumerics, rotation.value));

        /// <summary>The shortest turn from one direction onto the other (never called with opposite ones).</summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Num.Vector3 from = Num.Vector3.Normalize(fromDirection.AsNumerics), to = Num.Vector3.Normalize(toDirection.AsNumerics);
            return new Quaternion(Num.Quaternion.Normalize(new Num.Quaternion(Num.Vector3.Cross(from, to), 1 + Num.Vector3.Dot(from, to))));
        }

        /// <summary>Turns +z onto forward and keeps +y as near to up as it can.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            Num.Vector3 z = Num.Vector3.Normalize(forward.AsNumerics), x = Num.Vector3.Cross(Num.Vector3.UnitY, z);
            // Looking straight up or down leaves up no side to give; the shortest turn does.
            if (x.LengthSquared() < 1e-12f) return FromToRotation(Vector3.forward, forward);
            x = Num.Vector3.Normalize(x);
            Num.Vector3 y = Num.Vector3.Cross(z, x);
            return new Quaternion(Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(
                x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
        }
    }

    public struct Matrix4x4
    {
        // Held as System.Numerics holds it, for row vectors, so a product runs the other way round.
        readonly Num.Matrix4x4 value;

        Matrix4x4(Num.Matrix4x4 value) => this.value = value;

        internal static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4(
            Num.Matrix4x4.CreateScale(scale.AsNumerics) * Num.Matrix4x4.CreateFromQuaternion(rotation.value)
            * Num.Matrix4x4.CreateTranslation(position.AsNumerics));

        internal Matrix4x4 inverse
        {
            get
            {
                Num.Matrix4x4.Invert(value, out Num.Matrix4x4 result);
                return new Matrix4x4(result);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.value * a.value);

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(Num.Vector3.Transform(point.AsNumerics, value));
    }

    public struct Bounds
    {
        Vector3 min, max;

        public Bounds(Vector3 center, Vector3 size)
        {
            min = center - size / 2;
            max = center + size / 2;
        }

        public Vector3 center => (min + max) / 2;
        public Vector3 size => max - min;

        public void Encapsulate(Vector3 point)
        {
            min = new Vector3(Num.Vector3.Min(min.AsNumerics, point.AsNumerics));
            max = new Vector3(Num.Vector3.Max(max.AsNumerics, point.AsNumerics));
        }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => MathF.Sqrt(f);
    }
}
