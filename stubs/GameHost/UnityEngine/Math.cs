// Stand-in for Unity's math types: vectors, rotations, matrices, colours and bounds with real
// arithmetic.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float n = Dot(normal, normal);
            return n < 1e-12f ? v : v - normal * (Dot(v, normal) / n);
        }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-12f ? identity : new(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float half = degrees * Mathf.Deg2Rad * .5f;
            var a = axis.normalized * MathF.Sin(half);
            return new(a.x, a.y, a.z, MathF.Cos(half));
        }
        /// <summary>Turns +z to the direction, keeping up as near vertical as it can.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            float yaw = MathF.Atan2(f.x, f.z) / Mathf.Deg2Rad, pitch = -MathF.Asin(Math.Clamp(f.y, -1f, 1f)) / Mathf.Deg2Rad;
            return Euler(pitch, yaw, 0f);
        }
        /// <summary>Unity's order: around z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    }

    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        /// <summary>
        /// An index past the last entry reads m33 here, and there is no setter; Unity's indexer
        /// throws for an out-of-range index and can also be assigned to.
        /// </summary>
        public float this[int row, int column] => (row * 4 + column) switch
        {
            0 => m00, 1 => m01, 2 => m02, 3 => m03, 4 => m10, 5 => m11, 6 => m12, 7 => m13,
            8 => m20, 9 => m21, 10 => m22, 11 => m23, 12 => m30, 13 => m31, 14 => m32, _ => m33
        };

        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 c0 = rotation * Vector3.right * scale.x, c1 = rotation * Vector3.up * scale.y,
                c2 = rotation * Vector3.forward * scale.z;
            return new Matrix4x4
            {
                m00 = c0.x, m01 = c1.x, m02 = c2.x, m03 = position.x,
                m10 = c0.y, m11 = c1.y, m12 = c2.y, m13 = position.y,
                m20 = c0.z, m21 = c1.z, m22 = c2.z, m23 = position.z,
                m33 = 1f
            };
        }

        /// <summary>Products of matrices whose bottom row is (0, 0, 0, 1).</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            // Only the top three rows of each factor are read, and the bottom row of the result is
            // always (0, 0, 0, 1), so a projection matrix does not multiply as it does in Unity,
            // which uses all sixteen entries.
            Vector3 c0 = a.MultiplyVector(new Vector3(b.m00, b.m10, b.m20)), c1 = a.MultiplyVector(new Vector3(b.m01, b.m11, b.m21)),
                c2 = a.MultiplyVector(new Vector3(b.m02, b.m12, b.m22)), t = a.MultiplyPoint3x4(new Vector3(b.m03, b.m13, b.m23));
            return new Matrix4x4
            {
                m00 = c0.x, m01 = c1.x, m02 = c2.x, m03 = t.x,
                m10 = c0.y, m11 = c1.y, m12 = c2.y, m13 = t.y,
                m20 = c0.z, m21 = c1.z, m22 = c2.z, m23 = t.z,
                m33 = 1f
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new(
            m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);

        /// <summary>The inverse of a matrix whose bottom row is (0, 0, 0, 1).</summary>
        internal Matrix4x4 AffineInverse()
        {
            float A = m11 * m22 - m12 * m21, B = m12 * m20 - m10 * m22, C = m10 * m21 - m11 * m20;
            float i = 1f / (m00 * A + m01 * B + m02 * C);
            var inverse = new Matrix4x4
            {
                m00 = A * i, m01 = (m02 * m21 - m01 * m22) * i, m02 = (m01 * m12 - m02 * m11) * i,
                m10 = B * i, m11 = (m00 * m22 - m02 * m20) * i, m12 = (m02 * m10 - m00 * m12) * i,
                m20 = C * i, m21 = (m01 * m20 - m00 * m21) * i, m22 = (m00 * m11 - m01 * m10) * i,
                m33 = 1f
            };
            var t = inverse.MultiplyVector(new Vector3(m03, m13, m23));
            inverse.m03 = -t.x; inverse.m13 = -t.y; inverse.m23 = -t.z;
            return inverse;
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float value) => MathF.Abs(value);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Sin(float value) => MathF.Sin(value);
        public static float Cos(float value) => MathF.Cos(value);
        public static float Exp(float value) => MathF.Exp(value);
        public static int RoundToInt(float value) => (int)MathF.Round(value);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static bool operator ==(Color x, Color y) =>
            MathF.Abs(x.r - y.r) < 1e-5f && MathF.Abs(x.g - y.g) < 1e-5f && MathF.Abs(x.b - y.b) < 1e-5f && MathF.Abs(x.a - y.a) < 1e-5f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 center;
        public Vector3 extents;
        public Vector3 size => extents * 2f;
        public bool Contains(Vector3 p) =>
            MathF.Abs(p.x - center.x) <= extents.x && MathF.Abs(p.y - center.y) <= extents.y && MathF.Abs(p.z - center.z) <= extents.z;
    }
}
