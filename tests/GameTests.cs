/*
 * Checks the game from the outside and from the inside. GameJobTests starts the host through
 * HostRun as a new process for each run. It types commands, then checks the printed lines in order
 * and the JSON files left in the save folder; only that folder links one run to the next.
 * GameRuleTests calls the controllers directly on the single game that InProcessGame shares across
 * this process. Its save folder, singletons and scene carry over from test to test, so each test
 * first calls Start or StartMatch and puts back any shared data it changes. The assembly attribute
 * turns off parallel tests, so these tests run one after another.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Job tests of the start, the saved data and the end of a match, each through the host as a user
/// would (a fresh process and save folder a run; a folder may be prepared with the game's own files).
/// </summary>
public class GameJobTests
{
    /// <summary>
    /// Each command is one text line for the host's standard input: a verb, then a path to an
    /// object that starts at its canvas.
    /// </summary>
    const string Play = "click MenuUICanvas/PlayButton";
    const string EndPanel = "BattleUICanvas/prefab_matchEndPanel";
    /// <summary>
    /// The trailing space lets the test append the button index, so Consumable + "(0)" clicks
    /// "ConsumableButton (0)".
    /// </summary>
    const string Consumable = "click BattleUICanvas/ConsumablesPanel/ConsumableButton ";
    const string Offer = "BattleUICanvas/GetMoreConsumablePanel";
    const string Overlay = "BattleUICanvas/PauseOverlay";

    // Always through the overload with the offline setting: with two or more commands the shorter
    // overload loses to it, and the first command would be taken as the offline setting.
    static string Run(string folder, params string[] commands)
    {
        return HostRun.Run(folder, commands);
    }

    [Fact]
    public void StartShowsTheMenuAndWritesEverySaveWithItsDefaults()
    {
        string folder = HostRun.NewSaveFolder();
        // The 30 frames let the menu finish starting before the plain "show" prints the texts
        // checked below.
        string output = Run(folder, "frames 30", "show");

        HostRun.AssertInOrder(output, "prefab_CurrencyPanel/CreditsText: 0", "prefab_CurrencyPanel/GoldText: 0",
            "prefab_StoreBundles (0)/TextPackName: Daily pack", "prefab_StoreCredit (0)/TextPackName: Pile of credits",
            "prefab_StoreGold (0)/TextPackName: Pile of gold", "UpgradePack/TextCost: 1000",
            "prefab_achievement (0)/achievementOff/TextAchievementName: Survive 1 wave", "TextAchievementProgressionValue: 0%");
        // The folder starts empty, so this run wrote all eleven files. Ordinal sorting makes the
        // order fixed, for example "achievements…" comes before "audioSettings…" because 'c' <
        // 'u'.
        Assert.Equal(new[] { "achievements1_21.json", "audioSettings1_21.json", "challenges1_21.json", "consumables1_21.json",
            "currency1_21.json", "daily1_30.json", "packdata1_21.json", "upgrades1_21.json", "watchedads1_21.json",
            "weaponcards1_21.json", "weaponcontroller1_21.json" },
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        // This compares the whole string, so key order and number format are checked as well as
        // the values.
        Assert.Equal("{\"credits\":0,\"gold\":0,\"creditsSpent\":0}", HostRun.ReadSave(folder, "currency1_21.json"));
        Assert.Equal("{\"musicVolume\":0.5,\"soundVolume\":0.5}", HostRun.ReadSave(folder, "audioSettings1_21.json"));
        Assert.Equal("[1,1,1,1,1]", HostRun.ReadSave(folder, "consumables1_21.json"));
        Assert.Contains("{\"challengeName\":\"Challenge01\",\"stars\":0}", HostRun.ReadSave(folder, "challenges1_21.json"));
    }

    [Fact]
    public void WhatOneRunBoughtComesBackAtTheNextStart()
    {
        // The folder starts with only a currency file: 50 gold and no credits.
        string folder = HostRun.NewSaveFolder("currency1_21.json", "{\"credits\":0,\"gold\":50,\"creditsSpent\":0}");
        // Buying the first credit pack is expected to take 10 gold and give 1000 credits, which
        // gives the 40 and 1000 read back below.
        Run(folder, "frames 30", "click MenuUICanvas/CreditPacksFolder/prefab_StoreCredit (0)", "frames 2");

        // This is a new process, so the purchase can only come back through the currency file.
        string output = Run(folder, "frames 30", "show MenuUICanvas/prefab_CurrencyPanel");

        HostRun.AssertInOrder(output, "CreditsText: 1000", "GoldText: 40");
    }

    [Fact]
    public void PauseSlidersSetTheVolumesAndTheNextStartShowsThem()
    {
        string folder = HostRun.NewSaveFolder();
        // A slider command sets a value from 0 to 1, and the label shows it as a percentage, for
        // example 0.25 shows as "25%".
        string first = Run(folder, "frames 30", Play, "frames 60", "click BattleUICanvas/PauseButton", "show " + Overlay,
            "slide " + Overlay + "/MusicSlider 0", "slide " + Overlay + "/SoundSlider 0.25", "show " + Overlay);
        string second = Run(folder, "frames 30", Play, "frames 60", "click BattleUICanvas/PauseButton", "show " + Overlay);

        HostRun.AssertInOrder(first, "MusicSlider/TextPourcentage: 50%", "SoundSlider/TextPourcentage: 50%",
            "MusicSlider/TextPourcentage: 0%", "SoundSlider/TextPourcentage: 25%");
        HostRun.AssertInOrder(second, "MusicSlider/TextPourcentage: 0%", "SoundSlider/TextPourcentage: 25%");
        // A music volume of zero is written as 0.0, the way a float is serialized here.
        Assert.Equal("{\"musicVolume\":0.0,\"soundVolume\":0.25}", HostRun.ReadSave(folder, "audioSettings1_21.json"));
    }

    [Fact]
    public void ClearedMatchShowsStarsPrizesAndTotalsThenThePrizePanelAndTheMenu()
    {
        // Oh Shit (button 0) once the second wave is out kills every enemy before any base is hit.
        string folder = HostRun.NewSaveFolder();
        // The first MenuButton click comes while the end panel is still running, so it is refused.
        // After 40 frames the PrizePanel is up, and the second click reaches the menu.
        string won = Run(folder, "frames 30", Play, "frames 550", Consumable + "(0)", "frames 1", "show " + EndPanel,
            "click " + EndPanel + "/MenuButton", "frames 40", "show BattleUICanvas/PrizePanel", "click " + EndPanel + "/MenuButton",
            "frames 2", "show MenuUICanvas/prefab_CurrencyPanel");

        // Totals traced: credits 1610 = 110 kill score + 1000 for the third star + 500 credits
        // every clear; gold 10 comes from the first star and cards 2 from the second. The menu
        // then shows the same amounts as the new balances.
        HostRun.AssertInOrder(won, "[sound] Sounds/MatchWon", "MatchEndInfoTitle: Level cleared", "KillScore: +110",
            "OneStarRewardPanel/PrizeVisible/PrizeText: + 10", "OneStarRewardPanel/ObjectiveOn",
            "TwoStarRewardPanel/PrizeVisible/PrizeText: + 2", "TwoStarRewardPanel/ObjectiveOn",
            "ThreeStarRewardPanel/PrizeVisible/PrizeText: + 1000", "ThreeStarRewardPanel/ObjectiveOn",
            "TotalCredit: +1610", "TotalGold: +10", "TotalCards: +2",
            "cannot click " + EndPanel + "/MenuButton", "PrizePanel/PrizeText: 10 Gold | ", "| 1000 Credits | 500 Credits | ",
            "CreditsText: 1610", "GoldText: 10");
        // A cleared level has no Retry button.
        Assert.DoesNotContain("RetryButton", won);
        Assert.Contains("{\"challengeName\":\"Challenge01\",\"stars\":3}", HostRun.ReadSave(folder, "challenges1_21.json"));

        // The Last Stand, played without a tap until the bases fall, then retried and retreated from
        // after one round: its first star is already owned, so it shows Won instead of the prize.
        string select = "click WeaponSelectionPanel/ARTILLERY\nframes 30\nclick WeaponSelectionPanel/FLAK";
        // The challenge save comes from BattleRuleTests.Cleared(12), so Play starts the challenge
        // checked as Challenge13 at the end.
        folder = HostRun.NewSaveFolder("challenges1_21.json", JsonConvert.SerializeObject(BattleRuleTests.Cleared(12)));
        // The 7000 frames with no taps let the bases fall. After the retry, the first "back" opens
        // the pause overlay and the second retreats; that second end panel is the one shown.
        string lastStand = Run(folder, "frames 30", Play, "frames 60", select, "frames 7000", "show " + EndPanel,
            "click " + EndPanel + "/RetryButton", "frames 60", select, "frames 1500", "back", "back", "show " + EndPanel);

        // The wave number after "Wave " is not checked. On the retry the bonus is +250, the first
        // star shows "Won" instead of its gold, so TotalGold is +0, and the second objective is
        // off.
        HostRun.AssertInOrder(lastStand, "[sound] Sounds/MatchWon", "MatchEndInfoTitle: Wave ", "RetryButton/Label: Retry",
            "OneStarRewardPanel/PrizeVisible/PrizeText: + 10", "ThreeStarRewardPanel/PrizeVisible/PrizeText: + 1000",
            "ThreeStarRewardPanel/ObjectiveOn", "MatchEndInfoTitle: Wave ", "RetryButton/Label: Retry",
            "LastStandBonusAmount: +250", "OneStarRewardPanel/PrizeWon: Won", "TwoStarRewardPanel/ObjectiveOff", "TotalGold: +0");
        Assert.Contains("{\"challengeName\":\"Challenge13\",\"stars\":3}", HostRun.ReadSave(folder, "challenges1_21.json"));
    }

    [Fact]
    public void PauseContinueBackAbortRetryAndMenu()
    {
        string title = "show " + EndPanel + "/MatchEndInfoTitle";
        // In order: pause and continue (the overlay is hidden again), "back" pauses and a second
        // "back" retreats, retry, abort from the overlay, "back" to the menu, then a new match
        // retreated with "back, back" and left with MenuButton.
        string output = Run(HostRun.NewSaveFolder(), "frames 30", Play, "frames 60",
            "click BattleUICanvas/PauseButton", "show " + Overlay, "click " + Overlay + "/ContinueButton", "show " + Overlay,
            "frames 1", "back", "show " + Overlay + "/ChallengeNamePauseField", "back", "show " + EndPanel,
            "click " + EndPanel + "/RetryButton", "frames 60", "show BattleUICanvas/ChallengeStartContainer", title,
            "click BattleUICanvas/PauseButton", "click " + Overlay + "/AbortButton", title, "back", "frames 2", "show MenuUICanvas/PlayButton",
            Play, "frames 60", "back", "back", title, "click " + EndPanel + "/MenuButton", "frames 2", "show MenuUICanvas/PlayButton");

        HostRun.AssertInOrder(output, "PauseOverlay/ChallengeNamePauseField: Level 1 - Outskirts", "MusicSlider/TextPourcentage: 50%",
            "ContinueButton/Label: Continue", "AbortButton/Label: Abort", "TextVersion: Version: 1.21",
            "PauseOverlay/ChallengeNamePauseField: Level 1 - Outskirts", "[sound] Sounds/MatchLost",
            "MatchEndInfoTitle: Retreat", "MenuButton/Label: Menu", "RetryButton/Label: Retry",
            "ChallengeNameField: Level 1 - Outskirts", "[sound] Sounds/MatchLost", "MatchEndInfoTitle: Retreat", "PlayButton/Label: Play",
            "MatchEndInfoTitle: Retreat", "PlayButton/Label: Play");
        // Shown twice only: Continue hid the overlay, and the retried battle has no end panel yet.
        Assert.Equal(2, output.Split("ChallengeNamePauseField").Length - 1);
        // There are three end panels: the first retreat, the abort and the last retreat. The title
        // asked for right after the retry prints nothing.
        Assert.Equal(3, output.Split("MatchEndInfoTitle").Length - 1);
        // Every click in the sequence must have been accepted.
        Assert.DoesNotContain("cannot", output);
    }

    [Fact]
    public void EmptyConsumableOffersAnAdOrTwentyGoldOncePerMatch()
    {
        // Every consumable starts at zero and gold is 20, exactly the Buy price checked below.
        string folder = HostRun.NewSaveFolder("consumables1_21.json", "[0,0,0,0,0]", "currency1_21.json", "{\"credits\":0,\"gold\":20,\"creditsSpent\":0}");
        // Three taps 20 frames apart fire three shots. Reload (button 2) is bought by watching an
        // ad and tried a second time in the same match. Oh Shit (button 0) is bought with gold.
        // After retreating and retrying, Reload is tried once more.
        string output = Run(folder, "frames 30", Play, "frames 60", "tap 540 900", "frames 20", "tap 540 900", "frames 20",
            "tap 540 900", "frames 1", "show RadarScanMask", Consumable + "(2)", "frames 1", "show " + Offer, "frames 300",
            "click " + Offer + "/GetMoreOverlay/Watch", "frames 35", "show RadarScanMask", "show " + Offer,
            Consumable + "(2)", "frames 1", "show " + Offer, "frames 200",
            Consumable + "(0)", "frames 1", "show " + Offer, "click " + Offer + "/GetMoreOverlay/Buy", "frames 40",
            "show " + Offer, "show BattleUICanvas/ScoreField", "back", "back", "click " + EndPanel + "/RetryButton", "frames 60",
            Consumable + "(2)", "frames 1", "show " + Offer);

        // Three shots leave 3 rounds; the watched Reload refills quickly; the paused battle started
        // no wave while the offer was open; Oh Shit bought for 20 gold scores the kills; the retried
        // match offers the Reload again.
        HostRun.AssertInOrder(output, "AmmoText: 3", "GoldAvailable: 20", "Rewarded Ad", "AmmoText: 13", "[sound] Sounds/NewWave",
            "Buy/Text: 20", "GoldAvailable: 20", "modifyGold", "ScoreField: 0000", "GoldAvailable: 0");
        // There are three offers: Reload, Oh Shit, and Reload again after the retry. The second
        // Reload tap in the first match shows none.
        Assert.Equal(3, output.Split("GoldAvailable").Length - 1);
        // With the ordered check, the score starts with leading zeros but not six of them, so the
        // bought Oh Shit added kills.
        Assert.DoesNotContain("ScoreField: 000000", output);
        Assert.DoesNotContain("cannot", output);
        // The 20 gold spent on Oh Shit is already in the save when the process quits.
        Assert.Contains("\"gold\":0", HostRun.ReadSave(folder, "currency1_21.json"));

        // Gold is 19, one short of the price.
        folder = HostRun.NewSaveFolder("consumables1_21.json", "[0,0,0,0,0]", "currency1_21.json", "{\"credits\":0,\"gold\":19,\"creditsSpent\":0}");
        // The offline run has no rewarded ad, so neither Watch nor Buy can be clicked.
        string poor = HostRun.RunOffline(folder, new[] { "frames 30", Play, "frames 60", Consumable + "(2)", "frames 1", "show " + Offer,
            "click " + Offer + "/GetMoreOverlay/Watch", "click " + Offer + "/GetMoreOverlay/Buy" });

        HostRun.AssertInOrder(poor, "GoldAvailable: 19", "cannot click " + Offer + "/GetMoreOverlay/Watch", "cannot click " + Offer + "/GetMoreOverlay/Buy");
    }
}

/// <summary>
/// Rule tests on the shared in-process game: state is set through the controllers' own Load calls.
/// </summary>
public class GameRuleTests
{
    /// <summary>
    /// Reading this path reads SaveFolder, which starts the shared game the first time it is used.
    /// </summary>
    static string CurrencyFile
    {
        get { return Path.Combine(InProcessGame.SaveFolder, "currency1_21.json"); }
    }

    // A Battle of challenge 1 with artillery alone, run for the given frames.
    static WaveController StartMatch(int frames)
    {
        InProcessGame.Start();
        // Only artillery is loaded as a weapon.
        WeaponController.Instance.LoadWeaponController(new List<GameUtils.BaseID> { GameUtils.BaseID.ARTILLERY });
        // The challenge list is emptied, so the Battle runs Challenge01 with no stars owned.
        ChallengeController.Instance.LoadChallenges(new List<ChallengeController.Challenge>());
        InProcessGame.Load("Battle", frames);
        return WaveController.Instance;
    }

    static BaseObject Base(GameUtils.BaseID id)
    {
        // Bases is keyed by BaseID; each value carries the BaseObject that takes damage.
        return BaseController.Instance.Bases[id].GetComponent<BaseObject>();
    }

    [Fact]
    public void MissingSaveResetsAndIsWrittenNextFrameWhileInstantSavesWriteAtOnce()
    {
        InProcessGame.Start();
        // A missing file comes back as a returned FileLoadException, not a thrown one.
        Assert.IsType<FileLoadException>(JsonUtils<int[]>.Load("none.json", out _, GameUtils.ELoadType.DynamicData));
        File.Delete(CurrencyFile);

        // Null resets the currencies to zero. The default save waits for the next frame, so the
        // file is still absent until Frames(1).
        CurrencyController.Instance.LoadCurrencies(null);
        Assert.Equal(0, CurrencyController.Instance.Currency.credits + CurrencyController.Instance.Currency.gold);
        Assert.False(File.Exists(CurrencyFile));
        InProcessGame.Frames(1);
        Assert.Equal("{\"credits\":0,\"gold\":0,\"creditsSpent\":0}", File.ReadAllText(CurrencyFile));

        // INSTANT priority writes the file straight away, with no frame run.
        CurrencyController.Instance.ModifyGoldAmount(7, GameUtils.GoldSource.Debug, DataController.SAVEPRIORITY.INSTANT);
        Assert.Contains("\"gold\":7", File.ReadAllText(CurrencyFile));
    }

    [Fact]
    public void CorruptSaveGivesItsParseErrorAndNoReset()
    {
        InProcessGame.Start();
        File.WriteAllText(CurrencyFile, "{broken");

        // Load on the corrupt file returns the JsonReaderException, and LoadCurrencies(null) then
        // leaves Currency null.
        Exception error = JsonUtils<CurrencyController.CurrencyData>.Load("currency1_21.json", out _, GameUtils.ELoadType.DynamicData);
        CurrencyController.Instance.LoadCurrencies(null);
        CurrencyController.CurrencyData left = CurrencyController.Instance.Currency;

        // A valid currency is restored and written before the asserts run, so a failed assert does
        // not leave the shared folder broken for later tests.
        CurrencyController.Instance.LoadCurrencies(new CurrencyController.CurrencyData());
        DataController.Instance.SaveCurrencyData(DataController.SAVEPRIORITY.INSTANT);
        Assert.IsType<Newtonsoft.Json.JsonReaderException>(error);
        Assert.Null(left);
    }

    [Fact]
    public void StarPrizesArePaidOnlyTheFirstTimeAndTheBestStarsKept()
    {
        InProcessGame.Start();
        ChallengeController challenges = ChallengeController.Instance;
        challenges.LoadChallenges(new List<ChallengeController.Challenge>());
        var paid = new List<string>();

        // The order 2, 3, 1 traces the payouts: the first clear pays stars one and two, the next
        // pays only the third, and the last adds nothing.
        foreach (int stars in new[] { 2, 3, 1 })
        {
            challenges.ClearedChallenge(stars, out List<PrizeController.RewardRollInfo> rewards);
            // Each reward is written as its type plus its currency and card amounts added
            // together, so a pack of 2 cards reads "Pack 2".
            paid.Add(string.Join(",", rewards.Select(r => r.rewardData.rewardType + " " + (r.rewardData.currencyAmount + r.rewardData.upgradeCardAmount))));
        }

        // Gold for the first star, 2 cards for the second, 1000 credits for the third; 500 credits
        // and the challenge's own pack every time.
        Assert.Equal(new[] { "Gold 10,Pack 2,Credit 500,Pack 0", "Credit 1000,Credit 500,Pack 0", "Credit 500,Pack 0" }, paid);
        // The best stars, 3, are kept even though the last clear had only 1.
        Assert.Equal(3, challenges.GetCurrentChallenge().stars);
        Assert.Contains("{\"challengeName\":\"Challenge01\",\"stars\":3}", File.ReadAllText(Path.Combine(InProcessGame.SaveFolder, "challenges1_21.json")));
    }

    [Theory]
    [InlineData(10f, false, 2)]
    [InlineData(1e9f, false, 1)]
    [InlineData(1e9f, true, 3)]
    public void ClearedNormalMatchCountsStarsByTheBases(float factoryDamage, bool tutorial, int stars)
    {
        // The factory is hit after 300 frames; 250 more frames let enemies spawn, then all are
        // killed and 2 frames let the match clear.
        WaveController wave = StartMatch(300);
        ChallengeData data = ChallengeController.Instance.GetCurrentChallengeData();
        // This flag sits on challenge data shared by the whole process, so the finally block sets
        // it back.
        data.isTutorial = tutorial;
        try
        {
            Base(GameUtils.BaseID.FACTORY).TakeDamage(factoryDamage);
            InProcessGame.Frames(250);
            EnemyController.Instance.DamageAllEnemies(float.MaxValue);
            InProcessGame.Frames(2);

            Assert.Equal(WaveController.EMatchStatus.Cleared, wave.MatchStatus);
            Assert.Equal(stars, ChallengeController.Instance.GetCurrentChallenge().stars);
        }
        finally
        {
            data.isTutorial = false;
        }
    }

    [Fact]
    public void MusicFadesInOnEachSceneAndOutOnRequestAndSoundsPlay()
    {
        InProcessGame.Start();
        AudioManager audio = AudioManager.Instance;
        // Source 1 plays music and source 0 plays sounds.
        AudioSource music = audio.GetComponents<AudioSource>()[1];
        // The saved (default half) sound volume applies from the start.
        Assert.Equal(0.5f, audio.GetComponents<AudioSource>()[0].volume);
        audio.SetMusicVolume(0.6f);

        FlowStateController.Instance.SetState(FlowStateController.FlowStates.Menu);
        InProcessGame.Frames(15);
        Assert.Equal("Sounds/MenuMusic", music.clip.name);
        // Fifteen frames into the fade-in the volume is about halfway to the 0.6 target; by 35
        // frames it has reached 0.6.
        Assert.InRange(music.volume, 0.25f, 0.35f);
        InProcessGame.Frames(20);
        Assert.Equal(0.6f, music.volume, 3);

        FlowStateController.Instance.SetState(FlowStateController.FlowStates.Battle);
        InProcessGame.Frames(35);
        Assert.StartsWith("Sounds/BattleMusic", music.clip.name);
        Assert.Equal(0.6f, music.volume, 3);

        audio.FadeOutBattleMusic();
        InProcessGame.Frames(15);
        // The fade-out follows the same timing and stops the source once it reaches zero.
        Assert.InRange(music.volume, 0.25f, 0.35f);
        Assert.True(music.isPlaying);
        InProcessGame.Frames(20);
        Assert.Equal(0f, music.volume);
        Assert.False(music.isPlaying);

        // The menu music started during a fade-out ends it and keeps playing.
        audio.FadeOutBattleMusic();
        FlowStateController.Instance.SetState(FlowStateController.FlowStates.Menu);
        InProcessGame.Frames(45);
        Assert.True(music.isPlaying);
        Assert.Equal(0.6f, music.volume, 3);

        // Printed swaps Console.Out only while the action runs. Each sound prints "[sound] " and
        // its resource path, and the "\r" characters are removed so line endings match on every
        // platform.
        string printed = InProcessGame.Printed(() =>
        {
            audio.PlaySound(AudioManager.ESoundType.MatchWon);
            audio.PlaySound(Resources.Load<AudioClip>("Sounds/Any"));
        });
        Assert.Equal("[sound] Sounds/MatchWon\n[sound] Sounds/Any\n", printed.Replace("\r", ""));
    }
}
