/*
 * Stand-in for the game engine (Unity): only the vector, maths, clock and object members that the
 * plugin calls. The host sets the clock every frame; nothing here renders or runs a scene.
 */
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    /// <summary>
    /// Seconds since the start, set by the host before each frame: time is the game's clock and
    /// unscaledTime the real one.
    /// </summary>
    public static class Time
    {
        public static float time;
        public static float unscaledTime;
    }

    public class MonoBehaviour
    {
    }

    /// <summary>
    /// A prefab: a name and the components the host gave it. It has no children, so a search in
    /// the children looks at its own components, as the engine's does first.
    /// </summary>
    public sealed class GameObject
    {
        public string name;
        private readonly MonoBehaviour[] components;

        public GameObject(string name, params MonoBehaviour[] components)
        {
            this.name = name;
            this.components = components;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (MonoBehaviour c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            return GetComponent<T>();
        }
    }

    public sealed class Sprite
    {
        public string name;
    }
}
