/*
 * Holds the player's credits and gold in one static record and changes them through two modify
 * methods. Each change records an analytics event, saves through DataController and refreshes the
 * menu text. FixedUpdate waits until DataController reports currency data as loaded. Then, in the
 * menu scene, it finds the currency panel once and rewrites both labels every tick. LoadCurrencies
 * or ResetCurrencies must fill the record before any modify or check call, since those read it
 * directly.
 */
using DeltaDNA;
using System;
using UnityEngine;
using UnityEngine.UI;

public class CurrencyController : UnitySingleton<CurrencyController>
{
    /**
	 * Vars
	 */
    [System.Serializable]
    public class CurrencyData
    {
        public int credits;
        public int gold;
        /// <summary>
        /// Running total of credits removed through negative amounts; it only grows, and it drives
        /// the investor achievement check.
        /// </summary>
        public int creditsSpent;

        public CurrencyData()
        {
            credits = 0;
            gold = 0;
            creditsSpent = 0;
        }
        /// <summary>
        /// Copies field by field, so the new record can change without touching the source.
        /// </summary>
        public CurrencyData(CurrencyData copy)
        {
            this.credits = copy.credits;
            this.gold = copy.gold;
            this.creditsSpent = copy.creditsSpent;
        }
    }

    private static bool isInitialized;
    private static bool loaded;
    private static bool setup;

    /// <summary>
    /// The field is static, so every controller instance and the Currency property read and write
    /// the same record.
    /// </summary>
    [SerializeField]
    private static CurrencyData currencyData;
    public CurrencyData Currency
    {
        get { return currencyData; }
        set { currencyData = value; }
    }

    //UI
    private Text creditsText;
    private Text goldText;
    private Button debugMaxCurrencyButton;

    /**
	 * Unity Functions
	 */
    public override void Awake()
    {
        base.Awake();

        if (!isInitialized)
        {
            GameObject.DontDestroyOnLoad(gameObject);
            isInitialized = true;
        }

        // Cleared on every Awake so the next menu visit looks the UI up again; the flag is static
        // and shared across instances.
        setup = false;
    }

    public override bool FixedUpdate()
    {
        if (!base.FixedUpdate())
        {
            return false;
        }

        // Latches once: after the data controller first reports currency data loaded, loaded stays
        // true and this check no longer changes it.
        if (UnitySingleton<DataController>.Instance.CurrencyDataLoaded && !loaded)
        {
            loaded = true;
        }

        if (!loaded)
        {
            return false;
        }

        if (UnitySingleton<FlowStateController>.Instance.IsInMenuScene())
        {
            if (!setup)
            {
                //Setup UI
                setup = true;
                // The lookup runs only on the first menu tick after Awake, finding the panel and
                // its children by name; the debug button is hidden straight away.
                GameObject panel = GameObject.Find("prefab_CurrencyPanel");
                creditsText = GameUtils.GetChildGameObject(panel, "CreditsText", true).GetComponent<Text>();
                goldText = GameUtils.GetChildGameObject(panel, "GoldText", true).GetComponent<Text>();
                debugMaxCurrencyButton = GameUtils.GetChildGameObject(panel, "BtnDebugMaxCurrency", true).GetComponent<Button>();
                debugMaxCurrencyButton.gameObject.SetActive(false);
            }

            // Labels are rewritten on every fixed tick in the menu, so changes made elsewhere show
            // without an explicit refresh call.
            RefreshCreditsUI();
            RefreshGoldUI();
        }

        return true;
    }

    /**
	 * Functions
	 */
    private void RefreshCreditsUI()
    {
        // Until the menu setup has run, the label reference is null, and Unity's bool conversion
        // skips the write.
        if (creditsText)
        {
            creditsText.text = currencyData.credits.ToString();
        }
    }

    private void RefreshGoldUI()
    {
        if (goldText)
        {
            goldText.text = currencyData.gold.ToString();
        }
    }

