// Stand-in for the Unity engine: objects, components and a physics step that runs their messages, the
// maths the plug-in uses, Addressables serving the game's assets, and the networking bits. No rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// This is a shallow member copy that runs no constructor, so a copied GameObject shares
        /// the original's component list and never joins the live list. Unity clones the object
        /// together with its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            // Destruction takes effect at once and OnDestroy is sent immediately, where Unity
            // defers destruction to the end of the current frame.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                GameObject.live.Remove(gameObject);
                gameObject.components.ForEach(Destroy);
            }
            else if (obj is Component component)
            {
                component.SendMessage("OnDestroy");
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject.live.SelectMany(gameObject => gameObject.components).OfType<T>().Where(c => c).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// This calls the method on this component only, with no arguments, where Unity's
        /// SendMessage reaches every MonoBehaviour on the GameObject.
        /// </summary>
        internal void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component { }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // One fixed step: every live component gets Start once, then FixedUpdate, as the engine does.
        public static void Simulate()
        {
            foreach (Component component in GameObject.live.SelectMany(g => g.components).ToArray())
            {
                if (component && !component.started)
                {
                    component.started = true;
                    component.SendMessage("Start");
                }
                if (component)
                {
                    component.SendMessage("FixedUpdate");
                }
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// A zero vector gives NaN components here, where Unity returns the zero vector.
        /// </summary>
        public Vector3 normalized => this / (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public static class Mathf
    {
        // Math.Round rounds halves to even, as the engine does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public class Animator
    {
        /// <summary>
        /// string.GetHashCode differs between .NET processes, so these hashes are not stable,
        /// unlike Unity's, which is fixed for each name.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            return new AsyncOperationHandle<T>(RoR2.GameData.assets.GetValueOrDefault(key) as T);
        }
    }

    public readonly struct AsyncOperationHandle<T>(T result)
    {
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }

    public class NetworkWriter() : BinaryWriter(new MemoryStream())
    {
        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    }

    public class NetworkReader(byte[] buffer) : BinaryReader(new MemoryStream(buffer))
    {
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }
}
