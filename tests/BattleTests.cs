/*
 * End-to-end and in-process checks of the battle. BattleJobTests runs the whole program through
 * HostRun with command lists ("frames", "click", "show", "tap") and matches the printed text and
 * the JSON save files. Its save contents are built by serializing BattleRuleTests.Cleared and
 * Levels. BattleRuleTests drives the game inside the test process: StartBattle sets progress,
 * weapons, upgrade levels and consumables before the Battle scene loads. Each test then calls game
 * methods, runs frames through InProcessGame, Tap or FramesUntil, and reads controller state, UI
 * texts and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using BaseID = GameUtils.BaseID;
using Up = GameUtils.EWeaponUpgrade;

/// <summary>
/// The battle jobs (15-20) through the host, as a player drives them: Play in the menu, frames,
/// clicks, taps, the texts on screen and the save files. A save folder may hold the game's own
/// files first (unlocked weapons, challenge progress, upgrade levels).
/// </summary>
public class BattleJobTests
{
    /// <summary>
    /// Path prefix of the challenge start panel; it ends in a slash so child names such as
    /// "StartBtn" can be appended directly.
    /// </summary>
    const string StartPanel = "BattleUICanvas/ChallengeStartContainer/ChallengeStartPanel/";

    /// <summary>
    /// JSON for challenges1_21.json in a new save folder. With Cleared(1), one challenge carries a
    /// star, and the tests expect "Level 2" to be offered.
    /// </summary>
    static string Cleared(int count)
    {
        return JsonConvert.SerializeObject(BattleRuleTests.Cleared(count));
    }

    /// <summary>
    /// JSON for upgrades1_21.json: only `weapon` gets the given levels, and every other entry is 0.
    /// </summary>
    static string Levels(BaseID weapon, params (Up, int)[] levels)
    {
        return JsonConvert.SerializeObject(BattleRuleTests.Levels(weapon, levels));
    }

    /// <summary>
    /// Every run first waits 60 frames and presses the menu's Play button, so the given commands
    /// start in the battle. The result is everything the host printed.
    /// </summary>
    static string Battle(string folder, params string[] commands)
    {
        return HostRun.Run(folder, new[] { "frames 60", "click MenuUICanvas/PlayButton" }.Concat(commands).ToArray());
    }

    /// <summary>
    /// "show Bases" at frame 5 must print nothing. The buildings and the start panel appear by
    /// frame 30.
    /// </summary>
    [Fact]
    public void BattleStartShowsTheChallengeAndPlacesTheBuildingsOnceTheMarkersScaled()
    {
        // Level 2 has grind cards: six slots by rarity, the amount and a start button.
        string grind = Battle(HostRun.NewSaveFolder("challenges1_21.json", Cleared(1)), "frames 5", "show Bases", "show BattleUICanvas/PauseButton",
            "frames 25", "show", "click " + StartPanel + "StartBtn");
        // Nothing under Bases/ may print before the pause button's label. If "PauseButton/Label"
        // never prints, IndexOf gives -1 and Substring throws, so the test also fails that way.
        Assert.DoesNotContain("Bases/", grind.Substring(0, grind.IndexOf("PauseButton/Label")));
        HostRun.AssertInOrder(grind, "Bases/FACTORY/ProductionUI/ProductionText: Reload x1", "Bases/DEPOT/ProductionUI/ProductionText: Repair x1",
            StartPanel + "ChallengeNameField: Level 2 - Harbour Siege",
            "(0)/NameText: Missile Ground damage", "(0)/RarityRareText: Rare", "(1)/NameText: Artillery Ammo", "(1)/RarityUncommonText: Uncommon",
            "(5)/NameText: Missile Regeneration", "(5)/RarityCommonText: Common", "qtyText: 1 - 3 cards", "StartBtn/Label: Start");
        // The host prints "cannot click" for a refused click, as the Last Stand case below shows,
        // so here the start button accepted the click.
        Assert.DoesNotContain("cannot click", grind);

        // Level 13 is a Last Stand without grind cards: no start button.
        string lastStand = Battle(HostRun.NewSaveFolder("challenges1_21.json", Cleared(12)), "frames 30", "show BattleUICanvas", "click " + StartPanel + "StartBtn");
        Assert.Contains(StartPanel + "ChallengeNameField: Last Stand 13 - Endless Night", lastStand);
        Assert.DoesNotContain("qtyText", lastStand);
        Assert.Contains("cannot click " + StartPanel + "StartBtn", lastStand);
    }

    [Fact]
    public void WeaponsArePlacedOnTheLabelledPositionsFromTheSelectionPanel()
    {
        // A fresh folder has no weapon file, so only the artillery is placed, holding 6 rounds,
        // and no selection panel or position labels are shown.
        string alone = Battle(HostRun.NewSaveFolder(), "frames 30", "show");
        Assert.Contains("RadarScanMask/Weapons/ARTILLERY/WeaponCanvas/AmmoText: 6", alone);
        Assert.DoesNotContain("WeaponSelectionPanel", alone);
        Assert.DoesNotContain("WeaponPosition", alone);

        // "[1,5]" is the unlocked weapon list that unlocking Flak after Artillery saves (see
        // WeaponUnlocksShowTheirPopupOnceAndAreSaved). Flak's ground level 2 plus air level 1 is
        // shown as rank "Lv. 3".
        string two = Battle(HostRun.NewSaveFolder("weaponcontroller1_21.json", "[1,5]", "upgrades1_21.json", Levels(BaseID.FLAK, (Up.GROUND, 2), (Up.AIR, 1))),
            "frames 30", "show WeaponPosition (1)", "show WeaponPosition (2)", "show WeaponSelectionPanel",
            "click WeaponSelectionPanel/FLAK", "frames 5", "show WeaponSelectionPanel", "click WeaponSelectionPanel/ARTILLERY", "frames 2",
            "show", "tap 540 1000", "show RadarScanMask");
        // Expected sequence: both position labels, both ranks, the Flak pick, a panel showing only
        // the Artillery, the Artillery pick, both placed weapons, then a tap that fires the
        // artillery (6 to 5 rounds) while Flak keeps 8.
        HostRun.AssertInOrder(two, "WeaponPosition (1)/BaseName: Position 1", "WeaponPosition (2)/BaseName: Position 2",
            "WeaponSelectionPanel/ARTILLERY/TextWeaponRank:  Lv. 0", "WeaponSelectionPanel/FLAK/TextWeaponRank:  Lv. 3",
            "[event] weaponSelected", "WeaponSelectionPanel/ARTILLERY/TextWeaponRank:  Lv. 0", "[event] weaponSelected",
            "Weapons/FLAK/WeaponCanvas/AmmoText: 8", "Weapons/ARTILLERY/WeaponCanvas/AmmoText: 6",
            "[sound] Sounds/WeaponFire", "Weapons/FLAK/WeaponCanvas/AmmoText: 8", "Weapons/ARTILLERY/WeaponCanvas/AmmoText: 5");
        // Split at the selection events: steps[0] comes before the first pick, steps[1] between
        // the two picks, and steps[2] after the second.
        string[] steps = two.Split("[event] weaponSelected");
        Assert.DoesNotContain("FLAK/TextWeaponRank", steps[1]);
        Assert.DoesNotContain("WeaponSelectionPanel", steps[2]);
        Assert.DoesNotContain("WeaponPosition", steps[2]);
        // Missile is not in the unlocked list, so it must never appear.
        Assert.DoesNotContain("MISSILE", two);
    }

    [Fact]
    public void WavesRunWithTheirBarAndNextWaveButtonUntilTheLevelIsCleared()
    {
        string folder = HostRun.NewSaveFolder();
        // Timeline after Play: wave 1 runs, the next-wave countdown shows at about 3 seconds, and
        // an early "Start wave" pays +150 as flying text. The 900 frames after that are enough to
        // clear wave 2.
        string normal = Battle(folder, "frames 200", "show BattleUICanvas", "frames 95", "show BattleUICanvas",
            "click BattleUICanvas/WaveStartButton", "show FlyingText", "frames 1", "show BattleUICanvas", "frames 900", "show BattleUICanvas");
        HostRun.AssertInOrder(normal, "WaveField: Wave 01/02", "NotificationField: Wave 1",
            "WaveNextField: Next wave in 3 sec", "WaveStartButton/Label: Start wave", "FlyingText(Clone): +150",
            "WaveField: Wave 02/02", "NotificationField: Wave 2", "MatchEndInfoTitle: Level cleared", "WaveBonusScore: +150");
        // Progress 2.0 for WAVES_3 matches the two waves of this level.
        Assert.Contains("{\"achievementID\":\"WAVES_3\",\"achievementProgress\":2.0", HostRun.ReadSave(folder, "achievements1_21.json"));

        // A Last Stand loops its two waves in rounds.
        string lastStand = Battle(HostRun.NewSaveFolder("challenges1_21.json", Cleared(12)), "frames 30", "click WeaponSelectionPanel/FLAK", "frames 5",
            "click WeaponSelectionPanel/MISSILE", "frames 1500", "show BattleUICanvas");
        // After 1500 frames the counter reads "Wave 03" of the looping Last Stand. "\r" is removed
        // so the "\n" match also works where lines end in CRLF.
        Assert.Contains("BattleUICanvas/WaveField: Wave 03\n", lastStand.Replace("\r", ""));
        Assert.DoesNotContain("MatchEndInfoTitle", lastStand);
    }

    [Fact]
    public void AKillPaysItsCreditsAndTheScoreCountsUp()
    {
        // Tapping the first enemy's spot at frame 300 kills it. The score then counts up over
        // later frames (1, 16, 20) instead of jumping to 20.
        string folder = HostRun.NewSaveFolder();
        // The first enemy of wave 1 is where this shot lands.
        string output = Battle(folder, "frames 300", "tap 371 1165", "frames 38", "show FlyingText", "show BattleUICanvas/ScoreField",
            "frames 15", "show BattleUICanvas/ScoreField", "frames 30", "show BattleUICanvas/ScoreField");
        HostRun.AssertInOrder(output, "[sound] Sounds/Explosion", "FlyingText(Clone): +20",
            "ScoreField: 000001", "ScoreField: 000016", "ScoreField: 000020");
        // The kill's 20 credits are written to the currency save.
        Assert.Contains("\"credits\":20,", HostRun.ReadSave(folder, "currency1_21.json"));
    }
}

/// <summary>
/// The battle's rules and the public calls the game makes (jobs 19-21, 25-27), on the one
/// in-process game: each test sets the progress, weapons and levels it needs, then loads Battle.
/// </summary>
public class BattleRuleTests
{
    const BaseID Artillery = BaseID.ARTILLERY;
    const BaseID Flak = BaseID.FLAK;
    const BaseID Rockets = BaseID.ROCKETS;

    /// <summary>
    /// Thirteen challenges named "Challenge01" to "Challenge13" ("D2" pads to two digits). The
    /// first `count` get one star and the rest none. For example, Cleared(12) leaves only
    /// Challenge13 unstarred, which the tests expect to be "Last Stand 13". A count of 13 or more
    /// stars all of them.
    /// </summary>
    internal static List<ChallengeController.Challenge> Cleared(int count)
    {
        return Enumerable.Range(1, 13).Select(i => new ChallengeController.Challenge { challengeName = "Challenge" + i.ToString("D2"), stars = i <= count ? 1 : 0 }).ToList();
    }

    /// <summary>
    /// Builds a table covering every weapon ID below SUPPORTCOUNT and every upgrade below COUNT.
    /// FirstOrDefault returns a default tuple with level 0 for upgrades not listed, so
    /// Levels(BaseID.NONE) with no pairs is all zeros. If an upgrade is listed twice, the first
    /// pair wins.
    /// </summary>
    internal static Dictionary<BaseID, Dictionary<Up, int>> Levels(BaseID weapon, params (Up upgrade, int level)[] levels)
    {
        return Enumerable.Range(0, (int)BaseID.SUPPORTCOUNT).ToDictionary(w => (BaseID)w, w => Enumerable.Range(0, (int)Up.COUNT)
            .ToDictionary(u => (Up)u, u => (BaseID)w == weapon ? levels.FirstOrDefault(l => l.upgrade == (Up)u).level : 0));
    }

    static WeaponController Weapons
    {
        // Shorthand for the live weapon controller, which each test's StartBattle or Start call
        // sets up.
        get { return WeaponController.Instance; }
    }

    // The challenge after `cleared` ones, with these weapons unlocked; a lone artillery is placed.
    static void StartBattle(int cleared, BaseID[] weapons, Dictionary<BaseID, Dictionary<Up, int>> levels = null)
    {
        // Each call starts a fresh in-process game. Its state is set through the Load calls before
        // the Battle scene is loaded, so the scene starts with this progress, these weapons and
        // these levels.
        InProcessGame.Start();
        ChallengeController.Instance.LoadChallenges(Cleared(cleared));
        WeaponController.Instance.LoadWeaponController(weapons.ToList());
        UpgradeController.Instance.LoadUpgrades(levels ?? Levels(BaseID.NONE));
        // One of each of the five consumables. Index 2 is the Reload that the ammo test spends,
        // which turns the save into "[1,1,0,1,1]".
        ConsumableController.Instance.LoadConsumables(new[] { 1, 1, 1, 1, 1 });
        InProcessGame.Load("Battle", 20);
    }

    /// <summary>
    /// Runs one frame, then checks, and returns how many frames this call ran, so a condition met
    /// after the first frame gives 1. At deltaTime 1/30, the 900-frame limit is 30 seconds of game
    /// time.
    /// </summary>
    static int FramesUntil(Func<bool> done)
    {
        for (int frames = 1; frames <= 900; frames++)
        {
            InProcessGame.Frames(1);
            if (done())
            {
                return frames;
            }
        }
        throw new Xunit.Sdk.XunitException("still waiting after 900 frames");
    }

    static void Tap(float x, float y)
    {
        // The pointer is set first so that the single frame run next sees the press.
        EngineHost.SetPointer(new Vector3(x, y, 0f));
        EngineHost.RunFrame();
    }

    static void Click(string path)
    {
        // Invokes the listeners directly. Unlike the host's click command, this does not check
        // IsInteractable.
        GameObject.Find(path).GetComponent<Button>().onClick.Invoke();
    }

    static string TextAt(string path)
    {
        return GameObject.Find(path).GetComponent<Text>().text;
    }

    static string[] FlyingTexts()
    {
        // The texts of every Text under the "FlyingText" object, so the popups currently on
        // screen.
        return GameObject.Find("FlyingText").GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
    }

    static int Ammo(BaseID weapon)
    {
        return Weapons.ActiveWeapons[weapon].CurrentAmmo;
    }

    /// <summary>
    /// Same levels, two modes. With the cap at 3, ground 5, health 4 and reload 6 drop to 145, 650
    /// and 8 rounds in the Last Stand. Air 1, regen 2, speed 2 and the radius levels are under the
    /// cap, so their values match in both rows.
    /// </summary>
    [Theory]
    [InlineData(0, 185f, 700f, "9")]   // Normal: no level cap
    [InlineData(12, 145f, 650f, "8")]   // Last Stand: levels capped at 3 in play, not on display
    public void StatsFollowTheUpgradeLevelsAndTheLastStandCap(int cleared, float ground, float health, string ammo)
    {
        StartBattle(cleared, new[] { Artillery }, Levels(Artillery, (Up.GROUND, 5), (Up.AIR, 1), (Up.HEALTH, 4), (Up.RELOAD, 6),
            (Up.REGEN, 2), (Up.SPEED, 2), (Up.EXPLOSION_RADIUS, 1), (Up.VISIBILITY_RADIUS, 2)));
        Assert.Equal(ground, Weapons.GetWeaponBaseStat(Artillery, Up.GROUND));
        Assert.Equal(health, Weapons.ActiveWeapons[Artillery].MaxHealth);
        Assert.Equal(ammo, Ammo(Artillery).ToString());
        Assert.Equal(55f, Weapons.GetWeaponBaseStat(Artillery, Up.AIR));
        Assert.Equal(2.7f, Weapons.GetWeaponBaseStat(Artillery, Up.REGEN), 4);

        Up[] upgrades = { Up.GROUND, Up.AIR, Up.HEALTH, Up.RELOAD, Up.REGEN, Up.SPEED, Up.EXPLOSION_RADIUS, Up.VISIBILITY_RADIUS };
        // One expected list serves both rows, so the displayed strings use the uncapped levels
        // even in a Last Stand.
        Assert.Equal(new[] { "185 DMG", "55 DMG", "700", "9", "2.7 SEC", "660 M/S", "17 M", "550 M" },
            upgrades.Select(u => Weapons.GetWeaponBaseStatWithString(Artillery, u)));
        // Writes into the live level table, so the Laser row now reports radius level 3.
        UpgradeController.Instance.Upgrades[BaseID.LASER][Up.EXPLOSION_RADIUS] = 3;
        Assert.Equal(new[] { "0.15 M", "0.3 SEC", "200 DMG" }, new[] { Weapons.GetWeaponBaseStatWithString(BaseID.LASER, Up.EXPLOSION_RADIUS),
            Weapons.GetWeaponBaseStatWithString(BaseID.LASER, Up.SPEED), Weapons.GetWeaponBaseStatWithString(BaseID.ROCKETS, Up.AIR) });

        // 250 x 1.13 = 282.5 lies halfway: it rounds away from zero to 285.
        WeaponData flak = Weapons.FindWeaponData(Flak);
        float power = flak.groundPower;
        // The WeaponData object is changed in place, so its ground power is restored in finally,
        // even if the assertion fails, so that later reads in this process see the original value.
        try
        {
            flak.groundPower = 250f;
            UpgradeController.Instance.Upgrades[Flak][Up.GROUND] = 1;
            Assert.Equal(285f, Weapons.GetWeaponBaseStat(Flak, Up.GROUND));
        }
        finally
        {
            flak.groundPower = power;
        }
    }

    [Fact]
    public void FewerGrindCardsThanSlotsFillTheFirstSlotsAndTheBattleStarts()
    {
        // No StartBattle here: only progress is loaded, so the challenge data can be changed
        // before the scene is built.
        InProcessGame.Start();
        ChallengeController.Instance.LoadChallenges(Cleared(1));
        ChallengeData level2 = ChallengeController.Instance.GetCurrentChallengeData();
        // Leaves three rarities for six card slots; the first slots are filled and the battle must
        // load without an exception being printed.
        level2.grindCardRarities = level2.grindCardRarities.Take(3).ToArray();
        string printed = InProcessGame.Printed(() => InProcessGame.Load("Battle", 20));
        Assert.DoesNotContain("[exception]", printed);
        Assert.Equal("Laser Air damage", TextAt("BattleUICanvas/ChallengeStartContainer/ChallengeStartPanel/RewardWindow (1)/rewardDescription (2)/NameText"));
    }

    [Fact]
    public void BoostsMultiplyDamageProjectileSpeedAndRegeneration()
    {
        // Base artillery shells carry 100 ground, 50 air and 600 speed, as the ProjectileSpeed
        // shot below shows. The Damage boost doubles both powers, and ProjectileSpeed doubles the
        // speed.
        StartBattle(0, new[] { Artillery });
        BoostController.Instance.CurrentBoost = BoostController.EBoostType.Damage;
        Tap(540f, 1000f);
        // Single() requires exactly one shell alive. The 40 frames before the second tap let the
        // first shell finish.
        MovingWeaponObject shot = UnityEngine.Object.FindObjectsOfType<MovingWeaponObject>().Single();
        Assert.Equal((200f, 100f, 600f), (shot.GroundPower, shot.AirPower, shot.SetSpeed));

        InProcessGame.Frames(40);
        BoostController.Instance.CurrentBoost = BoostController.EBoostType.ProjectileSpeed;
        Tap(540f, 1000f);
        shot = UnityEngine.Object.FindObjectsOfType<MovingWeaponObject>().Single();
        Assert.Equal((100f, 50f, 1200f), (shot.GroundPower, shot.AirPower, shot.SetSpeed));

        BoostController.Instance.CurrentBoost = BoostController.EBoostType.RegenSpeed;
        int ammo = Ammo(Artillery);
        // The first wait lines up with a regeneration tick. The next round then takes about 45
        // frames, half of the 90 frames seen at regen level 0 in the ammo test.
        FramesUntil(() => Ammo(Artillery) == ammo + 1);
        Assert.InRange(FramesUntil(() => Ammo(Artillery) == ammo + 2), 44, 46);
    }

    [Fact]
    public void AmmoStartsWithItsUpgradeRegeneratesTwiceAsFastWhenEmptyAndTheReloadButtonRefills()
    {
        const string reload = "BattleUICanvas/ConsumablesPanel/ConsumableButton (2)";
        // Reload level 2 starts the artillery with 7 rounds, against 6 at level 0 and 9 at level 6
        // in the stats test.
        StartBattle(0, new[] { Artillery }, Levels(Artillery, (Up.RELOAD, 2)));
        Assert.Equal("7", TextAt("RadarScanMask/Weapons/ARTILLERY/WeaponCanvas/AmmoText"));
        FramesUntil(() => Ammo(Artillery) == 8);
        // Empties the gun: from 8 rounds, -8 leaves 0.
        Weapons.AddAmmo(Artillery, -8);
        // From empty, the first round comes in about 45 frames (1.5 s) and the next at the normal
        // pace of about 90 frames (3 s).
        Assert.InRange(FramesUntil(() => Ammo(Artillery) == 1), 44, 46);
        Assert.InRange(FramesUntil(() => Ammo(Artillery) == 2), 89, 91);

        // Reload: twice the base 6 rounds in about a second (a round at most a frame), then the
        // normal pace again from where it was.
        Click(reload);
        Assert.Equal(("Reload", "0"), (TextAt(reload + "/Label"), TextAt(reload + "/AmountText")));
        // From 2 rounds to 14 is 12 rounds, twice the base 6, in about 36 to 42 frames.
        Assert.InRange(FramesUntil(() => Ammo(Artillery) == 14), 36, 42);
        Assert.InRange(FramesUntil(() => Ammo(Artillery) == 15), 30, 95);
        // The spent Reload lowers entry 2 of the consumables save from 1 to 0.
        Assert.Equal("[1,1,0,1,1]", HostRun.ReadSave(InProcessGame.SaveFolder, "consumables1_21.json"));
    }

    [Fact]
    public void ATapFiresTheSelectedWeaponOrSelectsANearWeaponUnlessAnEnemyIsNearerThanIt()
    {
        StartBattle(0, new[] { Artillery, Rockets });
        // Empty achievements, so SHOTS_10 counts only this test's shots.
        AchievementController.Instance.LoadAchievements(new List<AchievementController.Achievement>());
        Transform panel = GameObject.Find("WeaponSelectionPanel").transform;
        // The panel's x moves from 300 to 780 after Rockets is picked.
        Assert.Equal(300f, panel.position.x);
        Click("WeaponSelectionPanel/ROCKETS");
        InProcessGame.Frames(5);
        Assert.Equal(780f, panel.position.x);
        Click("WeaponSelectionPanel/ARTILLERY");
        FramesUntil(() => EnemyController.Instance.AliveEnemies.Count > 0);
        Transform enemy = EnemyController.Instance.AliveEnemies[0].transform;
        Assert.Equal(Artillery, Weapons.SelectedWeaponID);

        // Rockets (300, 450) are 50 from the tap; the enemy nearer: the selected artillery fires.
        enemy.position = new Vector3(300f, 540f, 0f);
        Assert.Equal((Artillery, 1), TapAndSee(300f, 500f));
        // The enemy farther than the rockets: they are selected, nothing fires.
        enemy.position = new Vector3(300f, 600f, 0f);
        Assert.Equal((Rockets, 0), TapAndSee(300f, 500f));
        // No enemy near: the artillery tapped near is selected; tapped near again, it fires; at once
        // again, it is cooling down; its shell explodes.
        string printed = InProcessGame.Printed(() =>
        {
            // Artillery is selected by tapping near it, the second tap fires it, and a third tap
            // at once finds it still cooling down ("WeaponEmpty"). The 30 frames let that shell
            // explode.
            Assert.Equal((Artillery, 0), TapAndSee(780f, 500f));
            InProcessGame.Frames(15);
            Assert.Equal((Artillery, 1), TapAndSee(780f, 500f));
            Assert.Equal((Artillery, 0), TapAndSee(780f, 500f));
            InProcessGame.Frames(30);
        });
        HostRun.AssertInOrder(printed, "[sound] Sounds/WeaponSelect", "[sound] Sounds/WeaponFire", "[sound] Sounds/WeaponEmpty", "[sound] Sounds/Explosion");

        // Rockets fire five shells for one round.
        enemy.position = new Vector3(540f, 1600f, 0f);
        Assert.Equal((Rockets, 0), TapAndSee(300f, 500f));
        int rounds = Ammo(Rockets);
        Assert.Equal((Rockets, 5), TapAndSee(540f, 1000f));
        Assert.Equal(rounds - 1, Ammo(Rockets));
        InProcessGame.Frames(1);
        // Progress 3.0 is two artillery shots plus one rockets round, not its five shells, so a
        // round counts once. The file is read after one more frame.
        Assert.Contains("{\"achievementID\":\"SHOTS_10\",\"achievementProgress\":3.0", HostRun.ReadSave(InProcessGame.SaveFolder, "achievements1_21.json"));
    }

    // The selected weapon after the tap and the shots it fired.
    static (BaseID, int) TapAndSee(float x, float y)
    {
        // Counts live shells before the tap; the count after the tap minus this one gives the
        // shells that tap frame created.
        int shots = UnityEngine.Object.FindObjectsOfType<MovingWeaponObject>().Length;
        Tap(x, y);
        return (Weapons.SelectedWeaponID, UnityEngine.Object.FindObjectsOfType<MovingWeaponObject>().Length - shots);
    }

    [Fact]
    public void OneExplosionsKillsPayTheMultiKillBonusAndLootGoldAddsToTheScore()
    {
        StartBattle(0, new[] { Artillery });
        FramesUntil(() => EnemyController.Instance.AliveEnemies.Count == 2);
        // The second enemy comes half through the 4 s wave; the wave's bar shows it.
        Assert.InRange(GameObject.Find("BattleUICanvas/WaveProgression").GetComponent<Slider>().value, 0.45f, 0.55f);
        int credits = CurrencyController.Instance.Currency.credits;
        int gold = CurrencyController.Instance.Currency.gold;
        int score = WaveController.Instance.CurrentScore;

        // One explosion large enough to reach both live enemies.
        Weapons.SpawnExplosion(new Vector3(540f, 1500f, 0f), 1000f, 1000f, 2000f);
        InProcessGame.Frames(1);
        Assert.Empty(EnemyController.Instance.AliveEnemies);
        // Each kill pays 20 credits, plus 100 for the double kill.
        Assert.Equal(credits + 2 * 20 + 100, CurrencyController.Instance.Currency.credits);
        Assert.Contains("Double kill!", FlyingTexts());
        Assert.Contains("+100", FlyingTexts());

        WaveController.Instance.AddGold(5, Vector3.zero, GameUtils.GoldSource.LootDrop, FlyingTextObject.EFlyingTextDirection.Up);
        Assert.Equal(gold + 5, CurrencyController.Instance.Currency.gold);
        // 145 = 2 × 20 for the kills + 100 bonus + 5 gold, because the score was read before the
        // explosion.
        Assert.Equal(score + 145, WaveController.Instance.CurrentScore);
        Assert.Contains("+5", FlyingTexts());
    }

    [Theory]
    [InlineData(BaseID.CITY, WaveController.EMatchStatus.Failed)]
    [InlineData(BaseID.ARTILLERY, WaveController.EMatchStatus.Failed)]   // no weapon left
    [InlineData(BaseID.FACTORY, WaveController.EMatchStatus.OnGoing)]
    public void LosingTheCityOrTheLastWeaponFailsTheMatch(BaseID lost, WaveController.EMatchStatus status)
    {
        StartBattle(0, new[] { Artillery });
        FramesUntil(() => WaveController.Instance.InitWaveStarted);
        // The Battle scene's bases are the city, the two buildings and the one placed weapon,
        // compared unordered.
        Assert.Equal(new[] { BaseID.CITY, BaseID.FACTORY, BaseID.DEPOT, Artillery }.OrderBy(b => b), BaseController.Instance.Bases.Keys.OrderBy(b => b));

        BaseObject target = BaseController.Instance.Bases[lost].GetComponent<BaseObject>();
        string printed = InProcessGame.Printed(() =>
        {
            // Damage equal to MaxHealth destroys the base; the two frames let its removal and the
            // match check run.
            target.TakeDamage(target.MaxHealth);
            InProcessGame.Frames(2);
        });
        Assert.False(BaseController.Instance.Bases.ContainsKey(lost));
        Assert.Equal(status, WaveController.Instance.MatchStatus);
        if (status == WaveController.EMatchStatus.Failed)
        {
            Assert.Equal("Level failed", TextAt("BattleUICanvas/prefab_matchEndPanel/MatchEndInfoTitle"));
            Assert.True(WaveController.Instance.MenuButton.IsInteractable());
            Assert.NotNull(GameObject.Find("BattleUICanvas/prefab_matchEndPanel/RetryButton"));
            Assert.Contains("[sound] Sounds/MatchLost", printed);
            // A failed match leaves the current challenge at 0 stars.
            Assert.Equal(0, ChallengeController.Instance.GetCurrentChallenge().stars);
        }
    }

    [Fact]
    public void ABoostBonusShowsItsNameAndEndsAfterTwentySeconds()
    {
        StartBattle(0, new[] { Artillery });
        // A fixed seed makes the random boost pick repeatable. The table names all four boost
        // types, so the lookup works whichever one is picked.
        UnityEngine.Random.InitState(3);
        BoostController.Instance.AwardBoostBonus(new Vector3(540f, 900f, 0f));
        var names = new Dictionary<BoostController.EBoostType, string> {
            { BoostController.EBoostType.Damage, "Damage boost" }, { BoostController.EBoostType.RegenSpeed, "Regen boost" },
            { BoostController.EBoostType.ProjectileSpeed, "Projectile speed boost" }, { BoostController.EBoostType.RadarFrequency, "Radar boost" } };
        string name = names[BoostController.Instance.CurrentBoost];
        Assert.Equal(name, TextAt("BattleUICanvas/BoostPanel/BoostNameField"));
        Assert.Contains(name, FlyingTexts());

        InProcessGame.Frames(30);
        // 30 frames at 1/30 s is 1 second, leaving 19.0 of the 20 seconds.
        Assert.Equal("19.0sec", TextAt("BattleUICanvas/BoostPanel/BoostTimerField"));
        // 30 + 571 = 601 frames, just past 600 frames (20 seconds). After expiry the timer shows
        // "0.0" without "sec", and the name is blank.
        InProcessGame.Frames(571);
        Assert.Equal(BoostController.EBoostType.None, BoostController.Instance.CurrentBoost);
        Assert.Equal("0.0", TextAt("BattleUICanvas/BoostPanel/BoostTimerField"));
        Assert.Equal("", TextAt("BattleUICanvas/BoostPanel/BoostNameField"));
    }

    [Fact]
    public void BuildingsRegisterAndShowTheConsumablesTheyProduce()
    {
        StartBattle(0, new[] { Artillery });
        BuildingController buildings = BuildingController.Instance;
        Assert.Equal(new[] { BaseID.FACTORY, BaseID.DEPOT }, buildings.ActiveBuildings.Keys);

        // Using a Reload empties the factory's production label. Pulse is not the depot's product,
        // so "Repair x1" stays.
        buildings.ConsumableConsumed(LootObject.ELootType.Reload);
        buildings.ConsumableConsumed(LootObject.ELootType.Pulse);
        Assert.Null(GameObject.Find("Bases/FACTORY/ProductionUI"));
        Assert.Equal("Repair x1", TextAt("Bases/DEPOT/ProductionUI/ProductionText"));

        BaseObject depot = buildings.ActiveBuildings[BaseID.DEPOT].GetComponent<BaseObject>();
        depot.TakeDamage(depot.MaxHealth);
        InProcessGame.Frames(1);
        Assert.Equal(new[] { BaseID.FACTORY }, buildings.ActiveBuildings.Keys);
        // Consuming Repair while no depot is registered must not fail.
        buildings.ConsumableConsumed(LootObject.ELootType.Repair);

        // Loading with type Object accepts a GameObject, so the BuildingPrefab layout file is
        // returned and cast here.
        var rebuilt = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("BuildingPrefab"), new Vector3(950f, 250f, 0f), Quaternion.identity);
        buildings.RegisterBuilding(BaseID.DEPOT, rebuilt);
        InProcessGame.Frames(1);
        BuildingObject building = rebuilt.GetComponent<BuildingObject>();
        // After one frame, the registered copy takes the DEPOT ID, produces Repair with 400 health
        // and rejoins the bases.
        Assert.Equal((BaseID.DEPOT, GameUtils.EConsumable.Repair, 400f), (building.BaseID, building.ConsumableProduction, building.Health));
        Assert.True(BaseController.Instance.Bases.ContainsKey(BaseID.DEPOT));
        Assert.Equal("Repair x1", rebuilt.GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void WeaponUnlocksShowTheirPopupOnceAndAreSaved()
    {
        InProcessGame.Start();
        ChallengeController.Instance.LoadChallenges(Cleared(0));
        WeaponController.Instance.LoadWeaponController(new List<BaseID> { Artillery });
        // The menu scene is used so the unlock popup can appear in MenuUICanvas.
        InProcessGame.Load("Menu", 5);
        const string popup = "MenuUICanvas/UnlockedWeaponPopup";
        Assert.Null(GameObject.Find(popup));

        Weapons.UnlockWeapon(Flak);
        Assert.Equal("Flak unlocked at level 1!", TextAt(popup + "/PopupText"));
        InProcessGame.Frames(1);
        // The new unlock list is saved by the next frame; "[1,5]" stands for Artillery and Flak.
        Assert.Equal("[1,5]", HostRun.ReadSave(InProcessGame.SaveFolder, "weaponcontroller1_21.json"));
        Click(popup + "/CloseButton");
        // Flak is already unlocked, so no popup opens again.
        Weapons.UnlockWeapon(Flak);
        Assert.Null(GameObject.Find(popup));

        Weapons.UnlockStandardWeaponByLevel(8);
        Assert.Equal("Missile unlocked at level 2!", TextAt(popup + "/PopupText"));
        // Showing the level-4 advanced unlock appends a line to the open popup text but does not
        // unlock Laser.
        Weapons.ShowUnlockAdvancedWeaponByLevel(4);
        Assert.Equal("Missile unlocked at level 2!\nLaser unlocked at level 4!", TextAt(popup + "/PopupText"));
        Assert.False(Weapons.IsWeaponUnlocked(BaseID.LASER));
        Weapons.UnlockWeaponByLevel(6);
        // Level 6 unlocks everything up to Railgun, and the list keeps unlock order.
        Assert.Equal(new[] { Artillery, Flak, BaseID.MISSILE, BaseID.LASER, BaseID.RAILGUN }, Weapons.UnlockedWeapons);

        Weapons.ResetWeaponController();
        InProcessGame.Frames(1);
        // After a reset, loading null gives the starting list with only the Artillery.
        Weapons.LoadWeaponController(null);
        Assert.Equal(new[] { Artillery }, Weapons.UnlockedWeapons);
    }
}
