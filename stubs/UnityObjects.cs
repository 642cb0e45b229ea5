// Stand-in for the Unity engine's object model (UnityEngine): game objects in one scene, their
// transform hierarchy and components, "destroyed equals null", and the MonoBehaviour messages
// (Awake on AddComponent, OnDestroy on Destroy; Update is driven by EngineLoop).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool Destroyed;

        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        public string name { get; set; }

        /// <summary>
        /// Unity gives every object its own instance ID, but here the ID comes only from Pointer
        /// shifted right by four bits, so two objects whose pointers differ only in those low bits
        /// share an ID.
        /// </summary>
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

        internal static bool IsAlive(Object o) => o is not null && !o.Destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsAlive(a) || IsAlive(b) ? ReferenceEquals(a, b) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is not GameObject source)
            {
                // Unity can also instantiate a component, by cloning its game object and returning
                // the copy's matching component; in this stub anything but a GameObject throws
                // NotSupportedException.
                throw new NotSupportedException("only game objects are instantiated here");
            }

            var copy = GameObject.Clone(source, null);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }

        public static void Destroy(Object obj)
        {
            // Unity defers destruction until the end of the current frame, but this stub destroys
            // at once. A Transform, or any Object that is neither a GameObject nor a Component, is
            // silently ignored here, while Unity logs an error when asked to destroy a Transform.
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                case Component c when IsAlive(c) && c is not Transform:
                    c.gameObject.Components.Remove(c);
                    c.DestroySelf();
                    break;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        private bool _destroying;

        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        // The component still compares as alive during its own OnDestroy, as in Unity.
        internal virtual void DestroySelf()
        {
            if (Destroyed || _destroying)
            {
                return;
            }

            _destroying = true;
            if (this is MonoBehaviour)
            {
                EngineLoop.SendMessage(this, "OnDestroy");
            }

            Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>
        /// Only the flag is stored; Unity sends OnEnable or OnDisable when this changes, and this
        /// stub never does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer) : base(pointer)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new();
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, true)
        {
        }

        // Prefabs live outside the scene: physics, updates and searches never see them.
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            var t = new Transform { gameObject = this };
            Components.Add(t);
            if (inScene)
            {
                Scene.Add(this);
            }
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity sends OnEnable or OnDisable to the object's behaviours when this changes; this
        /// stub only sets the flag.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            ClassInjector.EnsureRegistered(typeof(T));
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var component = ctor != null
                ? (T)ctor.Invoke(new object[] { NewPointer() })
                : (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour)
            {
                // Only Awake is sent here. Unity also sends OnEnable, and Start before the
                // component's first Update; EngineLoop never sends either.
                EngineLoop.SendMessage(component, "Awake");
            }

            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            found.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        internal void DestroyTree()
        {
            if (Destroyed)
            {
                return;
            }

            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }

            Destroyed = true;
            foreach (var component in Components.ToArray())
            {
                component.DestroySelf();
            }

            transform.SetParent(null, true);
            Scene.Remove(this);
        }

        // A deep copy: each component is copied field by field, then re-pointed at its new owner.
        internal static GameObject Clone(GameObject source, Transform parent, bool inScene = true)
        {
            var copy = new GameObject(source.name, inScene) { layer = source.layer, _activeSelf = source._activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.Components.Skip(1))
            {
                // Fields are copied as they stand, so a field that refers to another object in the
                // source hierarchy still refers to that object, whereas Unity remaps such
                // references to the copies. Unity also sends Awake to cloned behaviours, and this
                // stub sends none.
                var c = (Component)MemberwiseCloneOf(component);
                c.Pointer = NewPointer();
                c.gameObject = copy;
                copy.Components.Add(c);
            }

            foreach (var child in source.transform.Children)
            {
                Clone(child.gameObject, copy.transform, inScene);
            }

            return copy;
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object MemberwiseCloneOf(object o) => MemberwiseCloneMethod.Invoke(o, null);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(worldScale.x / ps.x, worldScale.y / ps.y, worldScale.z / ps.z);
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    // An oriented box in the owner's local space: the only collider shape the stand-in physics
    // computes with.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// The flag is only stored: nothing here simulates bodies, while Unity moves non-kinematic
        /// bodies under gravity and collisions.
        /// </summary>
        public bool isKinematic { get; set; }
    }

    public sealed class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private bool _materialsInstanced;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds localBounds { get; set; } = new(Vector3.zero, Vector3.one);

        public Material[] sharedMaterials
        {
            get => _materials;
            set
            {
                _materials = value;
                _materialsInstanced = false;
            }
        }

        // Like Unity, the first read hands this renderer its own copies of the shared materials.
        public Material[] materials
        {
            get
            {
                if (!_materialsInstanced)
                {
                    // The copy carries only the name, shader and colour. Unity copies every
                    // material property and appends " (Instance)" to the copy's name.
                    _materials = _materials.Select(m => m == null ? null : new Material { name = m.name, shader = m.shader, color = m.color }).ToArray();
                    _materialsInstanced = true;
                }

                return _materials;
            }
        }

        // The world-space box that encloses the local bounds.
        public Bounds bounds
        {
            get
            {
                var t = transform;
                var e = Vector3.Scale(localBounds.extents, t.lossyScale);
                var r = t.rotation;
                var ax = r * new Vector3(e.x, 0f, 0f);
                var ay = r * new Vector3(0f, e.y, 0f);
                var az = r * new Vector3(0f, 0f, e.z);
                var extents = new Vector3(
                    Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                    Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(t.TransformPoint(localBounds.center), extents * 2f);
            }
        }
    }

    public sealed class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> BuiltIn = new[] { "Standard", "Transparent/Diffuse" }
            .ToDictionary(n => n, n => new Shader { name = n });

        /// <summary>
        /// Only the two names listed in BuiltIn are found; any other name gives null, while Unity
        /// finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => BuiltIn.TryGetValue(name, out var shader) ? shader : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
