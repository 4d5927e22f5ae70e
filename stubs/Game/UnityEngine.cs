// Stand-in for the Unity engine: plain game objects and components, with no scene, rendering or frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        // Destroyed objects compare equal to null, as in the engine.
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = (object)left == null || left.destroyed;
            bool rightNull = (object)right == null || right.destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroys at once, not at the end of the frame; a destroyed behaviour gets its OnDestroy message.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            target.destroyed = true;
            if (target is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private readonly List<GameObject> children = new List<GameObject>();

        public GameObject(GameObject parent = null)
        {
            if (parent != null) parent.children.Add(this);
        }

        /// <summary>
        /// A new behaviour gets its Awake message at once, as the engine sends it.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T part = new T { gameObject = this };
            components.Add(part);
            if (part is MonoBehaviour behaviour) behaviour.Send("Awake");
            return part;
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(part => part != null && type.IsInstanceOfType(part));
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return GetComponent(type) ?? children.Select(child => child.GetComponentInChildren(type, includeInactive)).FirstOrDefault(found => found != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(Type type)
        {
            return gameObject.GetComponent(type);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return gameObject.GetComponentInChildren(type, includeInactive);
        }
    }

    public class MonoBehaviour : Component
    {
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(this, null);
        }
    }
}
