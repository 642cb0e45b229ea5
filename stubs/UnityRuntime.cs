// Stand-in for the Unity engine's runtime services (UnityEngine): physics queries computed against
// the scene's box colliders, the frame clock, keyboard state, and EngineLoop, the frame loop that a
// host drives in place of the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // A world-space oriented box: centre, rotation and half extents.
        private readonly struct Box
        {
            internal readonly Vector3 Center;
            internal readonly Quaternion Rotation;
            internal readonly Vector3 Half;

            internal Box(Vector3 center, Quaternion rotation, Vector3 half)
            {
                Center = center;
                Rotation = rotation;
                Half = half;
            }

            internal Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
            internal float HalfOn(int i) => i == 0 ? Half.x : i == 1 ? Half.y : Half.z;
        }

        private static IEnumerable<(BoxCollider Collider, Box Box)> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (var go in GameObject.Scene.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }

                foreach (var c in go.Components.OfType<BoxCollider>())
                {
                    // Only BoxCollider is ever tested. UseGlobal counts triggers as hits, which
                    // matches Unity's default, but no global setting is read, unlike Unity, which
                    // consults Physics.queriesHitTriggers.
                    if (!c.enabled || (c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    var t = c.transform;
                    var s = Vector3.Scale(c.size * 0.5f, t.lossyScale);
                    yield return (c, new Box(t.TransformPoint(c.center), t.rotation, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
                }
            }
        }

        // Colliders that contain the origin are not reported, as in Unity.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            var best = float.PositiveInfinity;
            foreach (var (collider, box) in Candidates(layerMask, queryTriggerInteraction))
            {
                var inverse = Quaternion.Inverse(box.Rotation);
                var o = inverse * (origin - box.Center);
                var d = inverse * dir;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var enterAxis = -1;
                var enterSign = 0f;
                var missed = false;
                for (var i = 0; i < 3 && !missed; i++)
                {
                    var oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
                    var di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    var h = box.HalfOn(i);
                    if (Math.Abs(di) < 1e-8f)
                    {
                        missed = oi < -h || oi > h;
                        continue;
                    }

                    var t1 = (-h - oi) / di;
                    var t2 = (h - oi) / di;
                    var sign = -Math.Sign(di);
                    if (t1 > t2)
                    {
                        (t1, t2) = (t2, t1);
                    }

                    if (t1 > enter)
                    {
                        enter = t1;
                        enterAxis = i;
                        enterSign = sign;
                    }

                    exit = Math.Min(exit, t2);
                }

                if (missed || enterAxis < 0 || enter > exit || enter < 0f || enter > maxDistance || enter >= best)
                {
                    continue;
                }

                best = enter;
                hitInfo = new RaycastHit
                {
                    collider = collider,
                    point = origin + dir * enter,
                    normal = box.Axis(enterAxis) * enterSign,
                    distance = enter,
                };
            }

            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (var (collider, box) in Candidates(layerMask, queryTriggerInteraction))
            {
                var p = Quaternion.Inverse(box.Rotation) * (position - box.Center);
                var closest = new Vector3(Mathf.Clamp(p.x, -box.Half.x, box.Half.x), Mathf.Clamp(p.y, -box.Half.y, box.Half.y), Mathf.Clamp(p.z, -box.Half.z, box.Half.z));
                if ((p - closest).sqrMagnitude <= radius * radius)
                {
                    found.Add(collider);
                }
            }

            return found.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            OverlapSphere(position, radius, ~0, QueryTriggerInteraction.UseGlobal);

        // Separating-axis test of the query box against every candidate box.
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var query = new Box(center, orientation, halfExtents);
            return Candidates(layerMask, queryTriggerInteraction).Any(c => Overlaps(query, c.Box));
        }

        private static bool Overlaps(Box a, Box b)
        {
            var axes = new List<Vector3>();
            for (var i = 0; i < 3; i++)
            {
                axes.Add(a.Axis(i));
                axes.Add(b.Axis(i));
                for (var j = 0; j < 3; j++)
                {
                    axes.Add(Vector3.Cross(a.Axis(i), b.Axis(j)));
                }
            }

            var between = b.Center - a.Center;
            foreach (var axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f)
                {
                    continue;
                }

                var n = axis.normalized;
                if (Math.Abs(Vector3.Dot(between, n)) > Radius(a, n) + Radius(b, n))
                {
                    return false;
                }
            }

            return true;
        }

        private static float Radius(Box box, Vector3 n) =>
            Enumerable.Range(0, 3).Sum(i => box.HalfOn(i) * Math.Abs(Vector3.Dot(box.Axis(i), n)));
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        // The host's keyboard: a key reads as held from SetKey(key, true) until SetKey(key, false).
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                Held.Add(key);
            }
            else
            {
                Held.Remove(key);
            }
        }
    }

    // Unity's numbering.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304,
        LeftControl = 306,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    // Stands in for the engine's player loop: a host calls Step once per frame.
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        // Advances the clock by one frame and runs Update on every active, enabled MonoBehaviour.
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            // This clock advances only by the deltaTime passed to Step; Unity's
            // realtimeSinceStartup follows the wall clock.
            Time.realtimeSinceStartup += deltaTime;
            foreach (var go in GameObject.Scene.ToArray())
            {
                foreach (var behaviour in go.Components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!behaviour.Destroyed && behaviour.enabled && go.activeInHierarchy)
                    {
                        // Only Update is sent. Unity's frame also runs FixedUpdate, LateUpdate and
                        // pending Start calls, none of which this loop sends.
                        SendMessage(behaviour, "Update");
                    }
                }
            }
        }

        // Destroys every object in the scene, as unloading it would.
        public static void Reset()
        {
            foreach (var go in GameObject.Scene.ToArray())
            {
                Object.Destroy(go);
            }
        }

        public static IReadOnlyList<GameObject> SceneObjects => GameObject.Scene.ToArray();

        internal static void SendMessage(Component target, string message)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception from a message and carries on with the frame.
                Console.Error.WriteLine($"Exception in {type.Name}.{message}: {ex.InnerException}");
            }
        }
    }
}
