using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A building placed by BuildingController on its marker: a base that produces a consumable. Its
/// production UI shows how many of that consumable the player holds, and hides at none.
/// </summary>
public class BuildingObject : BaseObject
{
    private int node;
    private GameUtils.EConsumable consumableProduction;
    private int productionAmount;

    public int Node
    {
        get { return node; }
        set { node = value; }
    }

    public GameUtils.EConsumable ConsumableProduction
    {
        get { return consumableProduction; }
    }

    public void InitBuildingData(BuildingData buildingData)
    {
        BaseID = buildingData.baseID;
        InitHealth(buildingData.maxHealth);
        consumableProduction = buildingData.consumableProduction;

        productionAmount = 0;
        ManageConsumableProductionUIVisibility(UnitySingleton<ConsumableController>.Instance.Consumables[(int) consumableProduction]);
    }

    /// <summary>
    /// Adds the amount (negative when one was consumed) to the shown production.
    /// </summary>
    public void ManageConsumableProductionUIVisibility(int amount)
    {
        productionAmount += amount;

        var productionUI = GameUtils.GetChildGameObject(gameObject, "ProductionUI", true);
        productionUI.SetActive(productionAmount > 0);
        GameUtils.GetChildGameObject(productionUI, "ProductionText", true).GetComponent<Text>().text
            = UnitySingleton<LocalizationManager>.Instance.GetLocalizedString("CONSUMABLE_NAME_" + consumableProduction) + " x" + productionAmount;
    }

    protected override void Die()
    {
        UnitySingleton<BuildingController>.Instance.UnregisterBuilding(BaseID);
        base.Die();
    }
}
