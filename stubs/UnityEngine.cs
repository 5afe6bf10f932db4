// Stand-in for the Unity engine (UnityEngine), which cannot be had here: objects, game objects with
// their components, the Awake and Update calls the engine makes, colliders, Vector3 and the game clock.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();

        /// <summary>As the engine does, a MonoBehaviour's Awake runs as soon as it is added.</summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            _components.Add(component);
            // Only Awake runs when a component is added; Unity also calls Start before the first
            // Update, which nothing here does.
            if (component is MonoBehaviour)
            {
                Invoke(component, "Awake");
            }
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in _components)
            {
                if (component is T item)
                {
                    found.Add(item);
                }
            }
            return found.ToArray();
        }

        /// <summary>Calls the named method on every MonoBehaviour of this object that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                Invoke(behaviour, methodName);
            }
        }

        private static void Invoke(Component component, string methodName)
        {
            // A missing method is skipped silently here; Unity's SendMessage by default logs an
            // error when no component has it.
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name => gameObject.name;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public void SendMessage(string methodName)
        {
            gameObject.SendMessage(methodName);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public class BoxCollider : Component
    {
        public Vector3 size;
    }

    public class SphereCollider : Component
    {
        public float radius;
    }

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

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public string ToString(string format)
        {
            return "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
        }
    }

    public static class Mathf
    {
        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    /// <summary>The game clock. The engine advances it each frame; here the host does.</summary>
    public static class Time
    {
        /// <summary>
        /// The clock can be set here; in Unity Time.time is read-only.
        /// </summary>
        public static float time { get; set; }
    }
}