    public void ModifyCreditsAmount(int amount, GameUtils.CreditsSource source, DataController.SAVEPRIORITY priority)
    {
        currencyData.credits = currencyData.credits + amount;
        // A negative amount is a spend: with 1000 credits and amount -250, credits become 750 and
        // creditsSpent grows by 250.
        if (amount < 0)
        {
            currencyData.creditsSpent += -amount;
            // Reported on every spend once the total reaches 100000 while signed in, not only the
            // first time.
            if(GooglePlayGames.PlayGamesPlatform.Instance.IsAuthenticated() && currencyData.creditsSpent >= 100000) {
                Social.ReportProgress("INVESTOR_ACHIEVEMENT_ID", 100.0d, (success) =>
                {
                    Debug.Log("Unlocked Investor Achievement");
                });
            }
        }
       

        // Debug changes still save and refresh but send no analytics event; total is read after
        // the update, so it is the new balance.
        if (source != GameUtils.CreditsSource.Debug)
        {
            GameEvent e = new GameEvent("modifyCredit")
                .AddParam("amount", amount)
                .AddParam("total", currencyData.credits)
                .AddParam("source", source);
            DDNA.Instance.RecordEvent(e);
        }
        
        // The save runs before the label refresh, at the priority the caller chose.
        SaveCurrencies(priority);

        RefreshCreditsUI();
    }

    public void ModifyGoldAmount(int amount, GameUtils.GoldSource source, DataController.SAVEPRIORITY priority)
    {
        // Unlike credits, gold spends are not tallied anywhere.
        currencyData.gold = currencyData.gold + amount;

        if(source != GameUtils.GoldSource.Debug)
        {
            GameEvent e = new GameEvent("modifyGold")
                .AddParam("amount", amount)
                .AddParam("total", currencyData.gold)
                .AddParam("source", source);
            DDNA.Instance.RecordEvent(e);
        }
        SaveCurrencies(priority);

        RefreshGoldUI();
    }

    public bool HasEnoughCurrency(int currencyNeeded, GameUtils.ECurrencyType currencyType)
    {
        int amount = 0;
        // A currency type with no case leaves amount at 0, so any positive need fails.
        switch (currencyType)
        {
            case GameUtils.ECurrencyType.Credit:
                amount = Currency.credits;
                break;
            case GameUtils.ECurrencyType.Gold:
                amount = Currency.gold;
                break;
        }
        // On failure the popup gets the shortfall: needing 500 while holding 320 shows 180.
        if (amount >= currencyNeeded)
        {
            return true;
        }
        else
        {
            //Show Popup informing how much more currency is needed
            UnitySingleton<MenuUIController>.Instance.ShowNotEnoughCurrencyPopup(currencyNeeded - amount, currencyType);
            return false;
        }
    }

    public void SaveCurrencies(DataController.SAVEPRIORITY priority)
    {
        UnitySingleton<DataController>.Instance.SaveCurrencyData(priority);
    }

    public void LoadCurrencies(CurrencyData remoteCurrency)
    {
        // With no remote data, the local JSON file is read. Only a FileLoadException leads to a
        // reset. Any other returned exception leaves currencyData as Load set it.
        if (remoteCurrency == null)
        {
            Exception exception = JsonUtils<CurrencyData>.Load("currency1_21.json", out currencyData, GameUtils.ELoadType.DynamicData);
            if (exception != null && exception.GetType() == typeof(System.IO.FileLoadException))
            {
                ResetCurrencies();
            }
        }
        else
        {
            // Remote data is used as given, replacing the local record outright.
            currencyData = remoteCurrency;
        }

    }

    public void ResetCurrencies()
    {
        currencyData = new CurrencyData();
        currencyData.credits = 0;
        currencyData.gold = 0;

        // The fresh zero record is saved with queue priority rather than instantly.
        SaveCurrencies(DataController.SAVEPRIORITY.QUEUE);
    }
}
