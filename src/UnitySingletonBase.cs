using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Non-generic part of the singletons, so one singleton can wait for another of any type.
/// Update and FixedUpdate report false for a discarded instance or while a registered dependency
/// is not ready yet; an instance becomes ready the first time its own check passes.
/// </summary>
public abstract class UnitySingletonBase : MonoBehaviour
{
    /// <summary>
    /// Shared by every singleton type; once set, Instance returns null.
    /// </summary>
    public static bool ApplicationIsQuitting = false;

    protected bool discarded = false;
    private bool ready = false;
    private List<UnitySingletonBase> dependencies = new List<UnitySingletonBase>();

    public void RegisterDependency(UnitySingletonBase dependency)
    {
        dependencies.Add(dependency);
    }

    public virtual bool Update()
    {
        return CheckReady();
    }

    public virtual bool FixedUpdate()
    {
        return CheckReady();
    }

    public virtual void OnApplicationQuit()
    {
        ApplicationIsQuitting = true;
    }

    private bool CheckReady()
    {
        if (discarded)
        {
            return false;
        }

        for (int i = 0; i < dependencies.Count; i++)
        {
            if (!dependencies[i].ready)
            {
                return false;
            }
        }

        ready = true;
        return true;
    }
}
