using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the player's consumable counts (saved) and runs the battle's consumable buttons: a click
/// uses one when the player has it, else offers to get more.
/// </summary>
public class ConsumableController : UnitySingleton<ConsumableController>
{
    public enum EConsumableTrigger
    {
        BUTTON,
        ADVERTISMENT,
        GOLD
    }

    private const int RESET_CONSUMABLE_AMOUNT = 1;

    // Following parameters are available from editor only
    [SerializeField]
    private float pulseDamage = 50f;

    [SerializeField]
    private float slowerFactor = 0.5f;

    [SerializeField]
    private float slowerDuration = 10f;
    // End editor only

    private static bool isInitialized = false;
    private static bool loaded = false;
    /// <summary>
    /// Cleared on every Awake; set once the battle scene's buttons are bound. It stays false in
    /// the menu.
    /// </summary>
    private static bool isSceneSetup = false;

    /// <summary>
    /// Amount per consumable, indexed by (int)GameUtils.EConsumable.
    /// </summary>
    private static int[] consumables;

    private Button[] consumableButtons;
    private Text[] amountTexts;

    public int[] Consumables
    {
        get { return consumables; }
        set { consumables = value; }
    }

    public bool IsSceneSetup
    {
        get { return isSceneSetup; }
    }

    public override void Awake()
    {
        base.Awake();

        if (!isInitialized)
        {
            DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }

        isSceneSetup = false;
    }

    public override bool FixedUpdate()
    {
        if (!base.FixedUpdate())
        {
            return false;
        }

        if (UnitySingleton<DataController>.Instance.AllLoaded && !loaded)
        {
            loaded = true;
        }

        if (!loaded)
        {
            return false;
        }

        if (!isSceneSetup && UnitySingleton<FlowStateController>.Instance.IsInBattleScene())
        {
            SetupConsumableButtons();
        }

        return true;
    }

    private void SetupConsumableButtons()
    {
        GameObject panel = GameUtils.GetChildGameObject(GameObject.Find("BattleUICanvas"), "ConsumablesPanel", true);

        consumableButtons = new Button[(int)GameUtils.EConsumable.TotalCount];
        amountTexts = new Text[(int)GameUtils.EConsumable.TotalCount];

        for (int i = 0; i < consumableButtons.Length; i++)
        {
            // The button index is the consumable's EConsumable value.
            int index = i;
            consumableButtons[i] = GameUtils.GetChildGameObject(panel, "ConsumableButton (" + i + ")", true).GetComponent<Button>();
            amountTexts[i] = GameUtils.GetChildGameObject(consumableButtons[i].gameObject, "AmountText", true).GetComponent<Text>();
            consumableButtons[i].onClick.AddListener(() => { ConsumableButtonClicked(index); });
        }

        isSceneSetup = true;
        RefreshAmountTexts();
    }

    private void ConsumableButtonClicked(int index)
    {
        if (consumables[index] > 0)
        {
            ActivateConsumable(index, false, EConsumableTrigger.BUTTON);
        }
        else
        {
            UnitySingleton<WaveController>.Instance.CheckGetMoreConsumables(index);
        }
    }

    private void RefreshAmountTexts()
    {
        // The texts exist only while the battle buttons are bound.
        if (!isSceneSetup)
        {
            return;
        }

        for (int i = 0; i < amountTexts.Length; i++)
        {
            amountTexts[i].text = consumables[i].ToString();
        }
    }

    public void SaveConsumables(DataController.SAVEPRIORITY priority)
    {
        UnitySingleton<DataController>.Instance.SaveConsumableData(priority);
    }

    /// <summary>
    /// A null remote loads the file; a missing file resets the counts.
    /// </summary>
    public void LoadConsumables(int[] remoteConsumables)
    {
        if (remoteConsumables == null)
        {
            Exception error = JsonUtils<int[]>.Load("consumables1_21.json", out consumables, GameUtils.ELoadType.DynamicData);

            if (error != null && error.GetType() == typeof(FileLoadException))
            {
                ResetConsumables();
            }
        }
        else
        {
            consumables = remoteConsumables;
        }
    }

    /// <summary>
    /// One of each consumable to start with.
    /// </summary>
    public void ResetConsumables()
    {
        consumables = new int[(int)GameUtils.EConsumable.TotalCount];

        for (int i = 0; i < consumables.Length; i++)
        {
            consumables[i] = RESET_CONSUMABLE_AMOUNT;
        }

        SaveConsumables(DataController.SAVEPRIORITY.QUEUE);
    }

    public void ModifyConsumableAmount(GameUtils.EConsumable consumable, int amount, DataController.SAVEPRIORITY priority)
    {
        consumables[(int)consumable] += amount;
        SaveConsumables(priority);
        RefreshAmountTexts();
    }

    /// <summary>
    /// Runs the consumable's effect. Unless free (an ad or gold paid for it), one is taken from
    /// the player's amount.
    /// </summary>
    public void ActivateConsumable(int index, bool free, EConsumableTrigger trigger)
    {
        GameUtils.EConsumable consumable = (GameUtils.EConsumable)index;

        if (!free)
        {
            ModifyConsumableAmount(consumable, -1, DataController.SAVEPRIORITY.QUEUE);
            // The building producing this consumable shows one less (the loot types share its order).
            UnitySingleton<BuildingController>.Instance.ConsumableConsumed((LootObject.ELootType)consumable);
        }

        switch (consumable)
        {
            case GameUtils.EConsumable.Reload:
                UnitySingleton<WeaponController>.Instance.PerformQuickFullAmmoRegen();
                break;
            case GameUtils.EConsumable.OhShit:
                // A damage no enemy survives.
                UnitySingleton<EnemyController>.Instance.DamageAllEnemies(float.MaxValue);
                break;
            case GameUtils.EConsumable.Pulse:
                UnitySingleton<EnemyController>.Instance.DamageAllEnemies(pulseDamage);
                break;
            case GameUtils.EConsumable.Slower:
                UnitySingleton<EnemyController>.Instance.SlowAllEnemies(slowerFactor, slowerDuration);
                break;
            case GameUtils.EConsumable.Repair:
                RepairBases();
                break;
        }
    }

    private void RepairBases()
    {
        foreach (GameObject baseObject in UnitySingleton<BaseController>.Instance.Bases.Values)
        {
            // Destroyed bases stay in the dictionary and test false.
            if (baseObject)
            {
                BaseObject baseObj = baseObject.GetComponent<BaseObject>();
                baseObj.Heal(baseObj.MaxHealth);
            }
        }
    }

    public void SetObjectToConsumableButtonPosition(int index, GameObject go)
    {
        go.transform.position = consumableButtons[index].transform.position;
    }
}
