/*
 * Keeps the player's weapon upgrade card counts per weapon and upgrade, and rolls new weapon and
 * consumable cards from percentage tables in a RarityData asset. Counts live in a static table
 * filled from a remote copy, a local JSON file or a zeroed reset. Each change is queued for
 * saving, and adds and removals also record an analytics event. Weapon rolls pick a weapon by
 * rarity, then an upgrade weighted toward those furthest from level 10, retrying until the pair
 * still needs cards. Max-out figures come from the upgrade controller's levels and per-level card
 * costs.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DeltaDNA;
using System.IO;
using BaseID = GameUtils.BaseID;
using EWeaponUpgrade = GameUtils.EWeaponUpgrade;
using EConsumable = GameUtils.EConsumable;

/// <summary>
/// The CardsController class handles the weapon and consumable rarity based on the data provided by the RarityData class.
/// It also rolls the weapons and consumables when the cards are spawned.
/// Based on the rarity of weapons the player gets the cards he can upgrade the weapon.
/// </summary>
public class CardsController : UnitySingleton<CardsController>
{
    public struct WeaponCard
    {
        public BaseID weaponID;
        public EWeaponUpgrade weaponUpgrade;
    }

    private RarityData rarityData;
    /// <summary>
    /// Static, so the counts are shared by every instance of this class and stay in place while the
    /// application runs.
    /// </summary>
    private static Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> weaponCards;

    public Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> WeaponCards
    {
        get { return weaponCards; }
        set { weaponCards = value; }
    }

    public override void Awake()
    {
        base.Awake();

        PopulateRarity();
    }

    public void SaveWeaponCards(DataController.SAVEPRIORITY priority)
    {
        DataController.Instance.SaveCardData(priority);
    }

    private void PopulateRarity()
    {
        rarityData = Resources.Load<RarityData>("Rarity/RarityData");
    }

    public void LoadWeaponCards(Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> remoteCards)
    {
        PopulateRarity();

        if (remoteCards == null)
        {
            Exception error = JsonUtils<Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>>>.Load("weaponcards1_21.json", out weaponCards, GameUtils.ELoadType.DynamicData);

            // Only a FileLoadException triggers a reset to zero counts. Any other error is not
            // handled here, and weaponCards keeps whatever Load assigned.
            if (error != null && error.GetType() == typeof(FileLoadException))
            {
                ResetWeaponCards();
            }
        }
        else
        {
            weaponCards = remoteCards;
        }
    }

    public void ResetWeaponCards()
    {
        PopulateRarity();

        weaponCards = new Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>>();

        for (int i = 0; i < (int)BaseID.SUPPORTCOUNT; i++)
        {
            BaseID weaponType = (BaseID)i;
            weaponCards[weaponType] = new Dictionary<EWeaponUpgrade, int>{
															{ EWeaponUpgrade.SPEED, 0 },
															{ EWeaponUpgrade.RELOAD, 0 },
															{ EWeaponUpgrade.REGEN, 0 },
															{ EWeaponUpgrade.AIR, 0 },
															{ EWeaponUpgrade.GROUND, 0 },
															{ EWeaponUpgrade.EXPLOSION_RADIUS, 0 },
															{ EWeaponUpgrade.VISIBILITY_RADIUS, 0 },
                                                            { EWeaponUpgrade.HEALTH, 0 },
														 };
        }

        SaveWeaponCards(DataController.SAVEPRIORITY.QUEUE);
    }

    public BaseID RollWeaponRarity()
    {
        BaseID type = BaseID.ARTILLERY;
        // This is a cumulative pick. With weapon rarities of 50, 30 and 20 percent and a roll of
        // 0.65, the running total reaches 0.5 and then 0.8, so index 1 is chosen. If the roll is
        // never below the total, as with a roll of exactly 1 or percentages summing under 100,
        // ARTILLERY is returned.
        float random = UnityEngine.Random.Range(0.0f, 1f);
        float currentProbability = 0.0f;

        for (int chance = 0; chance < (int)BaseID.SUPPORTCOUNT; chance++)
        {
            currentProbability += rarityData.weaponCardsRarities[chance] / 100.0f;

            if (random < currentProbability)
            {
                type = (BaseID)chance;
                break;
            }
        }

        return type;
    }

    public EWeaponUpgrade RollWeaponUpgradeRarity(BaseID weaponID)
    {
        int sumOfLevels = 0;
        int minOfLevels = 10;
        List<int> levelChancesToGetUpgrade = new List<int>();

        for (int i = 0; i < (int)EWeaponUpgrade.COUNT; i++)
        {
            EWeaponUpgrade upgrade = (EWeaponUpgrade)i;
            // An upgrade's weight is its distance from level 10, further cut by the levels its
            // held cards would already buy, so nearly finished upgrades get less weight.
            int level = 10 - UpgradeController.Instance.GetWeaponUpgradeLevel(weaponID, upgrade);
            level -= CardsToLevel(weaponID, upgrade);
            levelChancesToGetUpgrade.Insert(i, level);
            sumOfLevels += level;

            if(level < minOfLevels)
            {
                minOfLevels = level;
            }
        }

        List<float> levelPercentages = new List<float>();

        for (int i = 0; i < (int)EWeaponUpgrade.COUNT; i++)
        {
            // Each share is the weight's excess over the smallest weight, normalized. For weights
            // 10, 8 and 6, the minimum is 6, the sum is 24 and the denominator is 24 - 18 = 6,
            // giving shares 0.667, 0.333 and 0. When all weights are equal, the denominator is 0
            // and the base rarity is used as the share instead.
            float weightAboveMinimum = levelChancesToGetUpgrade[i] - minOfLevels;
            float denominator = sumOfLevels - minOfLevels * levelChancesToGetUpgrade.Count;
            float percentageOfCardsLevel = denominator > 0 ? weightAboveMinimum / denominator : rarityData.weaponUpgradeCardsRarities[i] / 100.0f;
            // The final chance averages the share with the base rarity. With rarities of 40, 30
            // and 30 percent, the example above gives 0.533, 0.317 and 0.15. The chances sum to 1
            // whenever the rarities sum to 100, because the shares either sum to 1 or equal the
            // rarities.
            levelPercentages.Insert(i, (rarityData.weaponUpgradeCardsRarities[i] / 100.0f + percentageOfCardsLevel) / 2);
        }

        // HEALTH is the result when the roll is not below the running total after every upgrade.
        EWeaponUpgrade upgradeType = EWeaponUpgrade.HEALTH;
        float random = UnityEngine.Random.Range(0.0f, 1f);
        float currentProbability = 0.0f;

        for (int chance = 0; chance < (int)EWeaponUpgrade.COUNT; chance++)
        {
            currentProbability += levelPercentages[chance];

            if (random < currentProbability)
            {
                upgradeType = (EWeaponUpgrade)chance;
                break;
            }
        }

        return upgradeType;
    }

    public EConsumable RollConsumableRarity()
    {
        // This uses the same cumulative pick as the weapon roll, over the consumable rarities;
        // Reload is the fallback.
        EConsumable card = EConsumable.Reload;
        float random = UnityEngine.Random.Range(0.0f, 1f);
        float currentProbability = 0.0f;

        for (int chance = 0; chance < (int)EConsumable.TotalCount; chance++)
        {
            currentProbability += rarityData.consumableCardsRarities[chance] / 100.0f;

            if (random < currentProbability)
            {
                card = (EConsumable)chance;
                break;
            }
        }

        return card;
    }

    private int CardsToLevel(GameUtils.BaseID weaponID, GameUtils.EWeaponUpgrade upgrade)
    {
        int levelIncreases = 0;
        int cardsNeeded = 0;

        // Counts how many levels the held cards cover, where the step from level i to i + 1 costs
        // i + 1 cards, stopping at level 10. At level 2 with 8 cards, 3 cards buy level 3 and 4
        // more buy level 4 (7 used). The next step costs 5 and is not covered, so 2 is returned.
        if (weaponCards[weaponID][upgrade] > 0)
        {
            int level = UpgradeController.Instance.GetWeaponUpgradeLevel(weaponID, upgrade);

            for (int i = level; i < 10; i++)
            {
                if (weaponCards[weaponID][upgrade] - cardsNeeded >= (i + 1))
                {
                    cardsNeeded += (i + 1);
                    levelIncreases++;
                }
                else
                {
                    break;
                }
            }
        }

        return levelIncreases;
    }

    public void ResetCards()
    {
        ResetWeaponCards();
        SaveWeaponCards(DataController.SAVEPRIORITY.QUEUE);
    }

    public bool HasAmountOfWeaponCards(BaseID weaponID, EWeaponUpgrade weaponUpgrade, int amount)
    {
        return (weaponCards[weaponID][weaponUpgrade] >= amount);
    }

    public int GetWeaponCards(BaseID weaponID, EWeaponUpgrade weaponUpgrade)
    {
        return weaponCards[weaponID][weaponUpgrade];
    }

    public void AddWeaponCard(BaseID weaponID, EWeaponUpgrade weaponUpgrade, int amount)
    {
        weaponCards[weaponID][weaponUpgrade] += amount;
        SaveWeaponCards(DataController.SAVEPRIORITY.QUEUE);
        GameEvent ge = new GameEvent("modifyWeaponCard")
            .AddParam("weaponType", weaponID)
            .AddParam("weaponUpgrade", weaponUpgrade)
            .AddParam("amount", amount)
            .AddParam("total", weaponCards[weaponID][weaponUpgrade]);
        DDNA.Instance.RecordEvent(ge);
    }

    public void RemoveWeaponCard(BaseID weaponID, EWeaponUpgrade weaponUpgrade, int amount)
    {
        // With too few cards nothing changes: there is no removal, no save and no event.
        if (weaponCards[weaponID][weaponUpgrade] >= amount)
        {
            weaponCards[weaponID][weaponUpgrade] -= amount;
            SaveWeaponCards(DataController.SAVEPRIORITY.QUEUE);
            GameEvent ge = new GameEvent("modifyWeaponCard")
                .AddParam("weaponType", weaponID)
                .AddParam("weaponUpgrade", weaponUpgrade)
                .AddParam("amount", amount)
                .AddParam("total", weaponCards[weaponID][weaponUpgrade]);
            DDNA.Instance.RecordEvent(ge);
        }
    }

    public List<WeaponCard> RollWeaponCards(int amount, BaseID[] specificWeapons, EWeaponUpgrade specificWeaponUpgrade = EWeaponUpgrade.COUNT)
    {
        List<WeaponCard> cards = new List<WeaponCard>();

        for (int i = 0; i < amount; i++)
        {
            // The remaining count spans every weapon and upgrade, not only specificWeapons. The
            // method therefore returns fewer cards than asked only when every upgrade is covered.
            if (GetAmountOfCardsRemaining() == 0)
                return cards;

            BaseID weaponID;
            EWeaponUpgrade weaponUpgrade = specificWeaponUpgrade;
            int tries = 0;

            do
            {
                if (specificWeapons == null || specificWeapons.Length == 0)
                {
                    weaponID = RollWeaponRarity();
                }
                else
                {
                    int index = UnityEngine.Random.Range(0, specificWeapons.Length);
                    weaponID = specificWeapons[index];
                }

                if (specificWeaponUpgrade == EWeaponUpgrade.COUNT)
                {
                    weaponUpgrade = RollWeaponUpgradeRarity(weaponID);
                }

                // Retrying stops once the rolled pair still needs cards. After 1000 tries the
                // warning is logged and the last rolled pair is awarded anyway.
                if (GetAmountOfCardsToMaxOut(weaponID, weaponUpgrade) > 0)
                    break;

                tries++;

                if (tries == 1000)
                {
                    UnityEngine.Debug.LogWarning("Something went wrong with rolling the weapon upgrades. " +
                        "There\'s a high possibility that the player tried to roll a weapon upgrade card when having full upgrades.");
                }
            }
            while (tries < 1000);

            WeaponCard card = new WeaponCard();
            card.weaponID = weaponID;
            card.weaponUpgrade = weaponUpgrade;
            // Each card is added at once, so every card in the batch queues its own save and
            // records its own analytics event.
            AddWeaponCard(card.weaponID, card.weaponUpgrade, 1);

            cards.Add(card);
        }

        return cards;
    }

    public List<EConsumable> RollConsumable()
    {
        List<EConsumable> cards = new List<EConsumable>();

        EConsumable card = RollConsumableRarity();
        cards.Add(card);

        // One consumable is rolled and credited per call, so the returned list holds a single
        // entry.
        ConsumableController.Instance.ModifyConsumableAmount(card, 1, DataController.SAVEPRIORITY.QUEUE);

        return cards;
    }

    private int GetAmountOfCardsRemaining()
    {
        int amountOfCards = 0;

        for (int i = 0; i < (int)BaseID.SUPPORTCOUNT; i++)
        {
            BaseID weaponID = (BaseID)i;

            for (int j = 0; j < (int)EWeaponUpgrade.COUNT; j++)
            {
                EWeaponUpgrade upgradeID = (EWeaponUpgrade)j;
                amountOfCards += GetAmountOfCardsToMaxOut(weaponID, upgradeID);
            }
        }

        return amountOfCards;
    }

    private int GetAmountOfCardsToMaxOut(BaseID weaponID, EWeaponUpgrade weaponUpgradeID)
    {
        int remainingCardsForMaxOut = 0;
        int currentWeaponLevel = UpgradeController.Instance.GetWeaponUpgradeLevel(weaponID, weaponUpgradeID);

        // Sums the per-level costs from the current level up to level 9, subtracts the held cards
        // and floors the result at 0. If levels 8 and 9 cost 9 and 10 cards and 12 cards are held,
        // 19 - 12 = 7 remain.
        for (int i = currentWeaponLevel; i < 10; i++)
        {
            remainingCardsForMaxOut += UpgradeController.Instance.GetAmountOfCardsPerLvl(i);
        }

        remainingCardsForMaxOut -= GetWeaponCards(weaponID, weaponUpgradeID);

        return Mathf.Max(remainingCardsForMaxOut, 0);
    }
}
