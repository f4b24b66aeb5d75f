/*
 * Runs the in-game pack store. Once the data controller reports everything loaded and the menu
 * scene is active, it loads pack assets from Resources, rescales the watch-ad rewards by campaign
 * progress, and wires each pack asset to the button of the same index under the menu canvas.
 * Clicks go through BuyPack, which branches on the pack's currency: credit and gold are deducted
 * locally, watch-ad waits for the advertisement callback, daily-free records the daily claim, and
 * cash hands the store id to the purchase controller, while RewardPackFromStore opens a gold-tab
 * pack matched by that id. OpenPacks rolls one reward per pack count through CollectReward, which
 * grants currency or cards, records an analytics transaction event and returns roll info for the
 * prize screen. FixedUpdate keeps the watch-ad and daily-free countdown labels current and fills
 * cash prices once the store is initialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using DeltaDNA;


using UnityEngine;
using UnityEngine.UI;

public class PackController : UnitySingleton<PackController> {

    /// <summary>
    /// Latches true the first time DataController reports AllLoaded, and nothing here clears it, so
    /// Update is not held back again if AllLoaded later turns false.
    /// </summary>
    private bool loaded = false;
    /// <summary>
    /// Set once the setup pass has run, whether or not the menu scene was found. Because it is
    /// public, setting it back to false makes Update run SetupScene again, which adds a second
    /// click listener to each button.
    /// </summary>
    [HideInInspector]
    public bool isSceneSetup = false;
    private readonly int PACK_WATCH_AD_PLACEHOLDER_AMOUNT = 3;
    private readonly int PACK_WEAPON_PLACEHOLDER_AMOUNT = 6;
    private readonly int PACK_STANDARD_PLACEHOLDER_AMOUNT = 4;
    private readonly int PACK_GOLD_PLACEHOLDER_AMOUNT = 4;
    private readonly int PACK_CREDIT_PLACEHOLDER_AMOUNT = 8;
    private readonly int PACK_CASH_PLACEHOLDER_AMOUNT = 8;

    [SerializeField]
    private PackData upgradeSupportPack;
    /// <summary>
    /// Looked up by the first entry of each pack's specificWeapons, so every element needs at least
    /// one weapon, and the first match for a weapon wins.
    /// </summary>
    [SerializeField]
    private PackData[] upgradeWeaponPacks;
    [SerializeField]
    private PackData freeUpgradeArtilleryPack;

    /// <summary>
    /// Filled by PopulatePacksData and sorted by packOrder. Index i here matches button i in
    /// packStandardBuyButtons and the child whose name ends in " (i)". It stays null outside the
    /// menu scene, which FixedUpdate checks before touching it.
    /// </summary>
    private PackData[] packsStandardData;
    private PackData[] packsGoldData;
    private PackData[] packsCreditData;
    /// <summary>
    /// Static pack waiting for an advertisement callback. BuyPack sets it and AdvertismentWatched
    /// clears it whatever the outcome.
    /// </summary>
    private static PackData advertismentPack;

    /// <summary>
    /// Guards UpdateCashPacks so store prices are written only on the first FixedUpdate after the
    /// purchase controller reports initialized.
    /// </summary>
    private bool isPricesInitialized = false;

    /// <summary>
    /// Reward-per-price of the first pack in the credit tab, used as the baseline for discount
    /// tags. It stays 0 until SetupCreditPacksTab runs.
    /// </summary>
    private float creditBaseRatio = 0f;
    private float goldBaseRatio = 0f;

    /// <summary>
    /// Static, so the opened-pack count is shared by every instance. It is set by LoadPackData, by
    /// ResetPackData or through the PackSave setter.
    /// </summary>
    [SerializeField]
    private static PackSaveData packSaveData;

    private GameObject menuCanvas;
    /// <summary>
    /// Parallel to the matching data arrays: button i belongs to pack i.
    /// </summary>
    private Button[] packStandardBuyButtons;
    private Button[] packGoldBuyButtons;
    private Button[] packCreditBuyButtons;
    /// <summary>
    /// Watch-ad pack rewards are a base plus a per-campaign increment, applied in
    /// AdjustWatchAdPacks. The support-card value is a flat amount with no per-campaign term.
    /// </summary>
    [SerializeField]
    private int watchAdPackCreditRewardBase = 5000;
    [SerializeField]
    private int watchAdPackCreditRewardPerCampaign = 2000;
    [SerializeField]
    private int watchAdPackGoldRewardBase = 25;
    [SerializeField]
    private int watchAdPackGoldRewardPerCampaign = 10;
    [SerializeField]
    private int watchAdPackUpgradeCardRewardBase = 2;
    [SerializeField]
    private int watchAdPackUpgradeCardRewardPerCampaign = 1;
    [SerializeField]
    private int watchAdPackSupportCardRewardBase = 3;

    public override void Awake() {
        base.Awake();

        RegisterDependency(UnitySingleton<CurrencyController>.Instance);
        RegisterDependency(UnitySingleton<CardsController>.Instance);
        RegisterDependency(UnitySingleton<LocalizationManager>.Instance);
        RegisterDependency(UnitySingleton<WeaponController>.Instance);
    }

    /// <summary>
    /// On each frame it returns false while the base update returns false or data is not yet
    /// loaded. Otherwise it runs the scene setup once and returns true.
    /// </summary>
    public override bool Update() {
        if(!base.Update()) {
            return false;
        }

        if(!CheckIfDataLoaded()) {
            return false;
        }

        if(!isSceneSetup) {
            SetupScene();
        }
            
        return true;
    }

    /// <summary>
    /// Returns the latched flag rather than AllLoaded itself, so once true it stays true.
    /// </summary>
    private bool CheckIfDataLoaded() {
        if(UnitySingleton<DataController>.Instance.AllLoaded && !loaded) {
            loaded = true;
        }

        return loaded;
    }

    /// <summary>
    /// Only the menu scene builds pack data and UI, but the flag is set either way. In other scenes
    /// the pack arrays stay null and setup is not retried.
    /// </summary>
    private void SetupScene() {
        if(UnitySingleton<FlowStateController>.Instance.IsInMenuScene()) {
            PopulatePacksData();
            SetupStoreMenuUI();
        }

        isSceneSetup = true;
    }

    /// <summary>
    /// menuCanvas must be found first because every tab looks up its children under it. The credit
    /// and gold tabs set their baseline ratio at index 0 inside their own loops, before
    /// SetupCurrencyPackUI reads it for the discount check.
    /// </summary>
    private void SetupStoreMenuUI() {
        menuCanvas = GameObject.Find("MenuUICanvas");

        SetupStandardPacksTab();
        SetupCreditPacksTab();
        SetupGoldPacksTab();
        SetupWeaponUpgradePackUI();
    }

    /// <summary>
    /// Finds the button for each standard pack by a child name built from its type and index. For
    /// example, a Bundles pack at index 2 is looked up as "prefab_StoreBundles (2)". Discount tags
    /// are not checked for this tab.
    /// </summary>
    private void SetupStandardPacksTab() {
        GameObject packStandardFolder = GameUtils.GetChildGameObject(menuCanvas, "StandardPacksFolder", true);

        packStandardBuyButtons = new Button[packsStandardData.Length];
        for(int i = 0; i < packsStandardData.Length; i++) {            
            packStandardBuyButtons[i] = GameUtils.GetChildGameObject(packStandardFolder, GetPackPrefabName(packsStandardData[i].packType) + " (" + i + ")", true).GetComponent<Button>();
            // Copy of i for the closure. Without it, every lambda would capture the one loop
            // variable, see its final value and index past the end of the array.
            int cachedIndex = i;
            packStandardBuyButtons[i].onClick.AddListener(() => StandardPackBuyButtonClicked(cachedIndex));
            SetupPackUI(packsStandardData[i], packStandardBuyButtons[i].gameObject, false);
        }
    }

    private void SetupCreditPacksTab() {
        GameObject packCreditFolder = GameUtils.GetChildGameObject(menuCanvas, "CreditPacksFolder", true);

        packCreditBuyButtons = new Button[packsCreditData.Length];
        for(int i = 0; i < packsCreditData.Length; i++) {
            // The first pack after sorting by packOrder sets the baseline. For example, 10000
            // credits for a price of 100 gives a ratio of 100, and a later pack that gives more
            // per unit gets a discount tag.
            if(i == 0) {
                creditBaseRatio = packsCreditData[i].packRewardData.currencyAmount/packsCreditData[i].packPrice;
            }

            packCreditBuyButtons[i] = GameUtils.GetChildGameObject(packCreditFolder, GetPackPrefabName(packsCreditData[i].packType) + " (" + i + ")", true).GetComponent<Button>();
            int cachedIndex = i;
            packCreditBuyButtons[i].onClick.AddListener(() => CreditPackBuyButtonClicked(cachedIndex));
            SetupPackUI(packsCreditData[i], packCreditBuyButtons[i].gameObject, true);
        }
    }

    private void SetupGoldPacksTab() {
        GameObject packGoldFolder = GameUtils.GetChildGameObject(menuCanvas, "GoldPacksFolder", true);
        
        packGoldBuyButtons = new Button[packsGoldData.Length];
        for(int i = 0; i < packsGoldData.Length; i++) {
            // Same baseline rule as the credit tab, using the first gold pack.
            if(i == 0) {
                goldBaseRatio = packsGoldData[i].packRewardData.currencyAmount/packsGoldData[i].packPrice;
            }

            packGoldBuyButtons[i] = GameUtils.GetChildGameObject(packGoldFolder, GetPackPrefabName(packsGoldData[i].packType) + " (" + i + ")", true).GetComponent<Button>();
            int cachedIndex = i;
            packGoldBuyButtons[i].onClick.AddListener(() => GoldPackBuyButtonClicked(cachedIndex));
            SetupPackUI(packsGoldData[i], packGoldBuyButtons[i].gameObject, true);
        }
    }

    /// <summary>
    /// Shows only the artillery upgrade pack. Its image and price come from the upgradeWeaponPacks
    /// entry whose first weapon is ARTILLERY; if none matches, the sprite is null and the price
    /// reads "0".
    /// </summary>
    private void SetupWeaponUpgradePackUI() {
        GameObject upgradePack = GameUtils.GetChildGameObject(menuCanvas, "UpgradePack", true);
        GameUtils.GetChildGameObject(upgradePack, "WeaponPackImage", false).GetComponent<Image>().sprite = GetWeaponPackImage(GameUtils.BaseID.ARTILLERY);
        GameUtils.GetChildGameObject(upgradePack, "TextCost", true).GetComponent<Text>().text = GetWeaponPackPrice(GameUtils.BaseID.ARTILLERY).ToString("0");
    }
    
    /// <summary>
    /// Maps a pack type to the prefab base name that button children are named after. Any type not
    /// listed yields the literal text "null".
    /// </summary>
    private string GetPackPrefabName(PackData.EPackType packType) {
        switch(packType) {
            case PackData.EPackType.Boosters: {
                return "prefab_StoreBoosters";
            }
            case PackData.EPackType.Bundles: {
                return "prefab_StoreBundles";
            }
            case PackData.EPackType.Credit: {
                return "prefab_StoreCredit";
            }
            case PackData.EPackType.Gold: {
                return "prefab_StoreGold";
            }
            case PackData.EPackType.Support: {
                return "prefab_StoreSupport";
            }
            case PackData.EPackType.Weapon: {
                return "prefab_StoreWeapon";
            }
        }

        return "null";
    }
    
    /// <summary>
    /// Dispatches by pack type. Credit and Gold packs show currency amounts and may get a discount
    /// tag; Bundles, Support and Weapon packs show card contents; Boosters get no UI setup.
    /// </summary>
    private void SetupPackUI(PackData packData, GameObject packBuyGO, bool checkDiscount = false) {
        switch(packData.packType) {
            case PackData.EPackType.Boosters: {
                break;
            }
            case PackData.EPackType.Bundles: {
                SetupCratePackUI(packData, packBuyGO);
                break;
            }
            case PackData.EPackType.Credit: {
                SetupCurrencyPackUI(packData, packBuyGO, checkDiscount);
                break;
            }
            case PackData.EPackType.Gold: {
                SetupCurrencyPackUI(packData, packBuyGO, checkDiscount);
                break;
            }
            case PackData.EPackType.Support: {
                SetupCratePackUI(packData, packBuyGO);
                break;
            }
            case PackData.EPackType.Weapon: {
                SetupCratePackUI(packData, packBuyGO);
                break;
            }
        }
    }

    /// <summary>
    /// Fills a card-pack button with its name, content lines, image, quantity and the price block
    /// for its currency. Totals multiply the per-pack amounts by packRewardAmount: 2 upgrade cards
    /// per pack with packRewardAmount 3 reads "6 " followed by UPGRADES_TEXT.
    /// </summary>
    private void SetupCratePackUI(PackData packData, GameObject packBuyGO) {
        GameUtils.GetChildGameObject(packBuyGO, "TextPackName", true).GetComponent<LocalizedText>().LocalizedTextID = packData.packNameID;

        LocalizedText contentText = GameUtils.GetChildGameObject(packBuyGO, "TextPackContent", true).GetComponent<LocalizedText>();

        // Starts empty so the newline below is added only when an upgrades line already exists and
        // a consumables line follows.
        contentText.LocalizedFullText = string.Empty;
        contentText.LocalizedFullText += packData.packRewardData.upgradeCardAmount <= 0 ? string.Empty : (packData.packRewardData.upgradeCardAmount * packData.packRewardAmount) + " " + LocalizationManager.UPGRADES_TEXT;

        if(contentText.LocalizedFullText != string.Empty && packData.packRewardData.consumableAmount > 0) {
            contentText.LocalizedFullText += "\n";
        }

        contentText.LocalizedFullText += packData.packRewardData.consumableAmount <= 0 ? string.Empty : (packData.packRewardData.consumableAmount * packData.packRewardAmount) + " " + LocalizationManager.CONSUMABLES_TEXT;
        
        GameUtils.GetChildGameObject(packBuyGO, "Cards", true).GetComponent<Image>().sprite = packData.packImage;
        GameUtils.GetChildGameObject(packBuyGO, "TextQty", true).GetComponent<Text>().text = "X" + packData.packRewardAmount;

        string currencySpent = string.Empty;
        if(packData.currencyType == GameUtils.ECurrencyType.Credit) {
            currencySpent = "PriceCredit";
        } else if(packData.currencyType == GameUtils.ECurrencyType.Gold) {
            currencySpent = "PriceGold";
        } else if(packData.currencyType == GameUtils.ECurrencyType.WatchAd) {
            currencySpent = "PriceWatchAd";
        } else if(packData.currencyType == GameUtils.ECurrencyType.DailyFree) {
            currencySpent = "PriceDailyFree";
        }

        // Price containers start hidden, and only the one for this pack's currency is switched on.
        GameObject priceContainer = GameUtils.GetChildGameObject(packBuyGO, currencySpent, true);
        priceContainer.SetActive(true);

        Text priceText = GameUtils.GetChildGameObject(priceContainer, "TextPrice", false).GetComponent<Text>();
        // Watch-ad and daily-free labels are set by localized ID, while paid packs show the raw
        // price number.
        if(packData.currencyType == GameUtils.ECurrencyType.WatchAd) {
            priceText.GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.WATCH_AD_TEXT;
        } else if(packData.currencyType == GameUtils.ECurrencyType.DailyFree) {
            priceText.GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.FREE_TEXT;
        } else {
            priceText.text = packData.packPrice.ToString();
        }

        // Weapon packs stay disabled until one of their weapons is unlocked; other pack types
        // return untouched.
        ManageWeaponPackInteractibility(packData, packBuyGO.GetComponent<Button>());
    }

    /// <summary>
    /// The cash price text comes from the purchase controller by store id. An empty or null price
    /// disables the button and shows the not-available text instead.
    /// </summary>
    private void SetCashButton(Button button, GameObject container, PackData packData)
    {
        var price = PurchaseController.Instance.GetProductPrice(packData.productData.storeIdInternal);
        if (!string.IsNullOrEmpty(price))
        {
            button.interactable = true;
        }
        else
        {
            price = LocalizationManager.Instance.GetLocalizedString(LocalizationManager.NOT_AVAILABLE_WATCH_AD_TEXT);
            button.interactable = false;
        }
        GameUtils.GetChildGameObject(container, "TextPrice", false).GetComponent<Text>().text = price;
    }

    /// <summary>
    /// Sets a currency pack's price block according to its currency, then shows the credit or gold
    /// reward icon and the reward amount.
    /// </summary>
    private void SetupCurrencyPackUI(PackData packData, GameObject packBuyGO, bool checkDiscount) {
        GameUtils.GetChildGameObject(packBuyGO, "TextPackName", true).GetComponent<LocalizedText>().LocalizedTextID = packData.packNameID;

        string currencySpent = string.Empty;
        if(packData.currencyType == GameUtils.ECurrencyType.WatchAd) {
            currencySpent = "PriceWatchAd";

            GameObject priceContainer = GameUtils.GetChildGameObject(packBuyGO, currencySpent, true);
            priceContainer.SetActive(true);
            GameUtils.GetChildGameObject(priceContainer, "TextPrice", false).GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.WATCH_AD_TEXT;

        } else if(packData.currencyType == GameUtils.ECurrencyType.DailyFree) {
            currencySpent = "PriceDailyFree";

            GameObject priceContainer = GameUtils.GetChildGameObject(packBuyGO, currencySpent, true);
            priceContainer.SetActive(true);
            GameUtils.GetChildGameObject(priceContainer, "TextPrice", false).GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.FREE_TEXT;

        } else if(packData.currencyType == GameUtils.ECurrencyType.Gold) {
            currencySpent = "PriceGold";

            GameObject priceContainer = GameUtils.GetChildGameObject(packBuyGO, currencySpent, true);
            priceContainer.SetActive(true);
            GameUtils.GetChildGameObject(priceContainer, "TextPrice", false).GetComponent<Text>().text = packData.packPrice.ToString();
        } else if(packData.currencyType == GameUtils.ECurrencyType.Cash) {
			currencySpent = "PriceMoney";

			GameObject priceContainer = GameUtils.GetChildGameObject(packBuyGO, currencySpent, true);
			priceContainer.SetActive(true);
		    // The cash price may still be empty here. UpdateCashPacks rewrites gold-tab cash
		    // prices once the purchase controller is initialized.
		    SetCashButton(packBuyGO.GetComponent<Button>(), priceContainer, packData);
        }

        if(packData.packRewardData.rewardType == RewardData.ERewardType.Credit) {
            GameUtils.GetChildGameObject(packBuyGO, "CreditIcon", true).SetActive(true);
        } else if(packData.packRewardData.rewardType == RewardData.ERewardType.Gold) {
            GameUtils.GetChildGameObject(packBuyGO, "GoldIcon", true).SetActive(true);
        }

        GameUtils.GetChildGameObject(packBuyGO, "TextQty", true).GetComponent<Text>().text = packData.packRewardData.currencyAmount.ToString();
        
        // Compares the pack's reward per price unit with the tab's baseline ratio from the first
        // pack. The tag appears only when the value is strictly greater, so the baseline pack
        // itself never shows one.
        if(checkDiscount) {
            if(packData.packRewardData.rewardType == RewardData.ERewardType.Credit) {
                float valuePack = packData.packRewardData.currencyAmount / packData.packPrice;
                if(valuePack > creditBaseRatio) {
                    GameObject discountTag = GameUtils.GetChildGameObject(packBuyGO, "Discount", true);
                    discountTag.SetActive(true);
                    float percentageDiff = (1f - valuePack / creditBaseRatio) * 100f;
                    // Rounds to the nearest multiple of 5: 23 becomes 25 and 22 becomes 20.
                    percentageDiff = Mathf.Round(percentageDiff / 5f) * 5f;
                    GameUtils.GetChildGameObject(discountTag, "TextDiscount", false).GetComponent<Text>().text = percentageDiff.ToString("0") + "%";
                }
            } else if(packData.packRewardData.rewardType == RewardData.ERewardType.Gold) {
                float valuePack = packData.packRewardData.currencyAmount / packData.packPrice;
                if(valuePack > goldBaseRatio) {
                    GameObject discountTag = GameUtils.GetChildGameObject(packBuyGO, "Discount", true);
                    discountTag.SetActive(true);
                    float percentageDiff = (1f - valuePack / goldBaseRatio) * 100f;
                    percentageDiff = Mathf.Round(percentageDiff / 5f) * 5f;
                    GameUtils.GetChildGameObject(discountTag, "TextDiscount", false).GetComponent<Text>().text = percentageDiff.ToString("0") + "%";
                }
            }
        }
    }

    /// <summary>
    /// Rechecks every standard pack against the currently unlocked weapons. It needs the arrays
    /// that SetupScene fills in the menu scene.
    /// </summary>
    public void RefreshWeaponPacksInteractibility() {
        for(int i = 0; i < packsStandardData.Length; i++) {
            ManageWeaponPackInteractibility(packsStandardData[i], packStandardBuyButtons[i]);
        }
    }

    private void ManageWeaponPackInteractibility(PackData packData, Button packBuyButton) {
        if(packData.packType != PackData.EPackType.Weapon) {
            return;
        }

        // The button is enabled when any one listed weapon is unlocked. An empty specificWeapons
        // list leaves it disabled.
        bool unlocked = false;
        for(int i = 0; i < packData.packRewardData.specificWeapons.Length; i++) {
            if(UnitySingleton<WeaponController>.Instance.UnlockedWeapons.Contains(packData.packRewardData.specificWeapons[i])) {
                unlocked = true;
                break;
            }
        }

        packBuyButton.interactable = unlocked;
    }

    /// <summary>
    /// Matches on the first weapon of each upgrade pack. The first match wins, and null means no
    /// pack covers the weapon.
    /// </summary>
    public Sprite GetWeaponPackImage(GameUtils.BaseID weaponID) {
        for(int i = 0; i < upgradeWeaponPacks.Length; i++) {
            if(upgradeWeaponPacks[i].packRewardData.specificWeapons[0] == weaponID) {
                return upgradeWeaponPacks[i].packImage;
            }
        }

        return null;
    }

    /// <summary>
    /// Same lookup as GetWeaponPackImage. It returns 0 when no pack matches, which
    /// SetupWeaponUpgradePackUI shows as "0".
    /// </summary>
    public float GetWeaponPackPrice(GameUtils.BaseID weaponID) {
        for(int i = 0; i < upgradeWeaponPacks.Length; i++) {
            if(upgradeWeaponPacks[i].packRewardData.specificWeapons[0] == weaponID) {
                return upgradeWeaponPacks[i].packPrice;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Fixed-step refresh of the time-based store state. It returns false until menu setup has
    /// filled the pack arrays and while data is not all loaded.
    /// </summary>
    public override bool FixedUpdate() {

        if(!base.FixedUpdate()) {
            return false;
        }

        if(packsStandardData == null) {
            return false;
        }

        if(!UnitySingleton<DataController>.Instance.AllLoaded) {
            return false;
        }

        UpdateWatchAdPacksInteractibility();
        UpdateDailyFreePacksInteractibility();

        // Runs at most once: cash prices are fetched from the store the first time it reports
        // initialized.
        if(UnitySingleton<PurchaseController>.Instance.IsInitialized() && !isPricesInitialized)
        {
            isPricesInitialized = true;
            UpdateCashPacks();
        }

        return true;
    }

    /// <summary>
    /// Each fixed step, a watch-ad standard pack's button is enabled when an ad is ready and its
    /// reward type is allowed. Otherwise the label shows the wait: "4 MIN" when at least a minute
    /// remains, "30 SEC" below that, and the not-available text once the seconds count reaches 0.
    /// </summary>
    private void UpdateWatchAdPacksInteractibility() {
        for(int i = 0; i < packsStandardData.Length; i++) {
            if(packsStandardData[i].currencyType == GameUtils.ECurrencyType.WatchAd) {
                RewardData.ERewardType rewardType = packsStandardData[i].packRewardData.rewardType;
                bool interactibility = UnitySingleton<AdvertismentController>.Instance.AdvertismentReady() && UnitySingleton<AdvertismentController>.Instance.CanWatchAdForRewardType(rewardType);

                packStandardBuyButtons[i].interactable = interactibility;
                GameObject watchAdObject = GameUtils.GetChildGameObject(packStandardBuyButtons[i].gameObject, "PriceWatchAd", true);
                Text watchAdText = GameUtils.GetChildGameObject(watchAdObject, "TextPrice", true).GetComponent<Text>();
                if(!interactibility) {
                    if(UnitySingleton<AdvertismentController>.Instance.TimeUntilAdCanBeWatched(rewardType, GameUtils.ETimeType.Minutes) < 1) {
                        if(UnitySingleton<AdvertismentController>.Instance.TimeUntilAdCanBeWatched(rewardType, GameUtils.ETimeType.Seconds) > 0) {
                            watchAdText.text = UnitySingleton<AdvertismentController>.Instance.TimeUntilAdCanBeWatched(rewardType, GameUtils.ETimeType.Seconds) + " SEC"; 
                        } else {
                            watchAdText.GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.NOT_AVAILABLE_WATCH_AD_TEXT;
                        }
                    } else {
                        watchAdText.text = UnitySingleton<AdvertismentController>.Instance.TimeUntilAdCanBeWatched(rewardType, GameUtils.ETimeType.Minutes) + " MIN"; 
                    }
                } else {
                    watchAdText.GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.WATCH_AD_TEXT;
                }
            }
        }
    }

    /// <summary>
    /// Same countdown pattern for daily-free packs, with an extra hours tier. A wait of one hour or
    /// more shows "5 H", then minutes, then seconds, and the not-available text when all three
    /// counts are below one.
    /// </summary>
    private void UpdateDailyFreePacksInteractibility() {
        for(int i = 0; i < packsStandardData.Length; i++) {
            if(packsStandardData[i].currencyType == GameUtils.ECurrencyType.DailyFree) {
                RewardData.ERewardType rewardType = packsStandardData[i].packRewardData.rewardType;
                bool interactibility = UnitySingleton<DailyController>.Instance.CanOpenDailyForRewardType(rewardType);

                packStandardBuyButtons[i].interactable = interactibility;
                GameObject dailyFreeObject = GameUtils.GetChildGameObject(packStandardBuyButtons[i].gameObject, "PriceDailyFree", true);
                Text dailyFreeText = GameUtils.GetChildGameObject(dailyFreeObject, "TextPrice", true).GetComponent<Text>();
                if(!interactibility) {
                    if(UnitySingleton<DailyController>.Instance.TimeUntilNextDaily(rewardType, GameUtils.ETimeType.Hours) < 1) {
                        if(UnitySingleton<DailyController>.Instance.TimeUntilNextDaily(rewardType, GameUtils.ETimeType.Minutes) < 1) {
                            if(UnitySingleton<DailyController>.Instance.TimeUntilNextDaily(rewardType, GameUtils.ETimeType.Seconds) > 0) {
                                dailyFreeText.text = UnitySingleton<DailyController>.Instance.TimeUntilNextDaily(rewardType, GameUtils.ETimeType.Seconds) + " SEC";
                            } else {
                                dailyFreeText.GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.NOT_AVAILABLE_WATCH_AD_TEXT;
                            }
                        } else {
                            dailyFreeText.text = UnitySingleton<DailyController>.Instance.TimeUntilNextDaily(rewardType, GameUtils.ETimeType.Minutes) + " MIN";
                        }
                    } else {
                        dailyFreeText.text = UnitySingleton<DailyController>.Instance.TimeUntilNextDaily(rewardType, GameUtils.ETimeType.Hours) + " H";
                    }
                } else {
                    dailyFreeText.GetComponent<LocalizedText>().LocalizedTextID = LocalizationManager.FREE_TEXT;
                }
            }
        }
    }
    /// <summary>
    /// Scans only the gold tab for cash-priced packs, using the shared index i to pair each pack
    /// with its button.
    /// </summary>
    private void UpdateCashPacks()
    {
        for (int i = 0; i < packsGoldData.Length; i++)
        {
            if (packsGoldData[i].currencyType == GameUtils.ECurrencyType.Cash)
            {
                var currencySpent = "PriceMoney";

                var priceContainer = GameUtils.GetChildGameObject(packGoldBuyButtons[i].gameObject, currencySpent, true);
                if (!priceContainer.activeSelf)
                {
                    priceContainer.SetActive(true);
                }

                SetCashButton(packGoldBuyButtons[i], priceContainer, packsGoldData[i]);
            }
        }
    }

    /// <summary>
    /// Callback handed to RequestAdvertisment. A finished ad with a pending pack opens that pack
    /// and reports the used reward type to the advertisement controller, while an unfinished ad
    /// grants nothing. The pending pack is cleared in every case, so a later callback cannot grant
    /// it twice.
    /// </summary>
    private void AdvertismentWatched(bool finished) {
        if(finished && advertismentPack != null) {
            OpenPacks(advertismentPack);
            UnitySingleton<AdvertismentController>.Instance.WatchedAd(advertismentPack.packRewardData.rewardType);
        }

        if(advertismentPack == null) {
            if(finished) {
                UnityEngine.Debug.LogError("Something went wrong, finished watching an add and no adverstimentPack set! " + finished);
            }
        }

        advertismentPack = null;
    }

    /// <summary>
    /// Goes through BuyPack, so the pack's own currency type decides whether anything is charged.
    /// </summary>
    public void ObtainFreeArtilleryPack() {
        BuyPack(freeUpgradeArtilleryPack);     
    }

    private void StandardPackBuyButtonClicked(int index) {
        BuyPack(packsStandardData[index]);
    }

    private void CreditPackBuyButtonClicked(int index) {
        BuyPack(packsCreditData[index]);
    }

    private void GoldPackBuyButtonClicked(int index) {
        BuyPack(packsGoldData[index]);
    }

    /// <summary>
    /// Buys the first upgrade pack whose first weapon matches. Nothing happens for an unmatched ID.
    /// </summary>
    public void WeaponPackBuyButtonClicked(GameUtils.BaseID weaponID) {
        for(int i = 0; i < upgradeWeaponPacks.Length; i++) {
            if(upgradeWeaponPacks[i].packRewardData.specificWeapons[0] == weaponID) {
                BuyPack(upgradeWeaponPacks[i]);
                break;
            }
        }
    }

    public void SupportPackBuyButtonClicked() {
        BuyPack(upgradeSupportPack);
    }

    /// <summary>
    /// Branches on currency type. Credit and gold are checked and deducted, with the price cast to
    /// int, before the pack opens; with too little currency nothing happens. Watch-ad stores the
    /// pack and opens it only from AdvertismentWatched. Cash only starts the store purchase here.
    /// </summary>
    private void BuyPack(PackData packData) {
        if(packData.currencyType == GameUtils.ECurrencyType.WatchAd) {
            advertismentPack = packData;
            UnitySingleton<AdvertismentController>.Instance.RequestAdvertisment(AdvertismentWatched, "DailyPackAd");
        } else if(packData.currencyType == GameUtils.ECurrencyType.DailyFree) {
            // The daily claim is recorded before the rewards are granted.
            UnitySingleton<DailyController>.Instance.OpenDailyPack(packData.packRewardData.rewardType);
            OpenPacks(packData);
        } else if(packData.currencyType == GameUtils.ECurrencyType.Cash)
        {
            UnitySingleton<PurchaseController>.Instance.BuyCashPack(packData.productData.storeIdInternal);
        }   else if(packData.currencyType == GameUtils.ECurrencyType.Credit) {
            if(UnitySingleton<CurrencyController>.Instance.HasEnoughCurrency((int) packData.packPrice, GameUtils.ECurrencyType.Credit)) {
                UnitySingleton<CurrencyController>.Instance.ModifyCreditsAmount((int) -packData.packPrice, GameUtils.CreditsSource.Credits2Pack, DataController.SAVEPRIORITY.QUEUE);
                OpenPacks(packData);
            }
        } else if(packData.currencyType == GameUtils.ECurrencyType.Gold) {
            if(UnitySingleton<CurrencyController>.Instance.HasEnoughCurrency((int) packData.packPrice, GameUtils.ECurrencyType.Gold)) {
                UnitySingleton<CurrencyController>.Instance.ModifyGoldAmount((int) -packData.packPrice, GameUtils.GoldSource.Gold2Pack, DataController.SAVEPRIORITY.QUEUE);
                OpenPacks(packData);
            }
        }
    }

    /// <summary>
    /// Finds the gold-tab pack whose store id equals packName and opens it with the purchase args
    /// for the analytics event. The comparison is case-sensitive, and an unknown name grants
    /// nothing.
    /// </summary>
    public void RewardPackFromStore(string packName, UnityEngine.Purchasing.PurchaseEventArgs args)
    {
        for(int i = 0; i < packsGoldData.Length; i++)
	    {
	        if(string.Compare(packsGoldData[i].productData.storeIdInternal, packName) == 0) {
                OpenPacks(packsGoldData[i],args);
		    return;
		    }
	    }
    }

    /// <summary>
    /// Rolls packRewardAmount rewards in one batch and counts each in the opened-pack total, then
    /// shows them together on the prize screen and saves. CollectReward gets showPrize false so the
    /// screen opens once for the whole batch. A count of 0 passes an empty list.
    /// </summary>
    private void OpenPacks(PackData packData,UnityEngine.Purchasing.PurchaseEventArgs args = null) {
        List<PrizeController.RewardRollInfo> allRollInfos = new List<PrizeController.RewardRollInfo>();
        for(int i = 0; i < packData.packRewardAmount; i++) {
            string storeId = string.Empty;
            // A pack without product data passes an empty store id, which keeps CollectReward off
            // the real-currency branch.
            if (packData.productData != null) { storeId = packData.productData.storeIdInternal; }
            allRollInfos.Add(CollectReward(packData.packRewardData, packData.currencyType, false, packData.packPrice, storeId, args));
            packSaveData.opendPacks++;
        }

        UnitySingleton<PrizeController>.Instance.InitOpenPrize(allRollInfos);

        SavePackData(DataController.SAVEPRIORITY.NORMAL);

        // With a signed-in Google Play Games user, reaching 20 opened packs reports the
        // achievement at 100 percent. Because the count keeps growing, this repeats on every later
        // open.
        if (GooglePlayGames.PlayGamesPlatform.Instance.IsAuthenticated())
        {
            if (packSaveData.opendPacks >= 20)
                Social.ReportProgress("SUPPLIER_ACHIEVEMENT_ID", 100.0, (bool success) =>
                {
                    Debug.Log("Unlocked Supplier Achievement");
                });
        }


    }

    /// <summary>
    /// Grants each challenge reward with price 0 and no store id, so none is saved at INSTANT
    /// priority. The caller gets the roll infos to display.
    /// </summary>
    public List<PrizeController.RewardRollInfo> CollectChallengeRewards(List<RewardData> rewardsData, GameUtils.ECurrencyType currencyType) {
        List<PrizeController.RewardRollInfo> allRollInfos = new List<PrizeController.RewardRollInfo>();
        for(int i = 0; i < rewardsData.Count; i++) {
            allRollInfos.Add(CollectReward(rewardsData[i], currencyType, false, 0,string.Empty));
        }

        return allRollInfos;
    }

    /// <summary>
    /// Grants one reward and records a "transaction" analytics event describing what was spent and
    /// what was received. Save priority is INSTANT only for a cash purchase with a store id, and
    /// QUEUE otherwise.
    /// </summary>
    public PrizeController.RewardRollInfo CollectReward(RewardData rewardData, GameUtils.ECurrencyType currencySpentType, bool showPrize,float price, string storeID, UnityEngine.Purchasing.PurchaseEventArgs args = null) {
        DataController.SAVEPRIORITY priority = DataController.SAVEPRIORITY.QUEUE;
        if (currencySpentType == GameUtils.ECurrencyType.Cash && !string.IsNullOrEmpty(storeID))
        {
            priority = DataController.SAVEPRIORITY.INSTANT;
        }

        var gameEvent = new GameEvent("transaction");
        gameEvent.AddParam("transactionName", "IAP - " + rewardData.name)
                    .AddParam("transactionType", "PURCHASE");

        // Real-money spend is logged in CAD cents, so a price of 2.5 becomes 250. The transaction
        // ID is added only when purchase args are present.
        if (currencySpentType == GameUtils.ECurrencyType.Cash && !string.IsNullOrEmpty(storeID))
        {

            if (args != null)
            {
                gameEvent.AddParam("transactionID", args.purchasedProduct.transactionID);
            }
            gameEvent.AddParam("productID", storeID);
            gameEvent.AddParam("productsSpent", new Product().SetRealCurrency("CAD", (int)(price * 100f)));

        }
        else if (currencySpentType == GameUtils.ECurrencyType.Credit)
        {
            gameEvent.AddParam("productsSpent", new Product().AddVirtualCurrency("Credit", "PREMIUM", (int)price));
        }
        else if (currencySpentType == GameUtils.ECurrencyType.Gold)
        {
            gameEvent.AddParam("productsSpent", new Product().AddVirtualCurrency("Gold", "PREMIUM", (int)price));
        }
        else
        {
            gameEvent.AddParam("productsSpent", new Product().AddItem(currencySpentType.ToString(), "PREMIUM", 1));
        }


        var productReceived = new Product();
        PrizeController.RewardRollInfo resultingRollInfo = new PrizeController.RewardRollInfo(rewardData);
        // Pack rewards roll one weapon card and one consumable per unit, asking for a single
        // result each time. An empty roll is skipped, so fewer items than upgradeCardAmount or
        // consumableAmount can be listed.
        if(rewardData.rewardType == RewardData.ERewardType.Pack) {
            for(int i = 0; i < rewardData.upgradeCardAmount; i++) {
                List<CardsController.WeaponCard> rolledWeapons = UnitySingleton<CardsController>.Instance.RollWeaponCards(1, rewardData.specificWeapons, rewardData.specificWeaponUpgrade);
                if(rolledWeapons.Count > 0) {
                    resultingRollInfo.upgradeCardsRollInfo.Add(rolledWeapons[0]);
                    productReceived.AddItem("WEAPONUPGRADE", rolledWeapons[0].weaponID.ToString() + "-" + rolledWeapons[0].weaponUpgrade.ToString(), 1);
                }
            }

            for(int i = 0; i < rewardData.consumableAmount; i++) {
                List<GameUtils.EConsumable> rolledConsumable = UnitySingleton<CardsController>.Instance.RollConsumable();
                if(rolledConsumable.Count > 0) {
                    resultingRollInfo.consumablesRollInfo.Add(rolledConsumable[0]);
                    productReceived.AddItem("CONSUMEABLE", rolledConsumable[0].ToString(), 1);
                }
            }
        } else if(rewardData.rewardType == RewardData.ERewardType.Credit) {
            // The credit source tag defaults to a pack purchase and switches for achievement and
            // star rewards.
            GameUtils.CreditsSource fromSource = GameUtils.CreditsSource.Pack2Credits;
            if(currencySpentType == GameUtils.ECurrencyType.Achievement) {
                fromSource = GameUtils.CreditsSource.AchievementReward;
            } else if(currencySpentType == GameUtils.ECurrencyType.StarReward) {
                fromSource = GameUtils.CreditsSource.ThreeStarReward;
            }

            UnitySingleton<CurrencyController>.Instance.ModifyCreditsAmount(rewardData.currencyAmount, fromSource, priority);
            productReceived.AddVirtualCurrency("Credit", "PREMIUM", rewardData.currencyAmount);
        } else if(rewardData.rewardType == RewardData.ERewardType.Gold) {
            GameUtils.GoldSource fromSource = GameUtils.GoldSource.Pack2Gold;
            if(currencySpentType == GameUtils.ECurrencyType.Achievement) {
                fromSource = GameUtils.GoldSource.AchievementReward;
            } else if(currencySpentType == GameUtils.ECurrencyType.StarReward) {
                fromSource = GameUtils.GoldSource.OneStarReward;
            }

            UnitySingleton<CurrencyController>.Instance.ModifyGoldAmount(rewardData.currencyAmount, fromSource, priority);
            productReceived.AddVirtualCurrency("Gold", "PREMIUM", rewardData.currencyAmount);
        }

        // Single-reward callers can open the prize screen here. Batch callers pass false and show
        // the list themselves.
        if(showPrize) {
            UnitySingleton<PrizeController>.Instance.InitOpenPrize(new List<PrizeController.RewardRollInfo>{resultingRollInfo});
        }

        gameEvent.AddParam("productsReceived", productReceived);
        Singleton<DDNA>.Instance.RecordEvent(gameEvent);

        return resultingRollInfo;
    }

    /// <summary>
    /// Loads each tab's assets from its Resources folder, sorted by packOrder, which fixes the
    /// index used in button names. The watch-ad rewards are then rebuilt on the loaded objects.
    /// </summary>
    private void PopulatePacksData() {
        packsStandardData = Resources.LoadAll<PackData>("Packs/Standard").OrderBy(ob => ob.packOrder).ToArray();
        packsCreditData = Resources.LoadAll<PackData>("Packs/Credit").OrderBy(ob => ob.packOrder).ToArray();
        packsGoldData = Resources.LoadAll<PackData>("Packs/Gold").OrderBy(ob => ob.packOrder).ToArray();

        AdjustWatchAdPacks();
    }

    /// <summary>
    /// Replaces the reward data of every watch-ad standard pack with a new instance scaled by
    /// campaign. The campaign is the progression index divided by 12, floored: index 25 gives 2.
    /// With the field defaults, a credit pack then pays 5000 + 2 × 2000 = 9000, a gold pack 25 + 2
    /// × 10 = 45, and a bundle 2 + 2 × 1 = 4 upgrade cards plus 3 consumables.
    /// </summary>
    private void AdjustWatchAdPacks() {
        int challengeProgression = UnitySingleton<ChallengeController>.Instance.GetChallengeProgressionIndex();
        int currCampaign = Mathf.FloorToInt(challengeProgression / 12f);

        for(int i = 0; i < packsStandardData.Length; i++) {
            if(packsStandardData[i].currencyType == GameUtils.ECurrencyType.WatchAd) {
                // Pack types other than Credit, Gold and Bundles keep this new RewardData with its
                // fields unset.
                RewardData rewardData = ScriptableObject.CreateInstance<RewardData>();
                switch(packsStandardData[i].packType) {
                    case PackData.EPackType.Credit: {
                        rewardData.rewardType = RewardData.ERewardType.Credit;
                        rewardData.currencyAmount = watchAdPackCreditRewardBase + (currCampaign * watchAdPackCreditRewardPerCampaign);
                        break;
                    }
                    case PackData.EPackType.Gold: {
                        rewardData.rewardType = RewardData.ERewardType.Gold;
                        rewardData.currencyAmount = watchAdPackGoldRewardBase + (currCampaign * watchAdPackGoldRewardPerCampaign);
                        break;
                    }
                    case PackData.EPackType.Bundles: {
                        rewardData.rewardType = RewardData.ERewardType.Pack;
                        rewardData.upgradeCardAmount = watchAdPackUpgradeCardRewardBase + (currCampaign * watchAdPackUpgradeCardRewardPerCampaign);
                        rewardData.consumableAmount = watchAdPackSupportCardRewardBase;
                        break;
                    }
                }
                
                // Writes into the loaded asset object, so the change is seen by everything holding
                // that PackData.
                packsStandardData[i].packRewardData = rewardData;
            }
        }
    }

    /// <summary>
    /// Delegates to DataController, which does the actual writing of the pack save.
    /// </summary>
    public void SavePackData(DataController.SAVEPRIORITY priority) {
        UnitySingleton<DataController>.Instance.SavePackData(priority);
    }

    /// <summary>
    /// A null remote copy loads the local JSON file. Only a FileLoadException resets to fresh data;
    /// other errors leave whatever the load wrote to packSaveData. A non-null remote copy is used
    /// as is, by reference.
    /// </summary>
    public void LoadPackData(PackSaveData remotePackData) {
        if (remotePackData == null)
        {
            Exception exception = JsonUtils<PackSaveData>.Load("packdata1_21.json", out packSaveData, GameUtils.ELoadType.DynamicData);
            if (exception != null && exception.GetType() == typeof(FileLoadException))
            {
                ResetPackData();
            }
        }
        else
        {
            packSaveData = remotePackData;
        }
    }

    public PackSaveData PackSave { get { return packSaveData; } set { packSaveData = value; } }

    /// <summary>
    /// Starts from a zero count and queues a save through DataController.
    /// </summary>
    public void ResetPackData() {
        packSaveData = new PackSaveData();
        packSaveData.opendPacks = 0;
        SavePackData(DataController.SAVEPRIORITY.QUEUE);
    }

    /// <summary>
    /// Serializable save record holding the opened-pack count; the copy constructor copies that
    /// count.
    /// </summary>
    [System.Serializable]
    public class PackSaveData {
        public int opendPacks;
        public PackSaveData() {
            opendPacks = 0;
        }
        public PackSaveData(PackSaveData copy) {
            opendPacks = copy.opendPacks;
        }
    }

    public PackData UpgradeSupportPack { get { return upgradeSupportPack; } }
}
