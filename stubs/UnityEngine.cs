// Plain stand-in of the Unity engine: only the members that the plug-in and the game stand-in call.
// Components live on GameObjects, and Awake runs when a component is added to an active object or
// its object is activated, as in the engine. There is no scene, physics or rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        public virtual string name { get => _name; set => _name = value; }
        public static implicit operator bool(Object obj) => obj is not null;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            if (activeSelf) Wake(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            var wake = value && !activeSelf;
            activeSelf = value;
            if (wake) _components.ToList().ForEach(Wake);
        }

        private static void Wake(Component component)
        {
            if (component.awake) return;
            component.awake = true;
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Transform parent;
        /// <summary>Only the turn about the vertical axis (y) is kept.</summary>
        public Vector3 eulerAngles;

        public Transform root => parent ? parent.root : this;

        /// <summary>Turns a local direction into world space by the transform's yaw.</summary>
        public Vector3 TransformDirection(Vector3 direction)
        {
            var yaw = eulerAngles.y * Math.PI / 180.0;
            float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
            return new Vector3(direction.x * cos + direction.z * sin, direction.y, direction.z * cos - direction.x * sin);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public enum KeyCode { None = 0, Space = 32, Mouse1 = 324 }
}
