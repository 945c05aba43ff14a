// Stand-in for UnityEngine's scene objects: Object, GameObject, Component, Transform and RectTransform, plus Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Alive = new List<Object>();
        private static readonly List<Object> Doomed = new List<Object>();
        private static int nextInstanceId = 1;
        private int instanceId;
        private bool destroyed;

        public Object()
        {
            Register();
        }

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => instanceId;

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => instanceId;

        public static implicit operator bool(Object o) => o != null;

        // Destroyed at the end of the frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (obj != null && !Doomed.Contains(obj))
            {
                Doomed.Add(obj);
            }
        }

        /// <summary>
        /// No Awake or OnEnable runs on the copies here, unlike Unity's Instantiate.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(source, map);
            copy.transform.SetParent(parent, worldPositionStays);
            if (!worldPositionStays)
            {
                copy.transform.localPosition = source.transform.localPosition;
                copy.transform.localRotation = source.transform.localRotation;
                copy.transform.localScale = source.transform.localScale;
            }
            return (T)map[original];
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
        {
            // Only components on objects that are active in the hierarchy pass this filter, so
            // asking for GameObject gives an empty array here, while Unity returns the active
            // GameObjects.
            return new Il2CppArrayBase<T>(Alive.OfType<T>().Where(o => o is Component c && c.gameObject.activeInHierarchy).ToArray());
        }

        // The host calls this when a frame ends.
        public static void EndFrame()
        {
            while (Doomed.Count > 0)
            {
                Object obj = Doomed[0];
                Doomed.RemoveAt(0);
                obj.Kill();
            }
        }

        /// <summary>
        /// A killed component stays in its GameObject's Components list; GetComponent skips it, but
        /// GetComponentsInChildren still returns it. Unity removes a destroyed component from its
        /// object.
        /// </summary>
        internal virtual void Kill()
        {
            if (destroyed)
            {
                return;
            }
            MethodInfo onDestroy = GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            onDestroy?.Invoke(this, null);
            Alive.Remove(this);
            destroyed = true;
        }

        private void Register()
        {
            instanceId = nextInstanceId++;
            destroyed = false;
            Alive.Add(this);
        }

        // Copies a tree; references inside the copy that point into the original tree point at the copies.
        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = CopyTree(source, map);
            foreach (Object made in map.Values.ToList())
            {
                if (made is Component component)
                {
                    Remap(component, map);
                }
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source);
            map[source] = copy;
            foreach (Component component in source.Components)
            {
                // MemberwiseClone copies every field, including fields Unity would not serialize
                // and so would not carry over to a copy. Arrays stay shared with the original
                // because Remap skips them, whereas Unity gives each copy its own serialized
                // arrays.
                Component clone = (Component)component.MemberwiseClone();
                clone.AssignPointer();
                ((Object)clone).Register();
                clone.gameObject = copy;
                copy.Components.Add(clone);
                map[component] = clone;
                if (clone is Transform transform)
                {
                    transform.Detach();
                }
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (type == typeof(Transform) || type == typeof(Component))
                    {
                        continue;
                    }
                    object value = field.GetValue(component);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                    else if (value is ICloneable cloneable && !(value is string) && !(value is Array))
                    {
                        field.SetValue(component, cloneable.Clone());
                    }
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                        {
                            copy.Add(item is Object o && map.TryGetValue(o, out Object m) ? m : item);
                        }
                        field.SetValue(component, copy);
                    }
                }
            }
        }
    }

    public class GameObject : Object
    {
        private bool selfActive = true;

        public GameObject(string name) : this(name, typeof(Transform))
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            AddComponent(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => t != typeof(Transform) && t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, GameObject copyOf)
        {
            this.name = name;
            selfActive = copyOf.selfActive;
        }

        internal List<Component> Components { get; } = new List<Component>();

        public Transform transform => (Transform)Components[0];

        public GameObject gameObject => this;

        public bool activeSelf => selfActive;

        public bool activeInHierarchy => this != null && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; no OnEnable or OnDisable runs, as it would in Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            selfActive = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// No Awake runs on the new component here, unlike Unity's AddComponent.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            component.name = name;
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault(c => (c as Object) != null);

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => transform.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            foreach (Transform child in transform.Children.ToList())
            {
                child.gameObject.Kill();
            }
            foreach (Component component in Components.ToList())
            {
                component.Kill();
            }
            transform.SetParent(null, true);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public new string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                base.name = value;
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (Transform child in node.Children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        internal List<Transform> Children => children;

        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// A root transform always reports index 0 and ignores SetSiblingIndex here, while Unity
        /// keeps an order among scene roots as well.
        /// </summary>
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null)
            {
                return;
            }
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Min(Math.Max(index, 0), parentTransform.children.Count), this);
        }

        /// <summary>
        /// Nothing here stops a transform from becoming its own ancestor, which would make
        /// position, rotation and IsChildOf recurse or loop without end; Unity refuses such a
        /// parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 scale = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(worldScale.x / scale.x, worldScale.y / scale.y, worldScale.z / scale.z);
            }
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform current = this; current != null; current = current.parent)
            {
                if (current == other)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only direct children whose name matches exactly are found here. A path with slashes is
        /// not split into steps the way Unity's Find follows it down the hierarchy.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform != null ? parentTransform.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform != null ? parentTransform.InverseTransformPoint(point) : point;
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        internal void Detach()
        {
            parentTransform = null;
            children = new List<Transform>();
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Plain layout: the anchored position is the local position's x and y.
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                Place(value, max);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                Place(min, value);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                return new Vector2(parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
            Vector2 delta = sizeDelta;
            if (axis == Axis.Horizontal)
            {
                delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            }
            else
            {
                delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            }
            sizeDelta = delta;
        }

        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private void Place(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }

        // The host's frame loop moves the frame on.
        public static void NextFrame()
        {
            frameCount++;
        }
    }
}
