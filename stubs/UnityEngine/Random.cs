// Stand-in for Unity's Random (not Unity): a seedable xorshift generator.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static uint s_X, s_Y, s_Z, s_W;
        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            s_X = (uint)seed;
            s_Y = s_X * 1812433253u + 1u;
            s_Z = s_Y * 1812433253u + 1u;
            s_W = s_Z * 1812433253u + 1u;
            if ((s_X | s_Y | s_Z | s_W) == 0) s_W = 1;
        }

        static uint Next()
        {
            uint t = s_X ^ (s_X << 11);
            s_X = s_Y; s_Y = s_Z; s_Z = s_W;
            return s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
        }

        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>
        /// Here min greater than max also returns min, whereas Unity then draws from the range
        /// between the two values.
        /// </summary>
        public static int Range(int min, int max) => min >= max ? min : min + (int)(Next() % (uint)(max - min));
        public static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), a = value * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z); return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z); } }
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = value * Mathf.PI * 2f, u3 = value * Mathf.PI * 2f, a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }
}
