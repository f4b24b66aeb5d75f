/*
 * Decides each frame whether the battle is lost, using a table of base objects keyed by base ID
 * that bases enter and leave through the register calls. Update runs the check only when four
 * conditions hold: the singleton base update succeeds, the wave controller is unpaused, at least
 * one base has ever registered, and the initial wave has begun. A loss is reported to the wave
 * controller's failure call.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

/// <summary>
/// This class keeps track of the city and support bases during the battle.
/// The waves are failed once the city has been destroyed or all the support bases have been destroyed.
/// </summary>
public class BaseController : UnitySingleton<BaseController>
{
    private bool started = false;
    [SerializeField]
    private Dictionary<GameUtils.BaseID, GameObject> bases = new Dictionary<GameUtils.BaseID, GameObject>();

    public Dictionary<GameUtils.BaseID, GameObject> Bases
    {
        get { return bases; }
    }

    public void RegisterBase(GameUtils.BaseID baseID, GameObject baseObject)
    {
        bases.Add(baseID, baseObject);
        // Set on the first registration and never cleared, so an emptied table is still checked.
        // Add throws if the same ID is registered twice.
        started = true;
    }

    public void UnregisterBase(GameUtils.BaseID baseID)
    {
        bases.Remove(baseID);
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        if (WaveController.Instance.Paused)
        {
            return false;
        }

        if (!started)
        {
            return false;
        }

        if (!WaveController.Instance.InitWaveStarted)
        {
            return false;
        }

        CheckFailedWaves();

        return true;
    }

    private bool IsObjectiveFailed()
    {
        int supportBasesAlive = 0;
        bool cityIsAlive = false;

        for (int i = 0; i < bases.Count; i++)
        {
            GameObject baseObject = bases.ElementAt(i).Value;

            // A destroyed Unity object tests false here, so a destroyed base still in the table
            // counts as dead.
            if (baseObject)
            {
                BaseObject baseObjComponent = baseObject.GetComponent<BaseObject>();

                if (baseObjComponent.BaseID == GameUtils.BaseID.CITY)
                {
                    cityIsAlive = true;
                }

                if (baseObjComponent.BaseID < GameUtils.BaseID.SUPPORTCOUNT)
                {
                    supportBasesAlive++;
                }
            }
        }

        // The objective fails when no city is found or when no support base is alive.
        return (!cityIsAlive || supportBasesAlive == 0);
    }

    public void CheckFailedWaves()
    {
        if (IsObjectiveFailed())
        {
            WaveController.Instance.FailedWaves();
        }
    }
}
