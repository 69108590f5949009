// Unity 引擎替身（数学、灯光、渲染部分）：只是普通数据和 Unity 的公式；渲染器不重建，
// Graphics.DrawTexture 什么也不画，只记下本帧被要求画的内容供运行方读取。
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        // Unity 的 Sign(0) 为 1
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Light : Component
    {
        public float intensity;
        public Color color;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity;
    }

    public static class Screen
    {
        /// <summary>
        /// A writable field fixed at 1920 here; Unity's Screen.width is read-only and reports the
        /// real window width.
        /// </summary>
        public static int width = 1920;
    }

    public class Texture { }

    public class RenderTexture : Texture { }

    public class Material { }

    public static class Graphics
    {
        public static readonly List<(Rect rect, Texture texture, Material material)> Drawn = new List<(Rect, Texture, Material)>();

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) => Drawn.Add((screenRect, texture, mat));
    }
}

namespace Unity.Mathematics
{
    public static class math
    {
        public static float smoothstep(float a, float b, float x)
        {
            var t = Math.Clamp((x - a) / (b - a), 0f, 1f);
            return t * t * (3 - 2 * t);
        }
    }
}
