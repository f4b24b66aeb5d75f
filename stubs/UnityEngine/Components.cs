// Stand-in for the Unity engine (not available here; this is not the real engine): components
// (Transform, Animator, AudioSource, Renderer, Camera, Canvas, CanvasGroup).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public override string name { get { return go.name; } set { go.name = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return go.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    // Awake, OnEnable, Start, FixedUpdate, Update, OnDestroy and OnApplicationQuit are found by name
    // and called by EngineHost.
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    // Positions follow the parent (translation only); rotation and scale are kept per object.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Transform parent { get { return parentTransform; } set { SetParent(value); } }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            bool wasActive = go.activeInHierarchy;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            // When worldPositionStays is true, only the world position is kept here; Unity keeps
            // the world rotation and scale as well.
            if (worldPositionStays) position = world;
            if (go.inScene && !wasActive && go.activeInHierarchy && EngineHost.building == 0) EngineHost.Activate(go);
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        // A child by name, or a path "B/C" below this transform; inactive ones too.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// This rect always starts at 0,0, with sizeDelta as its size; in Unity the rect's corner
        /// is offset by the pivot.
        /// </summary>
        public Rect rect { get { return new Rect(0f, 0f, sizeDelta.x, sizeDelta.y); } }
    }

    // No animation controller: the state is the one set by Play or the layout's defaultState, and
    // its normalizedTime grows by deltaTime/length each frame while the object is active.
    public class Animator : Behaviour
    {
        [SerializeField] private string defaultState;
        [SerializeField] private float length = 1f;
        private string state;
        private float time;
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private readonly HashSet<string> triggers = new HashSet<string>();

        /// <summary>
        /// Bools and triggers are only stored and never read, so here they never change the state;
        /// in Unity they drive the controller's transitions.
        /// </summary>
        public void SetBool(string name, bool value) { bools[name] = value; }
        public void SetTrigger(string name) { triggers.Add(name); }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            state = stateName;
            time = normalizedTime;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(state ?? defaultState, time); }

        internal void Advance(float deltaTime) { time += deltaTime / length; }
    }

    public struct AnimatorStateInfo
    {
        private readonly string stateName;

        internal AnimatorStateInfo(string stateName, float normalizedTime)
        {
            this.stateName = stateName;
            this.normalizedTime = normalizedTime;
        }

        public float normalizedTime { get; }
        public bool IsName(string name) { return name == stateName; }
    }

    // No sound output: PlayOneShot prints the clip's name.
    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) Debug.LogError("PlayOneShot was called with a null AudioClip.");
            else Console.WriteLine("[sound] " + clip.name);
        }
    }

    public class Renderer : Component
    {
        private Material instance;
        public Material material { get { return instance ?? (instance = new Material()); } set { instance = value; } }
    }

    // Screen and world are one: ScreenToWorldPoint maps 1:1.
    public class Camera : Behaviour
    {
        /// <summary>
        /// This is one fixed Camera on no GameObject, never null; Unity returns the first enabled
        /// camera tagged MainCamera, or null.
        /// </summary>
        public static Camera main { get; } = new Camera();
        public Vector3 ScreenToWorldPoint(Vector3 position) { return position; }
    }

    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
