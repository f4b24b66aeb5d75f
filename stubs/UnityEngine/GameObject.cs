// Stand-in for the Unity engine (not available here; this is not the real engine): GameObject,
// with activation, components and the children searches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool inScene;   // false for a prefab asset loaded from Resources
        internal bool keepOnLoad;         // DontDestroyOnLoad
        internal bool active = true;
        internal LayoutNode source;       // the layout line it was built from (Instantiate rebuilds it)


        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            components.Add(new RectTransform { go = this });
            if (inScene) EngineHost.objects.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && (transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy); }
        }

        // Made active for the first time, its components wake (Awake); each activation calls OnEnable.
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (inScene && !wasActive && activeInHierarchy && EngineHost.building == 0) EngineHost.Activate(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.go = this;
            components.Add(component);
            if (inScene && EngineHost.building == 0 && activeInHierarchy) EngineHost.Wake(component);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        // Searches this object whatever its state, and skips descendants that are themselves inactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                if (includeInactive || child.gameObject.active) child.gameObject.Collect(found, includeInactive);
        }

        // Active objects only; a path "A/B/C" walks names from a root.
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (GameObject go in EngineHost.objects)
            {
                if (go.name != parts[0] || (parts.Length > 1 && go.transform.parentTransform != null)) continue;
                Transform found = parts.Length > 1 ? go.transform.Find(parts[1]) : go.transform;
                if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
            }
            return null;
        }
    }
}
