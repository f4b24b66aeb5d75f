// Stand-in for the Unity engine's player loop (not available here; this is not the real engine).
// EngineHost exists only in this stand-in: the host program and the tests run frames and pass
// input through it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();   // live scene objects, creation order
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static int building;        // > 0 while a scene or a prefab copy is being built: Awake waits
        internal static bool inFrame, loading;
        internal static string sceneName = "", pendingScene;
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // One frame: Start (once), FixedUpdate, Update, animators, destroys, a pending scene load,
        // then the one-frame input is cleared.
        public static void RunFrame()
        {
            inFrame = true;
            foreach (Behaviour b in Behaviours())
                if (Runs(b) && b is MonoBehaviour m && !m.started)
                {
                    m.started = true;
                    Call(m, "Start");
                }
            foreach (Behaviour b in Behaviours()) if (Runs(b) && b is MonoBehaviour m && m.started) Call(m, "FixedUpdate");
            foreach (Behaviour b in Behaviours()) if (Runs(b) && b is MonoBehaviour m && m.started) Call(m, "Update");
            foreach (Behaviour b in Behaviours()) if (Runs(b) && b is Animator animator) animator.Advance(Time.deltaTime);
            FlushDestroys();
            inFrame = false;
            if (pendingScene != null)
            {
                string next = pendingScene;
                pendingScene = null;
                LoadScene(next);
            }
            Input.pointerDown = false;
            Input.keysDown.Clear();
        }

        // A touch / mouse press at that screen position for the next frame only.
        public static void SetPointer(Vector3 screenPos)
        {
            Input.mousePosition = screenPos;
            Input.pointerDown = true;
        }

        // The key is down for the next frame only.
        public static void PressKey(KeyCode key) { Input.keysDown.Add(key); }

        public static void Quit()
        {
            foreach (Behaviour b in Behaviours()) if (b.gameObject.activeInHierarchy) Call(b, "OnApplicationQuit");
        }

        // Destroys every root not kept by DontDestroyOnLoad, builds Scenes/<name>.layout, then wakes
        // its active objects. Destroys asked for during a load outside a frame happen at its end.
        internal static void LoadScene(string name)
        {
            loading = true;
            FlushDestroys();
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            sceneName = name;
            List<GameObject> roots = Layout.BuildScene(name);
            foreach (GameObject root in roots) if (root.activeInHierarchy) Activate(root);
            loading = false;
            if (!inFrame) FlushDestroys();
        }

        private static List<Behaviour> Behaviours()
        {
            return objects.ToArray().SelectMany(go => go.components.ToArray()).OfType<Behaviour>().ToList();
        }

        private static bool Runs(Behaviour b) { return !b.destroyed && b.enabled && b.gameObject.activeInHierarchy; }

        // Awake (once) and OnEnable for the components of the active objects under root.
        internal static void Activate(GameObject root)
        {
            var found = new List<Component>();
            Gather(root, found);
            foreach (Component c in found)
                if (!c.destroyed && c.gameObject.activeInHierarchy)
                {
                    if (!c.awoken)
                    {
                        c.awoken = true;
                        Call(c, "Awake");
                    }
                    if (c is Behaviour b && b.enabled) Call(c, "OnEnable");
                }
        }

        private static void Gather(GameObject go, List<Component> found)
        {
            found.AddRange(go.components);
            foreach (Transform child in go.transform.children) if (child.gameObject.active) Gather(child.gameObject, found);
        }

        internal static void Wake(Component c)
        {
            c.awoken = true;
            Call(c, "Awake");
            if (c is Behaviour b && b.enabled) Call(c, "OnEnable");
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        // OnDestroy on components that woke, children destroyed too; afterwards they equal null.
        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) if (c.awoken) Call(c, "OnDestroy");
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components) c.destroyed = true;
                objects.Remove(go);
                if (go.transform.parentTransform != null) go.transform.parentTransform.children.Remove(go.transform);
            }
            else if (o is Component component)
            {
                if (component.awoken) Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            o.destroyed = true;
        }

        // The most derived method of that name without parameters, public or private, any return
        // type. As in Unity, an exception is printed and the frame goes on.
        private static void Call(Component c, string name)
        {
            if (!methods.TryGetValue((c.GetType(), name), out MethodInfo method))
            {
                for (Type t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(c.GetType(), name)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[exception] " + e.InnerException);
            }
        }
    }
}
