using UnityEngine;

/// <summary>
/// Keeps one live instance of T. Instance finds it in the scene, or creates it on a new
/// GameObject named after the type. A later instance (e.g. one in a reloaded scene) is discarded
/// and destroyed in its Awake.
/// </summary>
public class UnitySingleton<T> : UnitySingletonBase where T : UnitySingleton<T>
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (ApplicationIsQuitting)
            {
                return null;
            }

            if (instance == null)
            {
                instance = FindObjectOfType<T>();

                if (instance == null)
                {
                    instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
            }

            return instance;
        }
    }

    public virtual void Awake()
    {
        if (instance == null)
        {
            instance = (T)this;
        }
        else if (instance != this)
        {
            discarded = true;
            Destroy(this);
        }
    }

    public virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }
}
