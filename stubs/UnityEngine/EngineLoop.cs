// Stand-in only (no Unity counterpart): the engine's frame loop, object registry, destruction, cloning and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<GameObject> s_Assets = new HashSet<GameObject>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public float At;
            public float Repeat;
        }

        // ---- frame ----

        // One frame: Start once for new behaviours, then FixedUpdate, Update, LateUpdate, the OnGUI pass (an input event's
        // pass, then the Repaint); then Time advances by Time.frameStep, coroutines and Invoke timers run, and the destroys
        // due are carried out.
        public static void Step()
        {
            Input.NextFrame();
            List<Behaviour> live = LiveBehaviours();
            foreach (Behaviour b in live)
            {
                if (!b.m_Started && IsRunning(b))
                {
                    b.m_Started = true;
                    object r = CallMessage(b, "Start");
                    if (r is IEnumerator e && b is MonoBehaviour mb) StartCoroutine(mb, e);
                }
            }
            // FixedUpdate runs exactly once per Step here. Unity runs it zero or more times a
            // frame, as many times as the fixed timestep fits into the elapsed time.
            Send(live, "FixedUpdate");
            Send(live, "Update");
            Send(live, "LateUpdate");
            GuiLog.BeginFrame();
            // OnGUI gets one pass for the frame's input event and one Repaint pass. There is no
            // Layout event before each pass, which Unity sends.
            Send(live, "OnGUI");
            if (GuiLog.BeginRepaint()) Send(live, "OnGUI");
            Time.Advance();
            // Coroutines resume after every Update, LateUpdate and OnGUI call and after Time
            // advances. Unity resumes a coroutine waiting on null or WaitForSeconds after Update
            // and before LateUpdate.
            RunCoroutines();
            RunInvokes();
            RunDestroys(false);
        }

        // Destroys every object and resets Time, Input and Random (for tests).
        public static void Reset()
        {
            foreach (GameObject go in new List<GameObject>(s_Objects))
            {
                if (go.transform.m_Parent == null) DestroyNow(go);
            }
            foreach (Object o in new List<Object>(Object.s_live)) DestroyNow(o);
            s_Objects.Clear();
            s_DestroyQueue.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Assets.Clear();
            Time.Reset();
            Input.Reset();
            Application.Reset();
            Random.Rng = new System.Random(0);
        }

        private static bool IsRunning(Behaviour b) => !b.m_Destroyed && b.enabled && b.m_Awoken && b.m_GameObject.activeInHierarchy;

        private static List<Behaviour> LiveBehaviours()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in s_Objects)
            {
                if (!Live(go)) continue;
                foreach (Component c in go.m_Components)
                {
                    if (c is Behaviour b) list.Add(b);
                }
            }
            return list;
        }

        private static void Send(List<Behaviour> live, string message)
        {
            foreach (Behaviour b in live)
            {
                if (IsRunning(b) && b.m_Started) CallMessage(b, message);
            }
        }

        // Calls OnApplicationQuit and the like on every running behaviour.
        internal static void SendToAll(string message)
        {
            foreach (Behaviour b in LiveBehaviours())
            {
                if (IsRunning(b)) CallMessage(b, message);
            }
        }

        // Finds a parameterless instance method of that name on the object's class or its bases (any access) and
        // calls it; an exception is logged, as Unity does, and the frame goes on.
        internal static object CallMessage(Object target, string message)
        {
            // Only a parameterless method is found. A message that Unity sends with an argument,
            // such as OnCollisionEnter with a Collision, is not reached through here when it is
            // declared with that parameter.
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
            return null;
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (s_Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_Messages[(type, message)] = found;
            return found;
        }

        // ---- objects ----

        internal static void Register(GameObject go) => s_Objects.Add(go);

        internal static IEnumerable<GameObject> Objects() => s_Objects.ToArray();

        // Holds the object and its children as assets, as the game's prefabs are: active objects that lookups on them
        // find, but outside the scene, so they are never woken, updated or found in the scene.
        public static void HoldAsAsset(GameObject root) => s_Assets.Add(root);

        internal static bool InScene(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.m_Parent) if (s_Assets.Contains(t.m_GameObject)) return false;
            return true;
        }

        // Active in the scene: what the frame loop runs and the scene searches find.
        internal static bool Live(GameObject go) => go.activeInHierarchy && InScene(go);

        // Objects of active GameObjects (disabled components included), as Object.FindObjectsByType finds them.
        internal static List<T> FindInScene<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (GameObject go in s_Objects)
            {
                if (!Live(go)) continue;
                if (go is T g) list.Add(g);
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed) list.Add(t);
                }
            }
            return list;
        }

        // Awake once the object is active, then OnEnable for an enabled behaviour.
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed || !Live(c.m_GameObject)) return;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                CallMessage(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !b.m_EnabledCalled && !b.m_Destroyed)
            {
                b.m_EnabledCalled = true;
                CallMessage(b, "OnEnable");
            }
        }

        private static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.m_EnabledCalled)
            {
                b.m_EnabledCalled = false;
                CallMessage(b, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_GameObject == null) return;
            if (b.enabled) Activate(b);
            else Deactivate(b);
        }

        internal static void SetActive(GameObject go, bool value)
        {
            bool was = Live(go);
            go.m_ActiveSelf = value;
            HierarchyChanged(go, was);
        }

        // After a SetActive or SetParent: wakes or disables the subtree when its activeInHierarchy changed.
        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            bool now = Live(go);
            if (now == wasActive) return;
            List<Component> all = new List<Component>();
            CollectTree(go, all);
            foreach (Component c in all)
            {
                if (now) Activate(c);
                else Deactivate(c);
            }
        }

        private static void CollectTree(GameObject go, List<Component> all)
        {
            all.AddRange(go.m_Components);
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf) CollectTree(child.m_GameObject, all);
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float at) => s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, at));

        private static void RunDestroys(bool all)
        {
            List<KeyValuePair<Object, float>> due = s_DestroyQueue.FindAll(p => all || p.Value <= Time.time);
            s_DestroyQueue.RemoveAll(p => all || p.Value <= Time.time);
            foreach (KeyValuePair<Object, float> p in due) DestroyNow(p.Key);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_Children.ToArray()) DestroyNow(child.m_GameObject);
                foreach (Component c in go.m_Components.ToArray()) DestroyComponent(c);
                Transform parent = go.transform.m_Parent;
                if (parent != null) parent.m_Children.Remove(go.transform);
                go.transform.m_Parent = null;
                s_Objects.Remove(go);
                go.OnDestroyedByEngine();
                return;
            }
            if (obj is Transform)
            {
                Debug.LogWarning("Destroying the transform component is not allowed.");
                return;
            }
            if (obj is Component comp)
            {
                DestroyComponent(comp);
                comp.m_GameObject.m_Components.Remove(comp);
                return;
            }
            obj.OnDestroyedByEngine();
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            Deactivate(c);
            if (c.m_Awoken) CallMessage(c, "OnDestroy");
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                CancelInvoke(mb, null);
            }
            c.OnDestroyedByEngine();
        }

        // ---- cloning (Object.Instantiate) ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            return Clone(original, parent, worldPositionStays, null, null);
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null)
            {
                Object copy = original is Material mat ? new Material(mat) : original.CloneObject();
                CopyFields(copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> p in map)
            {
                if (p.Value is Component c) CopyFields(c, map, 0);
            }
            Transform t = root.transform;
            if (parent != null) t.SetParent(parent, worldPositionStays);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            HierarchyWake(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform tr = (Transform)source.transform.CloneObject();
            tr.m_Parent = null;
            tr.m_Children = new List<Transform>();
            ResetComponent(tr);
            GameObject go = new GameObject(source.name, tr) { layer = source.layer, tag = source.tag };
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            map[source.transform] = tr;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = (Component)c.CloneObject();
                copy.m_GameObject = go;
                ResetComponent(copy);
                go.m_Components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_Children)
            {
                GameObject cc = CloneTree(child.m_GameObject, map);
                cc.transform.m_Parent = tr;
                tr.m_Children.Add(cc.transform);
            }
            return go;
        }

        private static void ResetComponent(Component c)
        {
            c.m_Awoken = false;
            c.m_Started = false;
            if (c is Behaviour b) b.m_EnabledCalled = false;
        }

        // After the member-wise copy: fields that point at an object inside the copied hierarchy point at its copy,
        // and arrays, lists and [Serializable] class instances are copied rather than shared, as Unity's copy does.
        private static void CopyFields(object target, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object) && t != typeof(Component); t = t.BaseType)
            {
                // Every instance field is walked, including private ones without SerializeField,
                // so each keeps the original's value or a copy of it. Unity's Instantiate copies
                // only serialized fields and leaves the others as a new instance starts them.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A [NonSerialized] field is not copied: the copy gets a new one, as its initializer gives it in Unity.
                    if (f.IsNotSerialized)
                    {
                        f.SetValue(target, Activator.CreateInstance(f.FieldType));
                        continue;
                    }
                    if (f.DeclaringType == typeof(Transform) || f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)) continue;
                    object v = f.GetValue(target);
                    object copy = CopyValue(v, map, depth);
                    if (!ReferenceEquals(v, copy)) f.SetValue(target, copy);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (depth > 7) return v;
            Type t = v.GetType();
            if (v is Array a)
            {
                Array c = (Array)a.Clone();
                if (!t.GetElementType().IsValueType)
                {
                    for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                }
                return c;
            }
            // Unity does not copy a dictionary or set: the copy has the empty one its own field starts with.
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(t);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)v;
                IList c = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object e in src) c.Add(CopyValue(e, map, depth + 1));
                return c;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is Delegate) && t.Namespace?.StartsWith("System") != true)
            {
                object c = MemberwiseCopy.Invoke(v, null);
                CopyFields(c, map, depth + 1);
                return c;
            }
            return v;
        }

        private static readonly MethodInfo MemberwiseCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void HierarchyWake(GameObject root)
        {
            if (!Live(root)) return;
            List<Component> all = new List<Component>();
            CollectTree(root, all);
            foreach (Component c in all) Activate(c);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            // Runs at once up to the first yield, as in Unity.
            Advance(co);
            if (!co.m_Done) s_Coroutines.Add(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine == null) return;
            routine.m_Done = true;
            s_Coroutines.Remove(routine);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines) if (co.m_Owner == (object)owner) co.m_Done = true;
            s_Coroutines.RemoveAll(co => co.m_Owner == (object)owner);
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.activeInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                if (co.m_WaitFor != null && !co.m_WaitFor.m_Done) continue;
                float now = co.m_WaitRealtime ? Time.unscaledTime : Time.time;
                if (now < co.m_WaitUntil) continue;
                Advance(co);
            }
            s_Coroutines.RemoveAll(co => co.m_Done);
        }

        // Moves the coroutine on to its next yield: null waits a frame, WaitForSeconds(Realtime) waits that long,
        // a nested IEnumerator runs inside it, a Coroutine is waited for.
        private static void Advance(Coroutine co)
        {
            co.m_WaitUntil = 0f;
            co.m_WaitFor = null;
            while (co.m_Stack.Count > 0)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.m_Done = true;
                    return;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w)
                {
                    co.m_WaitRealtime = false;
                    co.m_WaitUntil = Time.time + w.m_Seconds;
                }
                else if (y is WaitForSecondsRealtime wr)
                {
                    co.m_WaitRealtime = true;
                    co.m_WaitUntil = Time.unscaledTime + wr.waitTime;
                }
                else if (y is Coroutine other)
                {
                    co.m_WaitFor = other;
                }
                // Any other yielded value, such as WaitForEndOfFrame or an AsyncOperation, waits a
                // single frame here. Unity waits for the end of the same frame, or until the
                // operation finishes.
                return;
            }
            co.m_Done = true;
        }

        // ---- Invoke / InvokeRepeating ----

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_Invokes.Add(new InvokeEntry { Target = target, Method = method, At = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            s_Invokes.RemoveAll(e => e.Target == (object)target && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.At > Time.time || !s_Invokes.Contains(e)) continue;
                if (e.Target.m_Destroyed)
                {
                    s_Invokes.Remove(e);
                    continue;
                }
                if (e.Repeat > 0f) e.At += e.Repeat;
                else s_Invokes.Remove(e);
                if (e.Target.isActiveAndEnabled || e.Repeat <= 0f) CallMessage(e.Target, e.Method);
            }
        }
    }
}
