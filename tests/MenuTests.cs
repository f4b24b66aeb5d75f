/*
 * Drives the main menu and checks what it shows, charges, grants and saves. MenuJobTests run the
 * host on a fresh save folder with a scripted list of clicks, shows and frame waits, then read the
 * host's printed text and the JSON files it saved. MenuCallTests and MenuRuleTests load the game
 * through InProcessGame, call the controller singletons reached through Instance, and read UI
 * objects and save files directly. MenuKit holds the shared paths and output parsers. Its Table
 * and ZeroProgress rebuild card and upgrade tables, which those controllers keep between tests, so
 * some tests call ZeroProgress again when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;
using Achievement = AchievementController.Achievement;
using BaseID = GameUtils.BaseID;
using EWeaponUpgrade = GameUtils.EWeaponUpgrade;
using Override = AchievementData.EAchievementOverride;

/// <summary>Paths, save files and card tables the menu tests share.</summary>
static class MenuKit
{
    /// <summary>
    /// Every path the tests click, show or find starts with this canvas root; the trailing slash
    /// lets a child name be appended directly.
    /// </summary>
    public const string Canvas = "MenuUICanvas/";
    /// <summary>
    /// Ends in a space so a slot index such as "(2)" completes the name. Job2 and Job3 show which
    /// pack is where: (0) is the daily pack, (1) the ad pack, (2) the credit bundle and (3) the
    /// gold bundle.
    /// </summary>
    public const string Std = Canvas + "StandardPacksFolder/prefab_StoreBundles ";

    // The host started on the menu, then the commands.
    public static string Menu(string folder, params string[] commands)
    {
        // The 60 frames run before any scripted command, so the first click comes after the menu
        // has had that many frames; the result is everything the host printed.
        return HostRun.Run(folder, new[] { "frames 60" }.Concat(commands).ToArray());
    }

    public static JToken Save(string folder, string file)
    {
        // Reads the named file from the folder the host saved into and parses it as JSON, so tests
        // can index fields such as ["credits"] or query them with SelectTokens.
        return JToken.Parse(HostRun.ReadSave(folder, file));
    }

    // The items of each prize panel shown, in order.
    public static string[][] Prizes(string output)
    {
        // A line "MenuUICanvas/PrizePanel/PrizeText: a | b" gives the array [a, b]: the text after
        // the first ": " is split on " | ". An empty result means no PrizeText line was printed.
        return Lines(output).Where(l => l.StartsWith(Canvas + "PrizePanel/PrizeText: "))
            .Select(l => l.Substring(l.IndexOf(": ") + 2).Split(" | ")).ToArray();
    }

    // The texts of each slot of a store folder: "text, text / next slot ...".
    public static string Slots(string output, string folder)
    {
        // Lines are grouped by their third path segment, the slot name after the canvas and the
        // folder, with groups kept in first-seen order. So
        // "MenuUICanvas/GoldPacksFolder/prefab_StoreGold (0)/<child>: Pile of gold" falls under
        // "prefab_StoreGold (0)". Texts within a slot are joined with ", " and slots with " / ".
        return string.Join(" / ", Lines(output).Where(l => l.StartsWith(Canvas + folder + "/"))
            .GroupBy(l => l.Split('/')[2]).Select(g => string.Join(", ", g.Select(l => l.Substring(l.IndexOf(": ") + 2)))));
    }

    /// <summary>
    /// Trimming drops the carriage return of a "\r\n" line end and any surrounding spaces, so the
    /// StartsWith checks and the extracted texts see only the printed text.
    /// </summary>
    static IEnumerable<string> Lines(string output) => output.Split('\n').Select(l => l.Trim());

    public static string TextAt(string path)
    {
        // GameObject.Find returns null when no active object has the path, so a wrong or hidden
        // path fails here with a NullReferenceException.
        return GameObject.Find(path).GetComponent<Text>().text;
    }

    public static Button ButtonAt(string path)
    {
        return GameObject.Find(path).GetComponent<Button>();
    }

    // A card or level table for every weapon and upgrade.
    public static Dictionary<BaseID, Dictionary<EWeaponUpgrade, int>> Table(Func<BaseID, EWeaponUpgrade, int> value)
    {
        // The casts walk the integers from 0 up to SUPPORTCOUNT and COUNT, exclusive. Only enum
        // values in those ranges get entries, and value is called once for each weapon and upgrade
        // pair.
        return Enumerable.Range(0, (int)BaseID.SUPPORTCOUNT).Select(w => (BaseID)w).ToDictionary(w => w,
            w => Enumerable.Range(0, (int)EWeaponUpgrade.COUNT).Select(u => (EWeaponUpgrade)u).ToDictionary(u => u, u => value(w, u)));
    }

    public static void ZeroProgress()
    {
        // Both loads take whole tables, so every weapon and upgrade ends at level 0 with 0 cards,
        // whatever an earlier test left in the controllers.
        UpgradeController.Instance.LoadUpgrades(Table((w, u) => 0));
        CardsController.Instance.LoadWeaponCards(Table((w, u) => 0));
    }

    /// <summary>
    /// Reads a save written by the game loaded through InProcessGame, not by the host.
    /// </summary>
    public static JToken InProcessSave(string file) => Save(InProcessGame.SaveFolder, file);
}

/// <summary>The menu jobs as a user drives them through the host.</summary>
public class MenuJobTests
{
    const string Canvas = MenuKit.Canvas;
    const string Std = MenuKit.Std;

    [Fact]
    public void Job2_ShortBalanceShowsTheMissingAmountAndTakesNothing()
    {
        // 1000 credits and 20 gold are below both bundles' prices, which Job3 lists as 2500
        // credits and 50 gold.
        string folder = HostRun.NewSaveFolder("currency1_21.json", "{\"credits\":1000,\"gold\":20,\"creditsSpent\":0}");
        string output = MenuKit.Menu(folder, "click " + Std + "(2)", "show " + Canvas + "NotEnoughCurrencyPopup",
            "click " + Std + "(3)", "frames 2", "show " + Canvas + "NotEnoughCurrencyPopup", "show " + Canvas + "prefab_CurrencyPanel");

        // The missing amount is price minus balance: 2500 - 1000 = 1500 credits for slot (2), and
        // 50 - 20 = 30 gold for slot (3).
        Assert.Contains("PopupText: Not enough currency: you need 1500 more Credits.", output);
        Assert.Contains("PopupText: Not enough currency: you need 30 more Gold.", output);
        Assert.Contains("CreditsText: 1000", output);
        Assert.Contains("GoldText: 20", output);
        // Nothing is charged or granted: the balances above are unchanged, no prize text is
        // printed, and the saved opened-pack count stays 0.
        Assert.Empty(MenuKit.Prizes(output));
        Assert.Equal(0, (int)MenuKit.Save(folder, "packdata1_21.json")["opendPacks"]);
    }

    [Fact]
    public void Job3_StoreTabsShowThePacksInOrderWithPricesAndDiscounts()
    {
        // "show MenuUICanvas" prints the whole canvas, which is what Slots reads. The two clicks
        // target a locked pack and a cash pack, and each only prints a "cannot click" line.
        string output = MenuKit.Menu(HostRun.NewSaveFolder(), "show MenuUICanvas",
            "click " + Canvas + "StandardPacksFolder/prefab_StoreWeapon (4)", "click " + Canvas + "GoldPacksFolder/prefab_StoreGold (0)");

        // Slots appear in canvas order, and each slot's texts appear in the order the host prints
        // them.
        Assert.Equal("Daily pack, 2 upgrades | 1 consumables, X1, Free / Ad pack, 2 upgrades | 3 consumables, X1, Watch ad / "
            + "Bundle, 3 upgrades | 2 consumables, X1, 2500 / Gold bundle, 9 upgrades | 6 consumables, X3, 50 / Laser pack, 4 upgrades, X1, 1500",
            MenuKit.Slots(output, "StandardPacksFolder"));
        // Discount against the tab's first pack: 120 vs 100 credits a gold = -20%; 110.2 vs 101 gold a cash unit = -9.1%, to -10%.
        Assert.Equal("Pile of credits, 1000, 10 / Crate of credits, 6000, 50, -20%", MenuKit.Slots(output, "CreditPacksFolder"));
        Assert.Equal("Pile of gold, 100, Not available / Chest of gold, 550, Not available, -10%", MenuKit.Slots(output, "GoldPacksFolder"));
        Assert.Contains(Canvas + "UpgradePack/TextCost: 1000", output);
        // Laser is locked on a new game; the cash packs have no store price.
        Assert.Contains("cannot click " + Canvas + "StandardPacksFolder/prefab_StoreWeapon (4)", output);
        Assert.Contains("cannot click " + Canvas + "GoldPacksFolder/prefab_StoreGold (0)", output);

        // Four cleared challenges unlock Laser at this start: its pack is bought, then is short of credits.
        string folder = HostRun.NewSaveFolder("challenges1_21.json", Newtonsoft.Json.JsonConvert.SerializeObject(BattleRuleTests.Cleared(4)),
            "currency1_21.json", "{\"credits\":1500,\"gold\":0,\"creditsSpent\":0}");
        string unlocked = MenuKit.Menu(folder, "show " + Canvas + "UnlockedWeaponPopup", "click " + Canvas + "StandardPacksFolder/prefab_StoreWeapon (4)",
            "frames 2", "click " + Canvas + "StandardPacksFolder/prefab_StoreWeapon (4)", "show " + Canvas + "NotEnoughCurrencyPopup");
        // The popup lists each weapon the cleared challenges unlocked, in level order, joined by "
        // | " in the host output.
        Assert.Contains("PopupText: Flak unlocked at level 1! | Missile unlocked at level 2! | Laser unlocked at level 4!", unlocked);
        // 1500 - 1500 = 0 credits remain after the first purchase, so the second click, two frames
        // later, reports the full 1500 as missing.
        Assert.Equal(0, (int)MenuKit.Save(folder, "currency1_21.json")["credits"]);
        Assert.Contains("PopupText: Not enough currency: you need 1500 more Credits.", unlocked);
        // No "cannot click" line means the laser pack stayed clickable for both clicks once it was
        // unlocked.
        Assert.DoesNotContain("cannot click", unlocked);
    }

    [Fact]
    public void Job4_BuyingWithCreditsAndGoldTakesThePriceAndOpensThePacks()
    {
        // 3000 credits, 60 gold and five zero consumable counts let each bundle be bought once,
        // with consumables counted from zero.
        string folder = HostRun.NewSaveFolder("currency1_21.json", "{\"credits\":3000,\"gold\":60,\"creditsSpent\":0}", "consumables1_21.json", "[0,0,0,0,0]");
        string output = MenuKit.Menu(folder, "click " + Std + "(2)", "show " + Canvas + "PrizePanel",
            "click " + Std + "(3)", "frames 2", "show " + Canvas + "PrizePanel", "show " + Canvas + "prefab_CurrencyPanel");

        // Bundle: 3 cards and 2 consumables; gold bundle: three of them.
        Assert.Equal(new[] { 5, 15 }, MenuKit.Prizes(output).Select(p => p.Length));
        // 3000 - 2500 = 500 credits and 60 - 50 = 10 gold remain; creditsSpent grows by the 2500
        // credits paid, and the gold paid is not added to it.
        Assert.Contains("CreditsText: 500", output);
        Assert.Contains("GoldText: 10", output);
        JToken currency = MenuKit.Save(folder, "currency1_21.json");
        Assert.Equal(new[] { 500, 10, 2500 }, new[] { (int)currency["credits"], (int)currency["gold"], (int)currency["creditsSpent"] });
        // The gold bundle's X3 counts as three opened packs: 1 + 3 = 4.
        Assert.Equal(4, (int)MenuKit.Save(folder, "packdata1_21.json")["opendPacks"]);
        // "$.*.*" selects every upgrade count under every weapon: 3 + 9 = 12 cards from the two
        // bundles' upgrades, and likewise 2 + 6 = 8 consumables below.
        Assert.Equal(12, MenuKit.Save(folder, "weaponcards1_21.json").SelectTokens("$.*.*").Sum(t => (int)t));
        Assert.Equal(8, MenuKit.Save(folder, "consumables1_21.json").Sum(t => (int)t));
    }

    [Fact]
    public void Job6_WatchAdPackPlaysTheAdGrantsAndCoolsDownOrIsOffWhenOffline()
    {
        string folder = HostRun.NewSaveFolder();
        string output = MenuKit.Menu(folder, "click " + Std + "(1)", "frames 2", "show " + Canvas + "PrizePanel",
            "show " + Std + "(1)", "click " + Std + "(1)");

        Assert.Contains("Rewarded Ad opened its ad.", output);
        // The prize panel was printed once, with 2 upgrades + 3 consumables = 5 items.
        Assert.Equal(5, MenuKit.Prizes(output).Single().Length);
        // The cooldown shows whole minutes, as AdCooldownCountsInMinutesThenSeconds shows with 330
        // seconds reading 5 MIN. Job11 saves the end just under twenty minutes ahead, so the label
        // reads 19.
        Assert.Contains("(1)/PriceWatchAd/TextPrice: 19 MIN", output);
        Assert.Contains("cannot click " + Std + "(1)", output);
        // The cooldown is saved under the Pack reward type.
        Assert.NotNull(MenuKit.Save(folder, "watchedads1_21.json")["Pack"]);

        // RunOffline takes the full command list, so the 60 start-up frames are given explicitly.
        // Offline, the slot reads Not available and cannot be clicked.
        string offline = HostRun.RunOffline(HostRun.NewSaveFolder(), "frames 60", "show " + Std + "(1)", "click " + Std + "(1)");
        Assert.Contains("(1)/PriceWatchAd/TextPrice: Not available", offline);
        Assert.Contains("cannot click " + Std + "(1)", offline);
    }

    [Fact]
    public void Job10_ACompletedAchievementIsClaimedFromItsSlot()
    {
        // Only WAVES_1 is saved, complete and unclaimed; the game fills in the other achievements,
        // and the saved count of 4 below shows this.
        string folder = HostRun.NewSaveFolder("achievements1_21.json", "[{\"achievementID\":\"WAVES_1\",\"achievementProgress\":1,\"hasClaimedReward\":false}]");
        string slot = Canvas + "AchievementsFolder/prefab_achievement ";
        // Slot (1) is clicked first to check that an unfinished achievement cannot be claimed;
        // slot (0) is then claimed.
        string output = MenuKit.Menu(folder, "show " + Canvas + "AchievementsFolder", "click " + slot + "(1)", "click " + slot + "(0)",
            "frames 2", "show " + slot + "(0)", "show " + Canvas + "PrizePanel", "show " + Canvas + "prefab_CurrencyPanel");

        // Before the claim, a finished, unclaimed achievement shows under achievementClaim and an
        // unfinished one under achievementOff.
        Assert.Contains(slot + "(0)/achievementClaim/TextAchievementName: Survive 1 wave", output);
        Assert.Contains(slot + "(1)/achievementOff/TextAchievementName: Fire 3 shots", output);
        Assert.Contains(slot + "(3)/TextAmount: 0/10", output);
        // One of the four achievements is complete: 1 / 4 = 25%.
        Assert.Contains(Canvas + "AchievementsFolder/TextAchievementProgressionValue: 25%", output);
        // Slots (0) to (3) are printed and no fifth one, matching the four achievements.
        Assert.DoesNotContain(slot + "(4)", output);
        Assert.Contains("cannot click " + slot + "(1)", output);
        // After the claim, slot (0) shows its achievementWon view.
        Assert.Contains(slot + "(0)/achievementWon/TextAchievementName: First wave", output);
        // The claim grants a single prize, 500 credits, and the balance then reads 500.
        Assert.Equal("500 Credits", MenuKit.Prizes(output).Single().Single());
        Assert.Contains("CreditsText: 500", output);
        JToken saved = MenuKit.Save(folder, "achievements1_21.json");
        Assert.Equal(4, saved.Count());
        Assert.True((bool)saved.Single(a => (string)a["achievementID"] == "WAVES_1")["hasClaimedReward"]);
    }

    [Fact]
    public void Job13_AButtonWithASoundPlaysItsClip()
    {
        // A new save cannot afford slot (2), so its click opens the not-enough popup, which is
        // closed before it is shown. The daily pack's prize panel is then opened and closed.
        string output = MenuKit.Menu(HostRun.NewSaveFolder(), "click " + Std + "(2)",
            "click " + Canvas + "NotEnoughCurrencyPopup/CloseButton", "frames 1", "show " + Canvas + "NotEnoughCurrencyPopup",
            "click " + Std + "(0)", "frames 2", "show " + Canvas + "PrizePanel", "click " + Canvas + "PrizePanel/ClosePrizeButton");

        Assert.Contains("[sound] Sounds/ButtonClick", output);
        // The popup was closed before any show command, so no popup text was printed at all.
        Assert.DoesNotContain("PopupText", output);
        // The prize panel's close button keeps its sound.
        Assert.Contains("[sound] Sounds/ButtonClick", output.Substring(output.IndexOf("PrizePanel/PrizeText")));
    }
}

/// <summary>The menu's public calls, made on the running game as the rest of the game makes them.</summary>
public class MenuCallTests
{
    [Fact]
    public void Job2_ModifyingTheBalanceSavesAndShowsIt()
    {
        InProcessGame.Load("Menu", 5);
        CurrencyController currency = CurrencyController.Instance;
        // Sets 100 credits and 5 gold, replacing whatever the menu loaded.
        currency.LoadCurrencies(new CurrencyController.CurrencyData { credits = 100, gold = 5 });

        // A negative amount lowers credits and adds its size to creditsSpent: 100 - 40 = 60
        // credits and creditsSpent 40. Gold goes 5 + 7 = 12.
        currency.ModifyCreditsAmount(-40, GameUtils.CreditsSource.Credits2Pack, DataController.SAVEPRIORITY.NORMAL);
        currency.ModifyGoldAmount(7, GameUtils.GoldSource.Pack2Gold, DataController.SAVEPRIORITY.NORMAL);
        InProcessGame.Frames(2);

        JToken saved = MenuKit.InProcessSave("currency1_21.json");
        Assert.Equal(new[] { 60, 12, 40 }, new[] { (int)saved["credits"], (int)saved["gold"], (int)saved["creditsSpent"] });
        Assert.Equal("60", MenuKit.TextAt("MenuUICanvas/prefab_CurrencyPanel/CreditsText"));
        Assert.Equal("12", MenuKit.TextAt("MenuUICanvas/prefab_CurrencyPanel/GoldText"));
        // HasEnoughCurrency accepts an amount equal to the balance (60 of 60) and rejects one
        // above it (13 of 12).
        Assert.True(currency.HasEnoughCurrency(60, GameUtils.ECurrencyType.Credit));
        Assert.False(currency.HasEnoughCurrency(13, GameUtils.ECurrencyType.Gold));
    }

    [Fact]
    public void Job7_ACashPackWithAStorePriceIsGrantedOnlyWhenPaid()
    {
        const string pack = "MenuUICanvas/GoldPacksFolder/prefab_StoreGold (0)";
        // Giving gold_pack_small a store price makes the cash pack clickable and shows that price
        // as its text.
        StandInStore.SetPriceForTest("gold_pack_small", "$0.99");
        try
        {
            InProcessGame.Load("Menu", 5);
            CurrencyController.Instance.LoadCurrencies(new CurrencyController.CurrencyData());
            Button button = MenuKit.ButtonAt(pack);
            Assert.Equal("$0.99", MenuKit.TextAt(pack + "/PriceMoney/TextPrice"));
            Assert.True(button.interactable);

            // With no purchase allowed, the click grants nothing and gold stays 0.
            button.onClick.Invoke();
            Assert.Equal(0, CurrencyController.Instance.Currency.gold);

            // Allowing one purchase lets the next click complete: the pack's 100 gold is added and
            // listed in the prize panel.
            StandInStore.AllowOnePurchaseForTest("gold_pack_small");
            button.onClick.Invoke();
            Assert.Equal(100, CurrencyController.Instance.Currency.gold);
            Assert.Equal("100 Gold", MenuKit.TextAt("MenuUICanvas/PrizePanel/PrizeText"));
        }
        finally
        {
            // Runs in finally, so later tests see the pack without a store price even when an
            // assertion above fails.
            StandInStore.SetPriceForTest("gold_pack_small", string.Empty);
        }
    }

    [Fact]
    public void Job8_UpgradePacksChargeAndGrantTheirCards()
    {
        InProcessGame.Load("Menu", 5);
        // Cards start at zero, so the sums below count only what the four calls grant.
        MenuKit.ZeroProgress();
        PackController packs = PackController.Instance;
        CardsController cards = CardsController.Instance;
        CurrencyController.Instance.LoadCurrencies(new CurrencyController.CurrencyData { credits = 2000 });
        int consumables = ConsumableController.Instance.Consumables.Sum();

        // Four purchases draw on 2000 credits in this order. Afterwards 200 credits remain and
        // Flak has no cards, so no Flak cards were granted.
        packs.WeaponPackBuyButtonClicked(BaseID.LASER);
        packs.SupportPackBuyButtonClicked();
        packs.ObtainFreeArtilleryPack();
        packs.WeaponPackBuyButtonClicked(BaseID.FLAK);

        Func<BaseID, int> cardsOf = w => cards.WeaponCards[w].Values.Sum();
        Assert.Equal(200, CurrencyController.Instance.Currency.credits);
        Assert.Equal(new[] { 5, 3, 0 }, new[] { cardsOf(BaseID.LASER), cardsOf(BaseID.ARTILLERY), cardsOf(BaseID.FLAK) });
        // The consumable total grows by 5 across the four calls.
        Assert.Equal(consumables + 5, ConsumableController.Instance.Consumables.Sum());
        Assert.Equal("Packs/Images/RocketsUpgradePack", packs.GetWeaponPackImage(BaseID.ROCKETS).name);
        // Price lookup is separate from buying: Flak's pack is priced at 1000 even though no Flak
        // cards were granted.
        Assert.Equal(1000f, packs.GetWeaponPackPrice(BaseID.FLAK));

        Button laserPack = MenuKit.ButtonAt("MenuUICanvas/StandardPacksFolder/prefab_StoreWeapon (4)");
        // After RefreshWeaponPacksInteractibility, the laser pack's clickability follows the
        // weapon list loaded into WeaponController: clickable with LASER in the list, not
        // clickable without it.
        WeaponController.Instance.LoadWeaponController(new List<BaseID> { BaseID.ARTILLERY, BaseID.LASER });
        packs.RefreshWeaponPacksInteractibility();
        Assert.True(laserPack.interactable);
        WeaponController.Instance.LoadWeaponController(new List<BaseID> { BaseID.ARTILLERY });
        packs.RefreshWeaponPacksInteractibility();
        Assert.False(laserPack.interactable);
    }

    [Fact]
    public void Job9_CardsAreAddedRemovedRolledSavedAndReset()
    {
        InProcessGame.Start();
        MenuKit.ZeroProgress();
        CardsController cards = CardsController.Instance;

        cards.AddWeaponCard(BaseID.LASER, EWeaponUpgrade.AIR, 3);
        // Removing 4 of the 3 cards changes nothing, as the final count shows: 3 stays 3, then
        // removing 1 leaves 2.
        cards.RemoveWeaponCard(BaseID.LASER, EWeaponUpgrade.AIR, 4);
        cards.RemoveWeaponCard(BaseID.LASER, EWeaponUpgrade.AIR, 1);
        // Rolls are limited to Railgun and Flak and to GROUND. The rolled cards are added to the
        // held cards, as the saved counts below show.
        List<CardsController.WeaponCard> rolled = cards.RollWeaponCards(4, new[] { BaseID.RAILGUN, BaseID.FLAK }, EWeaponUpgrade.GROUND);
        InProcessGame.Frames(1);

        Assert.Equal(2, cards.GetWeaponCards(BaseID.LASER, EWeaponUpgrade.AIR));
        // HasAmountOfWeaponCards is an at-least check: 2 held meets 2 but not 3.
        Assert.True(cards.HasAmountOfWeaponCards(BaseID.LASER, EWeaponUpgrade.AIR, 2));
        Assert.False(cards.HasAmountOfWeaponCards(BaseID.LASER, EWeaponUpgrade.AIR, 3));
        Assert.Equal(4, rolled.Count(c => c.weaponUpgrade == EWeaponUpgrade.GROUND && (c.weaponID == BaseID.RAILGUN || c.weaponID == BaseID.FLAK)));
        JToken saved = MenuKit.InProcessSave("weaponcards1_21.json");
        Assert.Equal(2, (int)saved["LASER"]["AIR"]);
        Assert.Equal(4, (int)saved["RAILGUN"]["GROUND"] + (int)saved["FLAK"]["GROUND"]);

        cards.ResetCards();
        // After ResetCards, 48 card counts across the weapons and upgrades read zero.
        Assert.Equal(48, cards.WeaponCards.Values.SelectMany(u => u.Values).Count(n => n == 0));
    }

    [Fact]
    public void Job10_LoadFixesTheListAndResetCompleteAndNewCountWork()
    {
        InProcessGame.Start();
        AchievementController achievements = AchievementController.Instance;
        // The loaded list holds one unknown ID and one known achievement with progress 2.
        achievements.LoadAchievements(new List<Achievement> {
            new Achievement { achievementID = "GONE", achievementProgress = 5 },
            new Achievement { achievementID = "SHOTS_3", achievementProgress = 2 } });

        // GONE is dropped, SHOTS_3 keeps its progress, and the other three known achievements are
        // added after it.
        Assert.Equal(new[] { "SHOTS_3", "WAVES_1", "WAVES_3", "SHOTS_10" }, achievements.Achievements.Select(a => a.achievementID));
        Assert.Equal(2f, achievements.Achievements[0].achievementProgress);

        // Completing sets each progress to its goal: 3 shots, 1 wave, 3 waves and 10 shots.
        achievements.CompleteAchievementProgression();
        Assert.Equal(new[] { 3f, 1f, 3f, 10f }, achievements.Achievements.Select(a => a.achievementProgress));
        achievements.Achievements[1].hasClaimedReward = true;
        // With WAVES_1 marked claimed, three achievements are complete and unclaimed, and that is
        // the new count.
        Assert.Equal(3, achievements.GetNewAchievementAmount());

        achievements.ResetAchievementProgression();
        // Reset zeroes every progress and clears every claim.
        Assert.All(achievements.Achievements, a => Assert.False(a.achievementProgress != 0f || a.hasClaimedReward));
    }

    [Fact]
    public void Job11_AnAdPlaysThroughTheEngagementAndCoolsItsRewardTypeDown()
    {
        InProcessGame.Start();
        AdvertismentController ads = AdvertismentController.Instance;
        ads.LoadAdvertismentsWatched(new Dictionary<RewardData.ERewardType, DateTime>());
        // Nullable, so the assertion can tell a callback that never ran (null) from one called
        // with false.
        bool? closed = null;

        // The callback stores the finished flag it receives. By the assertion below it has been
        // called with true, with no frames run in between.
        ads.RequestAdvertisment(finished => closed = finished, "TestAd");
        ads.WatchedAd(RewardData.ERewardType.Credit);

        Assert.True(closed);
        Assert.True(ads.AdvertismentReady());
        // Watching an ad for Credit starts a cooldown for Credit only; Gold can still be watched.
        Assert.False(ads.CanWatchAdForRewardType(RewardData.ERewardType.Credit));
        Assert.True(ads.CanWatchAdForRewardType(RewardData.ERewardType.Gold));
        Assert.Equal(19, ads.TimeUntilAdCanBeWatched(RewardData.ERewardType.Credit, GameUtils.ETimeType.Minutes));
        // The saved value is the cooldown's end, converted to UTC so it can be compared with
        // DateTime.UtcNow.
        DateTime saved = MenuKit.InProcessSave("watchedads1_21.json")["Credit"].Value<DateTime>().ToUniversalTime();
        // Between 19.9 and 20 minutes ahead, which allows for the time since the ad; the minutes
        // count above therefore reads 19.
        Assert.InRange((saved - DateTime.UtcNow).TotalMinutes, 19.9, 20);
    }
}

/// <summary>The rules the menu jobs rest on, set up through the controllers' own loads.</summary>
public class MenuRuleTests
{
    /// <summary>
    /// Slot (1) of the standard folder is the ad pack, and slot (0) below is the daily pack.
    /// </summary>
    const string AdPack = MenuKit.Std + "(1)";
    const string DailyPack = MenuKit.Std + "(0)";

    /// <summary>
    /// Each call restarts the game and loads SHOTS_10 alone at progress 2, so a single update with
    /// the given rule decides the result.
    /// </summary>
    static float Shots10After(Override rule, float value)
    {
        InProcessGame.Start();
        AchievementController achievements = AchievementController.Instance;
        achievements.LoadAchievements(new List<Achievement> { new Achievement { achievementID = "SHOTS_10", achievementProgress = 2 } });
        achievements.UpdateAchievementProgression(AchievementData.EAchievementType.Shots, value, rule);
        return achievements.Achievements.Single(a => a.achievementID == "SHOTS_10").achievementProgress;
    }

    /// <summary>
    /// Starting from 2: Replace takes both 1 and 5; Larger and LargerOrEqual keep 2 against 1 and
    /// take 5; Smaller and SmallerOrEqual take 1 and keep 2 against 5.
    /// </summary>
    [Theory]
    [InlineData(Override.Replace, 1f, 5f)]
    [InlineData(Override.Larger, 2f, 5f)]
    [InlineData(Override.LargerOrEqual, 2f, 5f)]
    [InlineData(Override.Smaller, 1f, 2f)]
    [InlineData(Override.SmallerOrEqual, 1f, 2f)]
    public void AnOverrideRuleTakesOrKeepsALowerAndAHigherValue(Override rule, float afterLower, float afterHigher)
    {
        Assert.Equal(afterLower, Shots10After(rule, 1f));
        Assert.Equal(afterHigher, Shots10After(rule, 5f));
    }

    [Fact]
    public void ProgressAddsUntilTheGoalOnlyToItsTypeAndSaves()
    {
        InProcessGame.Start();
        AchievementController achievements = AchievementController.Instance;
        achievements.LoadAchievements(new List<Achievement> {
            new Achievement { achievementID = "SHOTS_3", achievementProgress = 2 },
            new Achievement { achievementID = "SHOTS_10", achievementProgress = 2 } });

        // Two Progress updates of 2 each take SHOTS_10 through 2 + 2 + 2 = 6, still under its goal
        // of 10, and the save holds 6.
        achievements.UpdateAchievementProgression(AchievementData.EAchievementType.Shots, 2f, Override.Progress);
        achievements.UpdateAchievementProgression(AchievementData.EAchievementType.Shots, 2f, Override.Progress);

        // SHOTS_3 overshoots to 4 and then stops; the wave ones stay at 0.
        Assert.Equal(new[] { 4f, 6f, 0f, 0f }, achievements.Achievements.Select(a => a.achievementProgress));
        Assert.Equal(6f, (float)MenuKit.InProcessSave("achievements1_21.json").Single(a => (string)a["achievementID"] == "SHOTS_10")["achievementProgress"]);
    }

    // The share of 2000 seeded rolls that gave the value.
    static double Share<T>(Func<T> roll, T value)
    {
        // Reseeding on every call gives each share the same 2000-roll sequence, so the ±0.04
        // bounds give the same result on every run.
        UnityEngine.Random.InitState(7);
        // Dividing by 2000.0 keeps the share fractional; an integer division would give only 0 or
        // 1.
        return Enumerable.Range(0, 2000).Count(i => roll().Equals(value)) / 2000.0;
    }

    [Fact]
    public void WeaponAndConsumableRollsFollowTheRarityPercentages()
    {
        InProcessGame.Start();
        CardsController cards = CardsController.Instance;
        // Expected percentages by enum index, one table for BaseID and one for EConsumable; each
        // table sums to 100.
        int[] weapons = { 20, 30, 10, 10, 10, 20 };
        int[] consumables = { 30, 20, 20, 15, 15 };

        for (int i = 0; i < weapons.Length; i++)
        {
            // Each share must lie within 0.04 of its percentage; for example, index 1 at 30%
            // allows 0.26 to 0.34.
            Assert.InRange(Share(cards.RollWeaponRarity, (BaseID)i), weapons[i] / 100.0 - 0.04, weapons[i] / 100.0 + 0.04);
        }
        for (int i = 0; i < consumables.Length; i++)
        {
            Assert.InRange(Share(cards.RollConsumableRarity, (GameUtils.EConsumable)i), consumables[i] / 100.0 - 0.04, consumables[i] / 100.0 + 0.04);
        }
    }

    [Fact]
    public void UpgradeRollsFavourMissingLevelsLessWhatUnspentCardsBuy()
    {
        InProcessGame.Start();
        CardsController cards = CardsController.Instance;
        Func<EWeaponUpgrade> roll = () => cards.RollWeaponUpgradeRarity(BaseID.LASER);
        // Every upgrade is at level 10 except SPEED, which is at 0.
        UpgradeController.Instance.LoadUpgrades(MenuKit.Table((w, u) => u == EWeaponUpgrade.SPEED ? 0 : 10));

        // Only SPEED misses levels: the mean of its rarity and the whole level share, (0.15 + 1) / 2.
        cards.LoadWeaponCards(MenuKit.Table((w, u) => 0));
        // (0.15 + 1) / 2 = 0.575, checked within ±0.04.
        Assert.InRange(Share(roll, EWeaponUpgrade.SPEED), 0.535, 0.615);

        // 55 unspent SPEED cards buy all ten levels: no weight is left, so the plain rarity decides.
        cards.LoadWeaponCards(MenuKit.Table((w, u) => u == EWeaponUpgrade.SPEED ? 55 : 0));
        Assert.InRange(Share(roll, EWeaponUpgrade.SPEED), 0.11, 0.19);
        // Zeroes the cards and levels loaded above so later tests start without them.
        MenuKit.ZeroProgress();
    }

    [Fact]
    public void RollsStopWhenEveryUpgradeIsMaxed()
    {
        InProcessGame.Start();
        CardsController cards = CardsController.Instance;
        // Every upgrade of every weapon is at 10 except Laser AIR, which is at 9.
        UpgradeController.Instance.LoadUpgrades(MenuKit.Table((w, u) => w == BaseID.LASER && u == EWeaponUpgrade.AIR ? 9 : 10));
        cards.LoadWeaponCards(MenuKit.Table((w, u) => 0));

        // Level 9 to 10 takes 10 cards, then nothing is left to roll.
        List<CardsController.WeaponCard> rolled = cards.RollWeaponCards(12, null);
        // Twelve cards are asked for, but only ten come back, all of them Laser AIR.
        Assert.Equal(Enumerable.Repeat((BaseID.LASER, EWeaponUpgrade.AIR), 10), rolled.Select(c => (c.weaponID, c.weaponUpgrade)));
        // The ten rolled cards now cover the last level, so even a single roll returns an empty
        // list.
        Assert.Empty(cards.RollWeaponCards(1, null));
        MenuKit.ZeroProgress();
    }

    [Fact]
    public void WatchAdRewardsGrowWithEveryTwelveClearedChallenges()
    {
        InProcessGame.Start();
        ChallengeController challenges = ChallengeController.Instance;

        // 11 cleared challenges give 2 upgrades and 12 give 3, so the step comes at twelve.
        Assert.Equal("2 upgrades\n3 consumables", AdPackContentWithCleared(11));
        Assert.Equal("3 upgrades\n3 consumables", AdPackContentWithCleared(12));
        // Emptying the challenge list and resetting the weapons undoes the weapon unlocks that
        // cleared challenges bring, as seen in Job3.
        challenges.LoadChallenges(new List<ChallengeController.Challenge>());
        WeaponController.Instance.ResetWeaponController();
    }

    static string AdPackContentWithCleared(int cleared)
    {
        ChallengeController challenges = ChallengeController.Instance;
        // Rebuilds the current challenge list with the same names: the first cleared entries get 3
        // stars and the rest get 0.
        challenges.LoadChallenges(challenges.Challenges.Select((c, i) => new ChallengeController.Challenge { challengeName = c.challengeName, stars = i < cleared ? 3 : 0 }).ToList());
        // The menu is loaded after the challenges, so the ad pack's text is read from a menu built
        // with them.
        InProcessGame.Load("Menu", 5);
        // Here the progression index equals the number of leading three-star challenges.
        Assert.Equal(cleared, challenges.GetChallengeProgressionIndex());
        return MenuKit.TextAt(AdPack + "/TextPackContent");
    }

    static string AdPriceWith(TimeSpan left)
    {
        // The Pack cooldown is set to end left from now. After one frame, the price text is read
        // and " (off)" is appended when the slot cannot be clicked.
        AdvertismentController.Instance.LoadAdvertismentsWatched(new Dictionary<RewardData.ERewardType, DateTime> { { RewardData.ERewardType.Pack, DateTime.UtcNow + left } });
        InProcessGame.Frames(1);
        return MenuKit.TextAt(AdPack + "/PriceWatchAd/TextPrice") + (MenuKit.ButtonAt(AdPack).interactable ? "" : " (off)");
    }

    [Fact]
    public void AdCooldownCountsInMinutesThenSeconds()
    {
        InProcessGame.Load("Menu", 5);

        // 330 seconds shows 5 MIN, counting whole minutes. 30.5 seconds, under a minute, switches
        // to 30 SEC. An end in the past shows Watch ad and is clickable.
        Assert.Equal("5 MIN (off)", AdPriceWith(TimeSpan.FromSeconds(330)));
        Assert.Equal("30 SEC (off)", AdPriceWith(TimeSpan.FromSeconds(30.5)));
        Assert.Equal("Watch ad", AdPriceWith(TimeSpan.FromMinutes(-1)));
    }

    static string DailyPriceWith(DateTime opened)
    {
        var daily = new DailyController.DailyData();
        // Only the Pack type gets an opening time; every other type keeps what a new DailyData
        // holds.
        daily.OpenedDailys[RewardData.ERewardType.Pack] = opened;
        DailyController.Instance.LoadDailyData(daily);
        InProcessGame.Frames(1);
        return MenuKit.TextAt(DailyPack + "/PriceDailyFree/TextPrice") + (MenuKit.ButtonAt(DailyPack).interactable ? "" : " (off)");
    }

    // The daily pack's countdown for the time left to tomorrow 00:00:01: its largest unit.
    static string DailyCountdown(TimeSpan left)
    {
        // Hours come first, then minutes, then seconds: 5 h 12 min left gives "5 H (off)", and 0 h
        // 12 min gives "12 MIN (off)".
        return (left.Hours > 0 ? left.Hours + " H" : left.Minutes > 0 ? left.Minutes + " MIN" : left.Seconds + " SEC") + " (off)";
    }

    [Fact]
    public void Job5_DailyPackOpensOncePerTypeAndReopensOneSecondAfterMidnight()
    {
        InProcessGame.Load("Menu", 5);
        DailyController daily = DailyController.Instance;
        // The opened-pack count before the daily is opened, to compare with the count afterwards.
        int opened = (int)MenuKit.InProcessSave("packdata1_21.json")["opendPacks"];
        // A new DailyData holds no Pack opening, so the next daily is 0 hours away.
        daily.LoadDailyData(new DailyController.DailyData());
        Assert.Equal(0, daily.TimeUntilNextDaily(RewardData.ERewardType.Pack, GameUtils.ETimeType.Hours));

        // Opened a minute before midnight: free again today.
        Assert.Equal("Free", DailyPriceWith(DateTime.Today.AddMinutes(-1)));
        Assert.Equal(0, daily.TimeUntilNextDaily(RewardData.ERewardType.Pack, GameUtils.ETimeType.Seconds));
        // Opening the pack now moves its next opening to tomorrow at 00:00:01.
        MenuKit.ButtonAt(DailyPack).onClick.Invoke();
        // Time left until that moment, measured before and after the frame in which the game reads
        // it.
        Func<TimeSpan> left = () => DateTime.Today.AddDays(1).AddSeconds(1) - DateTime.Now;
        TimeSpan before = left();
        InProcessGame.Frames(1);
        // The comparison below with before.Minutes and after.Minutes checks that this is the
        // minutes component of the time left, not the total number of minutes.
        int minutes = daily.TimeUntilNextDaily(RewardData.ERewardType.Pack, GameUtils.ETimeType.Minutes);
        TimeSpan after = left();
        string counting = MenuKit.TextAt(DailyPack + "/PriceDailyFree/TextPrice") + (MenuKit.ButtonAt(DailyPack).interactable ? "" : " (off)");

        // The clock may pass a unit between the game's reading and the test's: either side counts.
        Assert.Contains(counting, new[] { DailyCountdown(before), DailyCountdown(after) });
        Assert.Contains(minutes, new[] { before.Minutes, after.Minutes });
        // The daily pack's 2 upgrades and 1 consumable give three lines of prize text in the game.
        Assert.Equal(3, MenuKit.TextAt("MenuUICanvas/PrizePanel/PrizeText").Split('\n').Length);
        Assert.Equal(opened + 1, (int)MenuKit.InProcessSave("packdata1_21.json")["opendPacks"]);
        // Loading null keeps the Pack opening just made: the pack stays closed, while Gold, never
        // opened, can still be opened.
        daily.LoadDailyData(null);
        Assert.False(daily.CanOpenDailyForRewardType(RewardData.ERewardType.Pack));
        Assert.True(daily.CanOpenDailyForRewardType(RewardData.ERewardType.Gold));
    }
}
