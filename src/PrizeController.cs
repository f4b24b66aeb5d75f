using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows what was won in the prize panel of the current scene (menu or battle), one line an item.
/// </summary>
public class PrizeController : UnitySingleton<PrizeController> {

    private bool closeButtonBound = false;

    /// <summary>
    /// One rolled reward: its data, and the cards and consumables its roll gave.
    /// </summary>
    public class RewardRollInfo {
        public RewardData rewardData;
        public List<CardsController.WeaponCard> upgradeCardsRollInfo;
        public List<GameUtils.EConsumable> consumablesRollInfo;

        public RewardRollInfo(RewardData rewardData) {
            this.rewardData = rewardData;
            upgradeCardsRollInfo = new List<CardsController.WeaponCard>();
            consumablesRollInfo = new List<GameUtils.EConsumable>();
        }
    }

    /// <summary>
    /// Example lines: "500 Credits", "Artillery Health", "Reload".
    /// </summary>
    public void InitOpenPrize(List<RewardRollInfo> rollInfos) {
        LocalizationManager localization = UnitySingleton<LocalizationManager>.Instance;
        List<string> lines = new List<string>();

        for(int i = 0; i < rollInfos.Count; i++) {
            RewardData rewardData = rollInfos[i].rewardData;
            // Credit and Gold rewards are named like the currency types.
            if(rewardData.rewardType != RewardData.ERewardType.Pack) {
                lines.Add(rewardData.currencyAmount + " " + localization.GetLocalizedString("CURRENCY_NAME_" + rewardData.rewardType));
            }

            foreach(CardsController.WeaponCard card in rollInfos[i].upgradeCardsRollInfo) {
                lines.Add(GameUtils.GetWeaponUpgradeLocalizedName(card.weaponID, card.weaponUpgrade));
            }

            foreach(GameUtils.EConsumable consumable in rollInfos[i].consumablesRollInfo) {
                lines.Add(localization.GetLocalizedString("CONSUMABLE_NAME_" + consumable));
            }
        }

        GameObject canvas = GameObject.Find(UnitySingleton<FlowStateController>.Instance.IsInMenuScene() ? "MenuUICanvas" : "BattleUICanvas");
        GameObject prizePanel = canvas.GetChildGameObject("PrizePanel", true);
        prizePanel.SetActive(true);
        prizePanel.GetChildGameObject("PrizeText").GetComponent<Text>().text = string.Join("\n", lines);

        // Bound once: this controller lives in one scene, and the button's other listeners (its sound) stay.
        if(!closeButtonBound) {
            closeButtonBound = true;
            prizePanel.GetChildGameObject("ClosePrizeButton").GetComponent<Button>().onClick.AddListener(() => prizePanel.SetActive(false));
        }

        UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.OpenPrize);
    }
}
