using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu UI singleton: the not-enough-currency and unlocked-weapon popups, and the Play button,
/// the only way into a battle. The UI is bound once per menu scene load, once data is loaded.
/// </summary>
public class MenuUIController : UnitySingleton<MenuUIController> {

    private const string NOT_ENOUGH_CURRENCY_TEXT = "NOT_ENOUGH_CURRENCY_TEXT";
    private const string UNLOCKED_WEAPON_TEXT = "UNLOCKED_WEAPON_TEXT";

    private bool isSceneSetup = false;

    private GameObject notEnoughCurrencyPopup;
    private GameObject unlockedWeaponPopup;

    /// <summary>
    /// Cleared on every Awake so a newly loaded menu scene is bound again.
    /// </summary>
    public override void Awake() {
        base.Awake();

        isSceneSetup = false;
    }

    public override bool Update() {
        if(!base.Update()) {
            return false;
        }

        if(!UnitySingleton<DataController>.Instance.AllLoaded) {
            return false;
        }

        if(!isSceneSetup) {
            SetupScene();
        }

        return true;
    }

    private void SetupScene() {
        isSceneSetup = true;

        if(!UnitySingleton<FlowStateController>.Instance.IsInMenuScene()) {
            return;
        }

        GameObject menuCanvas = GameObject.Find("MenuUICanvas");

        notEnoughCurrencyPopup = SetupPopup(menuCanvas, "NotEnoughCurrencyPopup");
        unlockedWeaponPopup = SetupPopup(menuCanvas, "UnlockedWeaponPopup");

        menuCanvas.GetChildGameObject("PlayButton").GetComponent<Button>().onClick.AddListener(PlayButtonClicked);

        // The popups are bound first: this shows one for each weapon the progress newly unlocks.
        UnitySingleton<WeaponController>.Instance.UnlockWeaponByLevel(UnitySingleton<ChallengeController>.Instance.GetChallengeProgressionIndex());
        // The store was bound before this unlock, so a newly unlocked weapon's pack is enabled now.
        UnitySingleton<PackController>.Instance.RefreshWeaponPacksInteractibility();
    }

    /// <summary>
    /// The popup starts hidden; its close button hides it again.
    /// </summary>
    private GameObject SetupPopup(GameObject menuCanvas, string popupName) {
        GameObject popup = menuCanvas.GetChildGameObject(popupName, true);
        popup.GetChildGameObject("CloseButton", true).GetComponent<Button>().onClick.AddListener(() => popup.SetActive(false));
        return popup;
    }

    /// <summary>
    /// Example: 180 missing credits shows "You need 180 more Credits.".
    /// </summary>
    public void ShowNotEnoughCurrencyPopup(int missing, GameUtils.ECurrencyType type) {
        LocalizationManager localization = UnitySingleton<LocalizationManager>.Instance;
        string text = string.Format(localization.GetLocalizedString(NOT_ENOUGH_CURRENCY_TEXT), missing, localization.GetLocalizedString("CURRENCY_NAME_" + type));
        ShowPopup(notEnoughCurrencyPopup, text);
    }

    /// <summary>
    /// While the popup is open, each further unlock adds its line below the others.
    /// </summary>
    public void ShowUnlockedWeaponPopup(GameUtils.BaseID weaponID, int unlockLvl) {
        LocalizationManager localization = UnitySingleton<LocalizationManager>.Instance;
        string text = string.Format(localization.GetLocalizedString(UNLOCKED_WEAPON_TEXT), localization.GetLocalizedString("WEAPON_NAME_" + weaponID), unlockLvl);
        if(unlockedWeaponPopup.activeSelf) {
            text = unlockedWeaponPopup.GetChildGameObject("PopupText").GetComponent<Text>().text + "\n" + text;
        }
        ShowPopup(unlockedWeaponPopup, text);
    }

    private void ShowPopup(GameObject popup, string text) {
        popup.SetActive(true);
        popup.GetChildGameObject("PopupText").GetComponent<Text>().text = text;
    }

    private void PlayButtonClicked() {
        UnitySingleton<FlowStateController>.Instance.SetState(FlowStateController.FlowStates.Battle);
    }
}
