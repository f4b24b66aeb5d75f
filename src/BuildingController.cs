/*
 * Turns marker objects placed in the scene into live buildings once, and keeps those buildings in
 * active and inactive tables keyed by base ID. Awake loads the building data assets and collects
 * every marker. Update waits until the consumable controller reports the scene set up and every
 * marker's scaling has finished. It then spawns one building per marker, gives each its data and
 * node, and hides the marker. A consumed loot item is forwarded to the first active building that
 * produces the matching consumable.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// This class manages the creation of all buildings in the battle. Buildings are created at certain locations provided by BuildingPositionObject.
/// it also initialises the building currently actibe/inactive in the game.
/// </summary>
public class BuildingController : UnitySingleton<BuildingController> 
{
    private bool isInitialized;
    private BuildingData[] buildingsData;
    private List<BuildingPositionObject> buildingPositions;
    private Dictionary<GameUtils.BaseID, GameObject> activeBuildings;
    private Dictionary<GameUtils.BaseID, GameObject> inactiveBuildings;

    public Dictionary<GameUtils.BaseID, GameObject> ActiveBuildings
    {
        get { return activeBuildings; }
    }

    public override void Awake()
    {
        base.Awake();

        isInitialized = false;

        PopulateBuildingsData();

        activeBuildings = new Dictionary<GameUtils.BaseID, GameObject>();
        inactiveBuildings = new Dictionary<GameUtils.BaseID, GameObject>();
        buildingPositions = new List<BuildingPositionObject>();
        buildingPositions.AddRange(Object.FindObjectsOfType<BuildingPositionObject>());
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        if (!isInitialized)
        {
            // Both checks repeat each frame until they pass. The flag then stops the spawn from
            // running again; without it, the emptied marker list would pass the scale check
            // vacuously.
            if (ConsumableController.Instance.IsSceneSetup && AllBuildingPositionsScaled())
            {
                InitBuildings();
                isInitialized = true;
            }
        }

        return true;
    }

    private bool AllBuildingPositionsScaled()
    {
        for (int i = 0; i < buildingPositions.Count; i++)
        {
            if (!buildingPositions[i].GetComponent<ScaleObject>().IsScaled)
            {
                return false;
            }
        }

        return true;
    }

    private void InitBuildings()
    {
        GameObject allBuildings = GameObject.Find("Bases");

        // Each pass consumes the head of the list, so the list is empty afterwards. Each building
        // is named after its base ID in upper case and parented under the scene object named
        // "Bases".
        while (buildingPositions.Count > 0)
        {
            GameUtils.BaseID type = buildingPositions[0].BuildingType;
            GameObject go = GameObject.Instantiate(Resources.Load("BuildingPrefab"), buildingPositions[0].transform.position, Quaternion.identity) as GameObject;
            BuildingObject buildingObj = go.GetComponent<BuildingObject>();
            buildingObj.Node = buildingPositions[0].Node;
            go.name = type.ToString().ToUpper();
            go.transform.parent = allBuildings.transform;
            RegisterBuilding(type, go);

            buildingPositions[0].gameObject.SetActive(false);
            buildingPositions.RemoveAt(0);
        }
    }

    public void RegisterBuilding(GameUtils.BaseID baseID, GameObject building)
    {
        building.GetComponent<BuildingObject>().InitBuildingData(FindBuildingData(baseID));
        // Dictionary.Add throws if a building with this base ID is already active, so each base ID
        // may appear on only one marker. FindBuildingData returns null for an ID with no data
        // asset.
        activeBuildings.Add(baseID, building);
    }

    public void UnregisterBuilding(GameUtils.BaseID baseID)
    {
        // The indexer throws if the ID is not active, and Add throws if the ID was already moved
        // to the inactive table, so each building can be unregistered only once.
        inactiveBuildings.Add(baseID, activeBuildings[baseID]);
        activeBuildings.Remove(baseID);
    }

    public void ConsumableConsumed(LootObject.ELootType lootType)
    {
        GameUtils.EConsumable consumableType = ConvertLootTypeToConsumable(lootType);

        foreach (GameObject buildingGo in activeBuildings.Values)
        {
            BuildingObject buildingObj = buildingGo.GetComponent<BuildingObject>();

            if (buildingObj.ConsumableProduction == consumableType)
            {
                // Only the first matching building in enumeration order is updated, with -1; the
                // method then returns.
                buildingObj.ManageConsumableProductionUIVisibility(-1);
                return;
            }
        }
    }

    private GameUtils.EConsumable ConvertLootTypeToConsumable(LootObject.ELootType lootType)
    {
        switch (lootType)
        {
            case LootObject.ELootType.OhShit:
                return GameUtils.EConsumable.OhShit;
            case LootObject.ELootType.Pulse:
                return GameUtils.EConsumable.Pulse;
            case LootObject.ELootType.Reload:
                return GameUtils.EConsumable.Reload;
            case LootObject.ELootType.Slower:
                return GameUtils.EConsumable.Slower;
            default:
                // Any loot type not listed above maps to Repair.
                return GameUtils.EConsumable.Repair;
        }
    }

    void PopulateBuildingsData()
    {
        buildingsData = Resources.LoadAll<BuildingData>("Buildings");
    }

    private BuildingData FindBuildingData(GameUtils.BaseID baseID)
    {
        for (int i = 0; i < buildingsData.Length; i++)
        {
            if (baseID == buildingsData[i].baseID)
            {
                return buildingsData[i];
            }
        }

        return null;
    }
}
