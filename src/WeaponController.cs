/*
 * Runs the player's weapons in battle and keeps the list of unlocked weapons between sessions.
 * Awake creates pool containers and per-weapon timer tables, and Update waits until DataController
 * reports weapon data loaded. After that, each unpaused battle frame finds the empty weapon
 * positions once, drives the selection panel that places a weapon on each position, turns taps
 * into selection or firing, and advances the ammo-regeneration and cooldown timers. Weapon stats
 * are worked out on demand from WeaponData assets, UpgradeController levels, an optional LastStand
 * level cap and the current BoostController boost. Projectiles, target markers and explosions are
 * reused through queues instead of being destroyed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DeltaDNA;

/// <summary>
/// All per-weapon state is keyed by GameUtils.BaseID. The timer dictionaries are filled in Awake
/// with exactly six weapon IDs, so lookups for any other ID throw KeyNotFoundException.
/// </summary>
public class WeaponController : UnitySingleton<WeaponController>
{
    /// <summary>
    /// GetWeaponAmmoCountForReload multiplies WeaponData.startingAmmo by this. For example,
    /// startingAmmo 5 with the default 2 grants 10 quick-regen rounds, each arriving 1/10 = 0.1 s
    /// apart.
    /// </summary>
    [SerializeField]
    [Tooltip("How many starting ammo amount to give when using the reload consumable.")]
    private int ammoCountMultiplierForReload = 2;

    [SerializeField]
    [Tooltip("How long before the weapon AI tries to find a new target.")]
    private float weaponAIUpdateTargetDelay = 0.5f;

    [SerializeField]
    [Tooltip("Lock-on duration for the weapon AI before shooting.")]
    private float weaponAILockOnDuration = 2.0f;

    [SerializeField]
    [Tooltip("Delay between weapon AI shots.")]
    private float weaponAIShotDelay = 0.5f;

    [SerializeField]
    [Tooltip("Alpha value of the enemy needed for weapon AI to shot.")]
    private float weaponAIEnemyAlphaThreshold = 0.75f;

    [SerializeField]
    [Tooltip("Multiplier to tweak the weapon AI range.")]
    private float weaponAIRangeMultiplier = 2f;

    [SerializeField]
    [Tooltip("Weight value divider when a weapon is specialized vs air/ground units.")]
    private float weaponAIDamageSpecializationDivider = 3f;

    [SerializeField]
    [Tooltip("Weight value divider when a weapon is being targeted by an enemy unit.")]
    private float weaponAIBeingTargetedDivider = 3f;

    /// <summary>
    /// CheckForWeaponSelection compares squared tap distances against this value squared times
    /// WidthScale. With WidthScale 1 the limit is 10000, which is a radius of 100 world units.
    /// </summary>
    [SerializeField]
    [Tooltip("The distance compare to where the weapon is vs where the closest enemy is.")]
    private float weaponSelectionVsFireDistance = 100f;

    /// <summary>
    /// Alpha levels that SetWeaponAlpha writes into both weapon sprites: dimmed when not selected,
    /// opaque when selected, and dimmer still while the weapon cools down.
    /// </summary>
    private const float WEAPON_UNSELECTED_ALPHA = 0.7f;
    private const float WEAPON_SELECTED_ALPHA = 1.0f;
    private const float WEAPON_COOLDOWN_ALPHA = 0.5f;
    private const float QUICK_AMMO_REGEN_DURATION = 1.0f;
    /// <summary>
    /// SetAmmoTextSize scales the ammo text by this factor while a weapon is in quick regen mode.
    /// </summary>
    private const float AMMO_TEXT_QUICK_REGEN_SIZE = 1.3f;
    
    /// <summary>
    /// Filled in Awake from every WeaponData asset under Resources/Weapons. FindWeaponData searches
    /// it linearly.
    /// </summary>
    private WeaponData[] weaponsData;
    /// <summary>
    /// Becomes true the first frame DataController reports weapon data loaded. Until then Update
    /// returns false and nothing else runs.
    /// </summary>
    private bool loaded = false;

    /// <summary>
    /// Wraps the static unlockedWeapons list. It stays null until LoadWeaponController or
    /// ResetWeaponController runs, so unlock checks must come after loading.
    /// </summary>
    [HideInInspector]
    public List<GameUtils.BaseID> UnlockedWeapons {
        get { return unlockedWeapons; }
        set { unlockedWeapons = value; }
    }
    /// <summary>
    /// Weapons that have been placed and registered. Index loops read it through ElementAt, and the
    /// first remaining entry becomes selected after an unregister.
    /// </summary>
    private Dictionary<GameUtils.BaseID, WeaponObject> activeWeapons;
    public Dictionary<GameUtils.BaseID, WeaponObject> ActiveWeapons {
        get{ return activeWeapons; }
    }

    /// <summary>
    /// Empty placement spots still waiting for a weapon. The list is filled once by
    /// GetAllWeaponPositions and consumed from index 0 by WeaponSelectionPressed.
    /// </summary>
    private List<WeaponPositionObject> weaponPositions;
    /// <summary>
    /// Seconds left until each weapon gains its next round. The value counts down in
    /// UpdateWeaponRegeneration and is refilled with a normal or a quick interval.
    /// </summary>
    private Dictionary<GameUtils.BaseID, float> weaponRegenerations;
    /// <summary>
    /// Holds the fraction of the normal regen interval that was left when quick regen started. Any
    /// value above zero marks the weapon as in quick regen mode, and it is reset to 0 when normal
    /// regen resumes.
    /// </summary>
    private Dictionary<GameUtils.BaseID, float> weaponRegenerationTimeRatioTrackers;
    /// <summary>
    /// Quick-regen rounds still to be granted at the short interval. Another reload consumable adds
    /// a further batch.
    /// </summary>
    private Dictionary<GameUtils.BaseID, int> weaponQuickRegenerationAmountTrackers;
    /// <summary>
    /// Seconds until a weapon may fire again. It is set to WeaponData.cooldown after each shot.
    /// </summary>
    private Dictionary<GameUtils.BaseID, float> weaponCooldowns;
    /// <summary>
    /// Selection lockout per weapon. SelectWeapon sets it to 0.5 s and refuses to select again
    /// until it drops to zero.
    /// </summary>
    private Dictionary<GameUtils.BaseID, float> weaponSelectionCooldowns;
    /// <summary>
    /// One reuse queue per weapon type, created on first return in PutProjectileInPool.
    /// </summary>
    private Dictionary<GameUtils.BaseID, Queue<GameObject>> inactiveProjectiles = new Dictionary<GameUtils.BaseID, Queue<GameObject>>();
    private Queue<GameObject> inactiveExplosions = new Queue<GameObject>();
    private Queue<GameObject> inactiveTargetMarkers = new Queue<GameObject>();
    private Queue<GameObject> inactiveTargetAIMarkers = new Queue<GameObject>();
    public Queue<GameObject> inactiveWeaponTrails;
    public Queue<GameObject> inactiveBonusTrails;
    public Queue<GameObject> inactiveEnemyTrails;
    /// <summary>
    /// The containers are created only in the battle scene. Elsewhere they stay null, and the pool
    /// getters parent new instances to them.
    /// </summary>
    private GameObject projectileContainer;
    private GameObject explosionContainer;
    private GameObject targetMarkerContainer;
    private GameObject targetAIMarkerContainer;
    private GameObject weaponContainer;
    private static List<GameUtils.BaseID> unlockedWeapons;

    private GameUtils.BaseID selectedWeaponID;
    public GameUtils.BaseID SelectedWeaponID {
        get { return selectedWeaponID; }
        // The setter does work only when the value changes. It dims the old weapon and plays its
        // unselect trigger, then highlights the new one and plays its select trigger. Setting a
        // non-NONE ID that is not in activeWeapons throws at the indexer.
        set {
            if (selectedWeaponID != value) {
                var oldWeaponID = selectedWeaponID;
                // ContainsKey is needed because UnregisterWeapon removes a weapon from
                // activeWeapons before selecting another one.
                if (selectedWeaponID != GameUtils.BaseID.NONE && activeWeapons.ContainsKey(selectedWeaponID)) {
                    SetWeaponAlpha(activeWeapons[selectedWeaponID], WEAPON_UNSELECTED_ALPHA);
                    GameUtils.GetChildGameObject(activeWeapons[selectedWeaponID].gameObject, "WeaponButton", true)
                    .GetComponent<Animator>().SetTrigger("WeaponUnselect");
                }

                selectedWeaponID = value;

                if (selectedWeaponID != GameUtils.BaseID.NONE) {
                    SetWeaponAlpha(activeWeapons[selectedWeaponID], WEAPON_SELECTED_ALPHA);
                    GameUtils.GetChildGameObject(activeWeapons[selectedWeaponID].gameObject, "WeaponButton", true)
                    .GetComponent<Animator>().SetTrigger("WeaponSelect");
                
                    // The sound plays only when switching from an existing selection, so a first
                    // selection out of NONE is silent.
                    if (oldWeaponID != GameUtils.BaseID.NONE) {
                        UnitySingleton<AudioManager>.Instance.PlaySound(AudioManager.ESoundType.WeaponSelect);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Found by name on the first battle frame in GetAllWeaponPositions. It is null before that
    /// frame.
    /// </summary>
    private GameObject weaponSelectionPanel;
    public GameObject WeaponSelectionPanel {
        get { return weaponSelectionPanel; }
    }
    
    private RectTransform weaponSelectionRect;
    private RectTransform weaponSelectionLabelRect;
    /// <summary>
    /// Makes GetAllWeaponPositions run once per controller instance. Awake clears it.
    /// </summary>
    private bool weaponPositionsInitialized = false;

    /// <summary>
    /// Caps the upgrade level used by stat getters, and -1 means no cap. Update sets it from the
    /// LastStand challenge data; otherwise it is -1 in battle. For example, upgrade level 7 with a
    /// limit of 3 uses level 3.
    /// </summary>
    private int weaponLvlLimit;

    /// <summary>
    /// Containers and the ChallengeController dependency are set up only in the battle scene.
    /// Weapon data and the per-weapon tables are set up in every scene.
    /// </summary>
    public override void Awake() {
        base.Awake();

        if (UnitySingleton<FlowStateController>.Instance.IsInBattleScene()) {
            projectileContainer = new GameObject("Projectiles");
            explosionContainer = new GameObject("Explosions");
            targetMarkerContainer = new GameObject("TargetMarkers");
            targetAIMarkerContainer = new GameObject("TargetAIMarkers");
            weaponContainer = new GameObject("Weapons");

            // The scene must contain an active object named RadarScanMask. The projectile
            // container is left at the scene root, while the other containers go under that mask.
            var radarContainer = GameObject.Find("RadarScanMask");
            explosionContainer.transform.parent = radarContainer.transform;
            targetMarkerContainer.transform.parent = radarContainer.transform;
            targetAIMarkerContainer.transform.parent = radarContainer.transform;
            weaponContainer.transform.parent = radarContainer.transform;

            RegisterDependency(UnitySingleton<ChallengeController>.Instance);
        }

        PopulateWeaponsData();

        weaponPositions = new List<WeaponPositionObject>();
        activeWeapons = new Dictionary<GameUtils.BaseID, WeaponObject>();

        // Only these six IDs get entries in this and the next four tables. Other IDs are valid
        // only for calls that do not touch the timers.
        weaponRegenerations = new Dictionary<GameUtils.BaseID, float>() {
            {GameUtils.BaseID.MISSILE, 0f},
            {GameUtils.BaseID.ARTILLERY, 0f},
            {GameUtils.BaseID.LASER, 0f},
            {GameUtils.BaseID.RAILGUN, 0f},
            {GameUtils.BaseID.ROCKETS, 0f},
            {GameUtils.BaseID.FLAK, 0f}
        };

        weaponRegenerationTimeRatioTrackers = new Dictionary<GameUtils.BaseID, float>() {
            {GameUtils.BaseID.MISSILE, 0f},
            {GameUtils.BaseID.ARTILLERY, 0f},
            {GameUtils.BaseID.LASER, 0f},
            {GameUtils.BaseID.RAILGUN, 0f},
            {GameUtils.BaseID.ROCKETS, 0f},
            {GameUtils.BaseID.FLAK, 0f}
        };

        weaponQuickRegenerationAmountTrackers = new Dictionary<GameUtils.BaseID, int>() {
            {GameUtils.BaseID.MISSILE, 0},
            {GameUtils.BaseID.ARTILLERY, 0},
            {GameUtils.BaseID.LASER, 0},
            {GameUtils.BaseID.RAILGUN, 0},
            {GameUtils.BaseID.ROCKETS, 0},
            {GameUtils.BaseID.FLAK, 0}
        };
        
        weaponCooldowns = new Dictionary<GameUtils.BaseID, float>() {
            {GameUtils.BaseID.MISSILE, 0f},
            {GameUtils.BaseID.ARTILLERY, 0f},
            {GameUtils.BaseID.LASER, 0f},
            {GameUtils.BaseID.RAILGUN, 0f},
            {GameUtils.BaseID.ROCKETS, 0f},
            {GameUtils.BaseID.FLAK, 0f}
        };
        
        weaponSelectionCooldowns = new Dictionary<GameUtils.BaseID, float>() {
            {GameUtils.BaseID.MISSILE, 0f},
            {GameUtils.BaseID.ARTILLERY, 0f},
            {GameUtils.BaseID.LASER, 0f},
            {GameUtils.BaseID.RAILGUN, 0f},
            {GameUtils.BaseID.ROCKETS, 0f},
            {GameUtils.BaseID.FLAK, 0f}
        };

        inactiveWeaponTrails = new Queue<GameObject>();
        inactiveBonusTrails = new Queue<GameObject>();
        inactiveEnemyTrails = new Queue<GameObject>();

        // activeWeapons is still empty here, so the setter stores NONE without touching any weapon
        // visuals.
        SelectedWeaponID = GameUtils.BaseID.NONE;
        weaponPositionsInitialized = false;
    }

	public override bool Update() {
		if (!base.Update()) {
			return false;
		}
        
        // This one-time block runs on the first frame weapon data is ready. It sets the level cap
        // before any battle frame work uses it.
        if (UnitySingleton<DataController>.Instance.WeaponDataLoaded && !loaded) {
            loaded = true;
            if (UnitySingleton<FlowStateController>.Instance.IsInBattleScene()) {
                RegisterDependency(UnitySingleton<WaveController>.Instance);

                // A LastStand challenge caps weapon levels at its weaponLvlLimit. Outside the
                // battle scene this block is skipped and weaponLvlLimit keeps its default 0, so
                // GetWeaponBaseStat clamps upgrade levels to 0 there.
                if (UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge() != null 
                    && UnitySingleton<ChallengeController>.Instance.GetCurrentChallenge().GetChallengeType() == ChallengeData.EChallengeType.LastStand) {
                    weaponLvlLimit = UnitySingleton<ChallengeController>.Instance.GetCurrentChallengeData().weaponLvlLimit;
                }
                else {
                    weaponLvlLimit = -1;
                }
            }

            RegisterDependency(UnitySingleton<UpgradeController>.Instance);
        }

        if (!loaded) {
            return false;
        }

        // The order each frame is: find positions once, handle placement, handle taps, then
        // advance timers. Timers run only after WeaponsPlaced becomes true.
        if (UnitySingleton<FlowStateController>.Instance.IsInBattleScene()) {
            if (UnitySingleton<WaveController>.Instance.Paused) {
                return false;
            }

            GetAllWeaponPositions();
            UpdateWeaponSelection();
            UpdateWeaponClicked();
            UpdateWeaponTimers();
        }

        return true;
    }

    /// <summary>
    /// True only when every position has been consumed and at least one weapon is registered. This
    /// gates the timers and the automatic selection in RegisterWeapon.
    /// </summary>
    public bool WeaponsPlaced() {
        return (weaponPositions.Count == 0 && activeWeapons.Count > 0);
    }

    /// <summary>
    /// Uses the primary mouse-button press as the tap signal. Input.touches is empty with a mouse,
    /// so the UI-overlap check then applies only to real touches. A touch over a UI element such as
    /// a weapon button cancels firing.
    /// </summary>
    private void UpdateWeaponClicked() {
        if (Input.GetMouseButtonDown(0)) {
            var touches = Input.touches;
            foreach(var touch in touches) {
                if (EventSystem.current.IsPointerOverGameObject(touch.fingerId) ) {
                    return;
                }
            }
            if (SelectedWeaponID != GameUtils.BaseID.NONE) {
                PlayerFireWeapon(SelectedWeaponID);
            }
        }
    }

    /// <summary>
    /// A weapon that is not registered also counts as dead, so PlayerFireWeapon ignores it.
    /// </summary>
    private bool IsWeaponDead(GameUtils.BaseID weaponID) {
        if (activeWeapons.ContainsKey(weaponID) && activeWeapons[weaponID].Health > 0) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Waits until every position has finished its scale animation. It then either places the
    /// single weapon automatically or keeps the selection panel shown next to the first open
    /// position.
    /// </summary>
    private void UpdateWeaponSelection() {
        if (!AllWeaponPositionsScaled()) {
            return;
        }

        if (IsAutomaticWeaponPlacement()) {
            // This automatic case places ARTILLERY, the one weapon ResetWeaponController grants.
            // Placing it empties weaponPositions, so this branch stops running on the next frame.
            WeaponSelectionPressed(GameUtils.BaseID.ARTILLERY);
        }
        else {
            if (weaponPositions.Count > 0) {
                var animator = weaponPositions[0].GetComponent<Animator>();

                // The animation is restarted only when it is not already playing, so it is not
                // reset to its first frame every frame.
                if (!animator.GetCurrentAnimatorStateInfo(0).IsName("ActivePosition")) {
                    animator.Play("ActivePosition", 0, 0.0f);
                }

                if (!weaponSelectionPanel.activeInHierarchy) {
                    weaponSelectionPanel.SetActive(true);
                }

                MoveWeaponSelectionPanel();
            }
            else {
                // Once every position is filled the panel is hidden, and it stays hidden.
                if (weaponSelectionPanel.activeInHierarchy) {
                    weaponSelectionPanel.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Returns true for an empty list, so selection handling also runs after all positions are
    /// gone.
    /// </summary>
    private bool AllWeaponPositionsScaled() {
        for (int i = 0; i < weaponPositions.Count; ++i) {
            if (!weaponPositions[i].GetComponent<ScaleObject>().IsScaled) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The prefab needs a WeaponObject and a child Button. Dictionary.Add throws if the same ID is
    /// registered twice.
    /// </summary>
    public void RegisterWeapon(GameUtils.BaseID baseID, GameObject weapon, UnityEngine.Events.UnityAction functionPointer) {
        var weaponObject = weapon.GetComponent<WeaponObject>();
        weaponObject.SetVisibility(true);
        weaponObject.InitWeaponData(FindWeaponData(baseID));
        activeWeapons.Add(baseID, weaponObject);
        
        var weaponButton = weapon.GetComponentInChildren<Button>();
        weaponButton.onClick.AddListener(functionPointer);
        AddAmmo(baseID, 0);

        // The first round after placement arrives one full in-game regen interval later.
        weaponRegenerations[baseID] = GetWeaponInGameRegeneration(baseID);

        // The rank icon reflects the current weaponLvlLimit cap.
        var rankIcon = GameUtils.GetChildGameObject(weapon, "WeaponRankIcon", false).GetComponent<Image>();
        rankIcon.sprite = UnitySingleton<UpgradeController>.Instance.GetWeaponRankIcon(baseID, weaponLvlLimit);

        // When the last position is filled, the weapon just registered becomes selected, subject
        // to its 0.5 s selection lockout.
        if (WeaponsPlaced()) {
            SelectWeapon(baseID);
        }
    }

    /// <summary>
    /// The indexer throws if the ID is not registered. Its timer entries stay in the tables, and
    /// the first remaining weapon is offered for selection.
    /// </summary>
    public void UnregisterWeapon(GameUtils.BaseID baseID) {
        var button = activeWeapons[baseID].gameObject.GetComponentInChildren<Button>();
        button.onClick.RemoveAllListeners();
        
        activeWeapons.Remove(baseID);

        if (activeWeapons.Count > 0) {
            SelectWeapon(activeWeapons.ElementAt(0).Key);
        }
    }

    /// <summary>
    /// Requests during the 0.5 s lockout are ignored. CheckForWeaponSelection assigns
    /// SelectedWeaponID directly and skips this lockout.
    /// </summary>
    public void SelectWeapon(GameUtils.BaseID weaponID) {
        if (weaponSelectionCooldowns[weaponID] <= 0) {
            SelectedWeaponID = weaponID;
            weaponSelectionCooldowns[weaponID] = 0.5f;
        }
    }

    public bool IsWeaponUnlocked(GameUtils.BaseID weaponID) {
        if (unlockedWeapons.Contains(weaponID)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Repeated unlocks return early, so the popup, the queued save and the achievement reports
    /// happen once per weapon. The achievements are reported only while Google Play Games is
    /// authenticated.
    /// </summary>
    public void UnlockWeapon(GameUtils.BaseID weaponID, bool showPopup = true) {
        if (unlockedWeapons.Contains(weaponID)) {
            return;
        }
        if (showPopup) {
            // FindWeaponData must return data for this ID, because its unlockLvl is read directly.
            UnitySingleton<MenuUIController>.Instance.ShowUnlockedWeaponPopup(weaponID, FindWeaponData(weaponID).unlockLvl);
        }
        unlockedWeapons.Add(weaponID);
        SaveWeaponController(DataController.SAVEPRIORITY.QUEUE);

        if (GooglePlayGames.PlayGamesPlatform.Instance.IsAuthenticated()) {
            Social.ReportProgress("FIREPOWER_ACHIEVEMENT_ID", 100.0f, (bool success) => {
                Debug.Log("Unlocked FirePower Achievement");
            });

            // SUPPORTCOUNT is the number of weapon IDs, so this achievement needs every weapon
            // unlocked.
            if (unlockedWeapons.Count >= (int)GameUtils.BaseID.SUPPORTCOUNT) {
                Social.ReportProgress("ARSENAL_ACHIEVEMENT_ID", 100.0f, (bool success) => {
                    Debug.Log("Unlocked Arsenal Achievement");
                });
            }
        }
    }

    /// <summary>
    /// Unlocks every weapon whose unlockLvl is at or below the given level. Weapons already
    /// unlocked are skipped inside UnlockWeapon, but one call can still show several popups.
    /// </summary>
    public void UnlockWeaponByLevel(int level) {
        if (level >= FindWeaponData(GameUtils.BaseID.ARTILLERY).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.ARTILLERY);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.FLAK).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.FLAK);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.MISSILE).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.MISSILE);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.LASER).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.LASER);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.RAILGUN).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.RAILGUN);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.ROCKETS).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.ROCKETS);
        }
    }

    /// <summary>
    /// Covers only ARTILLERY, FLAK and MISSILE. The other three are left to
    /// ShowUnlockAdvancedWeaponByLevel.
    /// </summary>
    public void UnlockStandardWeaponByLevel(int level) {
        if (level >= FindWeaponData(GameUtils.BaseID.ARTILLERY).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.ARTILLERY);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.FLAK).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.FLAK);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.MISSILE).unlockLvl) {
            UnlockWeapon(GameUtils.BaseID.MISSILE);
        }
    }

    /// <summary>
    /// Only shows popups. It neither adds to unlockedWeapons nor checks it, so each qualifying
    /// weapon's popup appears on every call whose level meets the threshold.
    /// </summary>
    public void ShowUnlockAdvancedWeaponByLevel(int level) {
        if (level >= FindWeaponData(GameUtils.BaseID.LASER).unlockLvl) {
            UnitySingleton<MenuUIController>.Instance.ShowUnlockedWeaponPopup(GameUtils.BaseID.LASER, FindWeaponData(GameUtils.BaseID.LASER).unlockLvl);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.RAILGUN).unlockLvl) {
            UnitySingleton<MenuUIController>.Instance.ShowUnlockedWeaponPopup(GameUtils.BaseID.RAILGUN, FindWeaponData(GameUtils.BaseID.RAILGUN).unlockLvl);
        }
        if (level >= FindWeaponData(GameUtils.BaseID.ROCKETS).unlockLvl) {
            UnitySingleton<MenuUIController>.Instance.ShowUnlockedWeaponPopup(GameUtils.BaseID.ROCKETS, FindWeaponData(GameUtils.BaseID.ROCKETS).unlockLvl);
        }
    }

    /// <summary>
    /// One-time setup that collects the active WeaponPositionObjects and labels them. It also
    /// caches the panel's rects and lays the panel out with listeners attached.
    /// </summary>
    private void GetAllWeaponPositions() {
        if (weaponPositionsInitialized) {
            return;
        }
        weaponPositionsInitialized = true;

        weaponPositions.AddRange( FindObjectsOfType<WeaponPositionObject>() );

        for (int i = 0; i < weaponPositions.Count; ++i) {
            var baseName = GameUtils.GetChildGameObject(weaponPositions[i].gameObject, "BaseName", true);
            // The label is the localized position name plus a 1-based index, so the third position
            // found gets the name followed by "3".
            baseName.GetComponent<Text>().text = UnitySingleton<LocalizationManager>.Instance.GetLocalizedString(LocalizationManager.WEAPON_POSITION_NAME) + (i + 1).ToString();
        }

        // GameObject.Find only finds active objects, so the panel must be active when this first
        // runs. It is deactivated right after being found.
        weaponSelectionPanel = GameObject.Find("WeaponSelectionPanel");
        weaponSelectionRect = weaponSelectionPanel.GetComponent<RectTransform>();

        var weaponSelectLabel = GameUtils.GetChildGameObject(weaponSelectionPanel, "WeaponSelectLabel", true);
        weaponSelectionLabelRect = weaponSelectLabel.GetComponent<RectTransform>();
        
        weaponSelectionPanel.SetActive(false);
        UpdateWeaponSelectionPanel(true);
    }

    /// <summary>
    /// Placement is automatic only with exactly one open position and exactly one unlocked weapon.
    /// </summary>
    private bool IsAutomaticWeaponPlacement() {
        return weaponPositions.Count == 1 && unlockedWeapons.Count == 1;
    }

    /// <summary>
    /// Each button's name must parse as a BaseID name, or Enum.Parse throws. Unlocked,
    /// still-interactable buttons are placed left to right and every other button is deactivated.
    /// With 150-wide buttons, three visible buttons sit at x 90, 240 and 390, and the panel becomes
    /// 150 × 3 + 40 = 490 wide.
    /// </summary>
    private void UpdateWeaponSelectionPanel(bool init) {
        var buttonCount = 0;
        var buttonWidth = 150f;
        // GetComponentsInChildren skips inactive objects by default, so a button deactivated here
        // is never shown again by later layouts.
        var buttons = weaponSelectionPanel.GetComponentsInChildren<Button>();

        for (int i = 0; i < buttons.Length; ++i) {
            var weaponID = (GameUtils.BaseID) Enum.Parse(typeof(GameUtils.BaseID), buttons[i].name);
            
            if (IsWeaponUnlocked(weaponID) && buttons[i].IsInteractable()) {
                if (init) {
                    // weaponID is declared inside the loop, so each lambda captures its own value.
                    // Listeners are added only on the init pass to avoid stacking duplicates.
                    buttons[i].onClick.AddListener(() => { WeaponSelectionPressed(weaponID); });
                }

                var iconRank = GameUtils.GetChildGameObject(buttons[i].gameObject, "IconWeaponRank", false).GetComponent<Image>();
                iconRank.sprite = UnitySingleton<UpgradeController>.Instance.GetWeaponRankIcon(weaponID, weaponLvlLimit);
                var textRank = GameUtils.GetChildGameObject(buttons[i].gameObject, "TextWeaponRank", false).GetComponent<Text>();
                textRank.text = " Lv. " + UnitySingleton<UpgradeController>.Instance.GetWeaponRankLevel(weaponID, weaponLvlLimit);

                var buttonRect = buttons[i].GetComponent<RectTransform>();
                var anchoredPos = buttonRect.anchoredPosition;
                // Each visible button's own width is used for its spacing. The last one read also
                // sizes the panel, and the 150 default applies only when no button is visible.
                buttonWidth = buttonRect.rect.width;
                anchoredPos.x = buttonWidth * buttonCount + 90f;
                buttonRect.anchoredPosition = anchoredPos;

                buttonCount += 1;
            }
            else {
                buttons[i].gameObject.SetActive(false);
            }
        }

        var rect = weaponSelectionPanel.GetComponent<RectTransform>();
        var size = rect.sizeDelta;
        size.x = (buttonWidth * buttonCount) + 40f;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Places the chosen weapon on the first open position. It creates the weapon prefab there,
    /// retires the position and its panel button, and records a weaponSelected analytics event.
    /// </summary>
    private void WeaponSelectionPressed(GameUtils.BaseID weaponID) {
        var newWeapon = (GameObject) Instantiate(Resources.Load("WeaponPrefab"), weaponPositions[0].transform.position, Quaternion.identity);
        newWeapon.name = weaponID.ToString().ToUpper();
        newWeapon.transform.parent = weaponContainer.transform;
        var weaponCanvas = GameUtils.GetChildGameObject(newWeapon, "WeaponCanvas", true).GetComponent<Canvas>();
        weaponCanvas.overrideSorting = true;
        // Sorting order 11 with overrideSorting lets this weapon canvas sort independently of its
        // parent canvases.
        weaponCanvas.sortingOrder = 11;

        var weaponObject = newWeapon.GetComponent<WeaponObject>();
        weaponObject.BaseID = weaponID;
        weaponObject.Node = weaponPositions[0].Node;
        // The new weapon starts hidden, and RegisterWeapon makes it visible again.
        weaponObject.SetVisibility(false);

        weaponPositions[0].gameObject.SetActive(false);
        // Removing index 0 moves the next position to the front. That is the one
        // UpdateWeaponSelection highlights and MoveWeaponSelectionPanel follows.
        weaponPositions.RemoveAt(0);

        var button = GameUtils.GetChildGameObject(weaponSelectionPanel, weaponID.ToString(), false).GetComponent<Button>();
        button.onClick.RemoveAllListeners();
        button.interactable = false;
        // The disabled button fails the interactable test during relayout, so it is deactivated
        // and the remaining buttons close the gap.
        UpdateWeaponSelectionPanel(false);

        SetWeaponAlpha(weaponObject, WEAPON_UNSELECTED_ALPHA);

        GameEvent gameEvent = new GameEvent("weaponSelected")
            .AddParam("sceneName", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
            .AddParam("weaponType", weaponID.ToString());
        DDNA.Instance.RecordEvent(gameEvent);
    }

    /// <summary>
    /// Color is a struct, so each sprite's color is copied, changed and written back.
    /// Renderer.material returns a per-renderer material instance, so only this weapon changes.
    /// </summary>
    private void SetWeaponAlpha(WeaponObject weaponObject, float alphaValue) {
        var weaponColorTop = weaponObject.WeaponImageTop.GetComponent<Renderer>().material.color;
        weaponColorTop.a = alphaValue;
        weaponObject.WeaponImageTop.GetComponent<Renderer>().material.color = weaponColorTop;

        var weaponColorBottom = weaponObject.WeaponImageBottom.GetComponent<Renderer>().material.color;
        weaponColorBottom.a = alphaValue;
        weaponObject.WeaponImageBottom.GetComponent<Renderer>().material.color = weaponColorBottom;
    }

    /// <summary>
    /// Puts the panel on whichever side of the open position has more room. If BottomLeft.y is -300
    /// and TopRight.y is 500, the middle is 100, and a position above y 100 gets the panel below
    /// it.
    /// </summary>
    private void MoveWeaponSelectionPanel() {
        if (weaponPositions.Count > 0) {
            var pos = weaponPositions[0].transform.position;

            var verticalMiddle = ((PlayfieldController.Instance.TopRight.y - PlayfieldController.Instance.BottomLeft.y) / 2.0f) + PlayfieldController.Instance.BottomLeft.y;
            var labelOffset = weaponSelectionLabelRect.rect.height / 2.0f * PlayfieldController.Instance.HeightScale;
            var panelOffset = weaponSelectionRect.rect.height / 2.0f;
            // The offset is half the panel height plus half the label height, both scaled by
            // HeightScale. For heights 200 and 40 at scale 1 the offset is 100 + 20 = 120.
            var offset = panelOffset * PlayfieldController.Instance.HeightScale + labelOffset;

            if (pos.y > verticalMiddle) {
                weaponSelectionPanel.transform.position = pos - new Vector3(0, offset, 0);
                // The label is anchored just past the panel's far edge, on the side away from the
                // weapon position.
                weaponSelectionLabelRect.anchoredPosition = new Vector3(0, -panelOffset - labelOffset, 0);
            }
            else {
                weaponSelectionPanel.transform.position = pos + new Vector3(0, offset, 0);
                weaponSelectionLabelRect.anchoredPosition = new Vector3(0, panelOffset + labelOffset, 0);
            }
        }
    }

	/// <summary>
	/// The tap goes through these checks in order: weapon registered, weapon alive, tap not used to
	/// switch selection, weapon ready, target inside the play area. Only then does it fire. A
	/// weapon that is not ready plays its empty sound, while a tap outside the play area is ignored
	/// silently.
	/// </summary>
	void PlayerFireWeapon(GameUtils.BaseID weaponID) {
		if (!activeWeapons.ContainsKey(weaponID)) {
			return;
		}
		if (IsWeaponDead(weaponID)) {
			return;
		}

        var firePos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
        // ScreenToWorldPoint keeps the camera's z, so z is flattened onto the 2D play plane before
        // any distance checks.
        firePos.z = 0;

        if (CheckForWeaponSelection(firePos)) {
            return;
        }

		if (IsWeaponReady(weaponID)) {
			if (!PlayfieldController.Instance.IsInsidePlayArea(firePos)) {
				return;
			}

			FireWeapon(weaponID, firePos);

			// Laser and missile shots get no ground target marker. Every other weapon gets one at
			// the tap point.
			if (weaponID != GameUtils.BaseID.LASER && weaponID != GameUtils.BaseID.MISSILE) {
				var targetMarker = GetTargetMarkerFromPool();
				targetMarker.transform.position = firePos;
				var markerObject = targetMarker.GetComponent<SpawnTargetObject>();
				markerObject.Init();
			}
			// The cooldown restarts only after a successful shot.
			weaponCooldowns[weaponID] = GetWeaponCooldown(weaponID);
		}
		else {
			UnitySingleton<AudioManager>.Instance.PlaySound(activeWeapons[weaponID].EmptySound);
			return;
		}
	}

    /// <summary>
    /// Returns true only when the tap switched the selection, which tells PlayerFireWeapon not to
    /// fire. Tapping the already selected weapon returns false and fires. At a limit of 10000, a
    /// weapon 30 away (900) beats an enemy 50 away (2500) and gets selected, while an enemy 20 away
    /// (400) wins and the shot fires.
    /// </summary>
    private bool CheckForWeaponSelection(Vector3 position) {
        // compare firing distance with weapon selection distance
        // multiply by width since there's a "shrink factor"
        var weaponSelectionVsFireDistanceSquared = weaponSelectionVsFireDistance * weaponSelectionVsFireDistance * PlayfieldController.Instance.WidthScale;

        // setup closest weapon variables. start with infinity since we want to be able to compare w/ closest distance
        var closestWeaponDist = Mathf.Infinity;
        var closestEnemyDist = Mathf.Infinity;
        var closestWeaponID = GameUtils.BaseID.NONE;
        var closestEnemyIndex = -1;

        // setup closest weapon. select the closest if its within selection distance
        for (int i = 0; i < activeWeapons.Count; ++i) {
            var weapon = activeWeapons.ElementAt(i);
            var newDist = (weapon.Value.gameObject.transform.position - position).sqrMagnitude;
            if (newDist < closestWeaponDist && newDist < weaponSelectionVsFireDistanceSquared) {
                closestWeaponID = activeWeapons.ElementAt(i).Key;
                closestWeaponDist = newDist;
            }
        }

        // could not find a close weapon, move on to firing the weapon
        if (closestWeaponID == GameUtils.BaseID.NONE) {
            return false;
        }

        // setup closest enemy. select the closest if its within selection distance
        for (int i = 0; i < UnitySingleton<EnemyController>.Instance.AliveEnemies.Count; ++i) {
            var newDist = (UnitySingleton<EnemyController>.Instance.AliveEnemies[i].transform.position - position).sqrMagnitude;
            if (newDist < closestEnemyDist && newDist < weaponSelectionVsFireDistanceSquared) {
                closestEnemyIndex = i;
                closestEnemyDist = newDist;
            }
        }
        
        // With no enemy in range, the closest weapon in range is selected.
        if (closestEnemyIndex == -1 && closestWeaponID != selectedWeaponID) {
            SelectedWeaponID = closestWeaponID;
            return true;
        }
        else if (closestWeaponDist < closestEnemyDist && closestWeaponID != selectedWeaponID) {
            SelectedWeaponID = closestWeaponID;
            return true;
        }
        
        return false;
    }

	/// <summary>
	/// Spends one round per trigger pull regardless of shell count. It then plays the fire sound,
	/// records a weaponFired analytics event and adds one shot to achievement progress.
	/// </summary>
	void FireWeapon(GameUtils.BaseID weaponID, Vector3 firePos) {
		UnitySingleton<WaveController>.Instance.FiredWeapon();

		var weapon = activeWeapons[weaponID];
		RotateWeapon(weaponID, firePos);

		// ROCKETS fire a five-shell volley and every other weapon fires one projectile.
		int shellCount = (weaponID == GameUtils.BaseID.ROCKETS) ? 5 : 1;
		for (int i = 0; i < shellCount; ++i) {
			var projectile = GetProjectileFromPool(weaponID);
			var movingProjectile = projectile.GetComponent<MovingWeaponObject>();
			movingProjectile.WeaponID = weaponID;
			movingProjectile.TargetPosition = SpreadPosition(weaponID, firePos, i);

			// Projectiles start from the base registered under the same ID in BaseController.
			var startingPos = BaseController.Instance.Bases[weaponID].transform.position;
			if (weaponID == GameUtils.BaseID.ROCKETS) {
				var dir = (movingProjectile.TargetPosition - startingPos).normalized;
				var rot = Quaternion.AngleAxis(90f, Vector3.forward);
				var dirRot = rot * dir;
				// Rotating the aim direction 90° about the view axis gives a sideways vector. The
				// five rockets start at offsets -15, -7.5, 0, 7.5 and 15 times WidthScale across
				// the launcher.
				startingPos += dirRot * (-15f + i * 7.5f) * PlayfieldController.Instance.WidthScale;
			}
			movingProjectile.StartPosition = startingPos;

			movingProjectile.SetSpeed = GetWeaponInGameSpeed(weaponID);
			movingProjectile.GroundPower = GetWeaponInGameGroundDamage(weaponID);
			movingProjectile.AirPower = GetWeaponInGameAirDamage(weaponID);
			movingProjectile.Radius = GetWeaponInGameExplosionRadius(weaponID);

			// Init runs after every property is set, because pooled projectiles keep their old
			// values until overwritten.
			movingProjectile.Init();
		}

		AddAmmo(weaponID, -1);

		UnitySingleton<AudioManager>.Instance.PlaySound(weapon.FireSound);

		GameEvent gameEvent = new GameEvent("weaponFired")
			.AddParam("sceneName", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name)
			.AddParam("weaponType", weaponID.ToString());
		DDNA.Instance.RecordEvent(gameEvent);

		UnitySingleton<AchievementController>.Instance.UpdateAchievementProgression(AchievementData.EAchievementType.Shots, 1f, AchievementData.EAchievementOverride.Progress);
	}
    
    /// <summary>
    /// LookRotation with Vector3.forward as the view axis turns the top sprite's up direction
    /// toward the target in the 2D plane.
    /// </summary>
    public void RotateWeapon(GameUtils.BaseID weaponID, Vector3 firePos) {
        firePos.z = 0;
        activeWeapons[weaponID].WeaponImageTop.transform.rotation = Quaternion.LookRotation(Vector3.forward, firePos - activeWeapons[weaponID].WeaponImageTop.transform.position);
    }

	/// <summary>
	/// The first shell keeps the exact target. Each later shell tries up to five random offsets
	/// between 15 and 60 times WidthScale in a random direction, keeping the first one inside the
	/// play area. If all five fail, that shell also lands on the exact target.
	/// </summary>
	Vector3 SpreadPosition(GameUtils.BaseID weaponID, Vector3 position, int shellNumber) {
		if (shellNumber == 0) {
			return position;
		}

		int maxTries = 5;
		var spreadPos = position;
		for (int i = 0; i < maxTries; ++i) {
			var randomMagnitude = UnityEngine.Random.Range(60f * PlayfieldController.Instance.WidthScale / 4f, 60f * PlayfieldController.Instance.WidthScale);
			var randomDir = UnityEngine.Random.Range(0f, 360f);
			var dir = Quaternion.AngleAxis(randomDir, Vector3.forward) * Vector3.up * randomMagnitude;
			spreadPos += dir;
			if (PlayfieldController.Instance.IsInsidePlayArea(spreadPos)) {
				break;
			}
			spreadPos = position;
		}
		return spreadPos;
	}

    /// <summary>
    /// Deactivates the projectile and queues it for reuse by its weapon type.
    /// </summary>
    public void PutProjectileInPool(GameUtils.BaseID weaponID, GameObject projectile) {
        projectile.SetActive(false);

        if (!inactiveProjectiles.ContainsKey(weaponID)) {
            inactiveProjectiles.Add(weaponID, new Queue<GameObject>());
        }
        inactiveProjectiles[weaponID].Enqueue(projectile);
    }

    /// <summary>
    /// Reused projectiles are reactivated and keep their previous parent. New ones are loaded from
    /// the prefab for their type, with any other ID falling back to the artillery prefab. The
    /// caller must set every property and call Init either way.
    /// </summary>
    public GameObject GetProjectileFromPool(GameUtils.BaseID weaponID) {
        GameObject projectile = null;
        if (inactiveProjectiles.ContainsKey(weaponID) && inactiveProjectiles[weaponID].Count > 0) {
            projectile = inactiveProjectiles[weaponID].Dequeue();
            projectile.SetActive(true);
            return projectile;
        }

        switch (weaponID) {
            case GameUtils.BaseID.MISSILE:
                projectile = (GameObject) Instantiate(Resources.Load("Projectiles/MissileOne"));
                break;
            case GameUtils.BaseID.FLAK:
                projectile = (GameObject) Instantiate(Resources.Load("Projectiles/FlakOne"));
                break;
            case GameUtils.BaseID.RAILGUN:
                projectile = (GameObject) Instantiate(Resources.Load("Projectiles/RailgunOne"));
                break;
            case GameUtils.BaseID.ROCKETS:
                projectile = (GameObject) Instantiate(Resources.Load("Projectiles/RocketOne"));
                break;
            case GameUtils.BaseID.LASER:
                projectile = (GameObject) Instantiate(Resources.Load("Projectiles/LaserOne"));
                break;
            default:
                projectile = (GameObject) Instantiate(Resources.Load("Projectiles/ArtilleryOne"));
                break;
        }
        projectile.transform.parent = projectileContainer.transform;

        return projectile;
    }

    /// <summary>
    /// Target markers share one queue because they are all the same prefab.
    /// </summary>
    public void PutTargetMarkerToPool(GameObject targetMarker) {
        targetMarker.SetActive(false);
        inactiveTargetMarkers.Enqueue(targetMarker);
    }

    /// <summary>
    /// A reused marker is reactivated here. PlayerFireWeapon then moves it and calls Init.
    /// </summary>
    public GameObject GetTargetMarkerFromPool() {
        GameObject targetMarker = null;
        if (inactiveTargetMarkers.Count > 0) {
            targetMarker = inactiveTargetMarkers.Dequeue();
            targetMarker.SetActive(true);
            return targetMarker;
        }

        targetMarker = (GameObject) Instantiate(Resources.Load("ProjectileTargetMarker"));
        targetMarker.transform.parent = targetMarkerContainer.transform;

        return targetMarker;
    }

    /// <summary>
    /// Explosions share one queue and are deactivated until the next SpawnExplosion call.
    /// </summary>
    public void PutExplosionToPool(GameObject explosion) {
        explosion.SetActive(false);
        inactiveExplosions.Enqueue(explosion);
    }

    private GameObject GetExplosionFromPool() {
        GameObject explosion = null;
        if (inactiveExplosions.Count > 0) {
            explosion = inactiveExplosions.Dequeue();
            explosion.SetActive(true);
            return explosion;
        }

        explosion = (GameObject) Instantiate(Resources.Load("Explosion"));
        explosion.transform.parent = explosionContainer.transform;

        return explosion;
    }

    /// <summary>
    /// Regeneration and cooldowns run only once all positions are filled, so ammo does not build up
    /// during placement.
    /// </summary>
    private void UpdateWeaponTimers() {
        for (int i = 0; i < activeWeapons.Count; ++i) {
            if (WeaponsPlaced()) {
                UpdateWeaponRegeneration(activeWeapons.ElementAt(i).Key);
                UpdateWeaponCooldown(activeWeapons.ElementAt(i).Key);
            }
        }
    }

    /// <summary>
    /// Counts the next-round timer down, and when it runs out grants one round and starts the next
    /// interval. The interval is the quick one while quick rounds remain and the normal in-game one
    /// otherwise. The regen radial bar is refreshed every frame.
    /// </summary>
    private void UpdateWeaponRegeneration(GameUtils.BaseID weaponID) {
        if (weaponRegenerations[weaponID] > 0) {
            // An empty weapon outside quick regen counts down twice as fast, so a 4 s interval
            // takes 2 s.
            if (activeWeapons[weaponID].CurrentAmmo == 0 && !IsWeaponInQuickAmmoRegen(weaponID)) {
                weaponRegenerations[weaponID] -= 2 * Time.deltaTime;
            }
            else {
                weaponRegenerations[weaponID] -= Time.deltaTime;
            }

            // LastStand quick full ammo regen
            if (IsWeaponInQuickAmmoRegen(weaponID) && weaponQuickRegenerationAmountTrackers[weaponID] == 0) {
                var currentAmmoRegenRatioTime = GetAmmoRegenRatioTime(weaponID);
                if (currentAmmoRegenRatioTime <= weaponRegenerationTimeRatioTrackers[weaponID]) {
                    // Example: a normal interval of 4 s, saved ratio 0.75 and quick interval 0.1.
                    // Once the timer reaches 0.075 it becomes 0.75 × 4 = 3 s, the time that was
                    // left before the reload, and clearing the ratio ends quick mode.
                    weaponRegenerations[weaponID] = weaponRegenerationTimeRatioTrackers[weaponID] * GetWeaponInGameRegeneration(weaponID);
                    weaponRegenerationTimeRatioTrackers[weaponID] = 0f;

                    SetAmmoTextSize(weaponID);
                }
            }
        }
        else {
            AddAmmo(weaponID, 1);

            // Each expiry while quick rounds remain uses up one of them and schedules the next at
            // the short interval.
            if (weaponQuickRegenerationAmountTrackers[weaponID] > 0) {
                weaponQuickRegenerationAmountTrackers[weaponID] -= 1;
                weaponRegenerations[weaponID] += GetWeaponQuickRegeneration(weaponID);
            }
            else {
                weaponRegenerations[weaponID] += GetWeaponInGameRegeneration(weaponID);
            }
        }

        SetRegenRadialBar(weaponID);
    }

    /// <summary>
    /// The cooldown alpha is shown while time remains. On the frame it crosses zero, the selected
    /// or unselected alpha returns. isForced makes it tick and refresh even after expiry. The
    /// selection lockout counts down separately.
    /// </summary>
    private void UpdateWeaponCooldown(GameUtils.BaseID weaponID, bool isForced = false) {
        if (weaponCooldowns[weaponID] > 0 || isForced) {
            weaponCooldowns[weaponID] -= Time.deltaTime;
            if (weaponCooldowns[weaponID] > 0) {
                SetWeaponAlpha(activeWeapons[weaponID], WEAPON_COOLDOWN_ALPHA);
            }
            else {
                SetWeaponAlpha(activeWeapons[weaponID], (weaponID == selectedWeaponID) ? WEAPON_SELECTED_ALPHA : WEAPON_UNSELECTED_ALPHA);
            }
            SetReloadRadialBar(weaponID);
        }
        if (weaponSelectionCooldowns[weaponID] > 0) {
            weaponSelectionCooldowns[weaponID] -= Time.deltaTime;
        }
    }

    /// <summary>
    /// Registered weapons only. There is no clamp here, and negative amounts subtract, as
    /// FireWeapon does with -1.
    /// </summary>
    public void AddAmmo(GameUtils.BaseID weaponID, int ammoToAdd) {
        if (!activeWeapons.ContainsKey(weaponID)) {
            return;
        }
        activeWeapons[weaponID].CurrentAmmo += ammoToAdd;
    }

    /// <summary>
    /// Starts or extends the reload consumable for each registered weapon. The cast of the indexes
    /// below SUPPORTCOUNT expects the weapon IDs to be the first BaseID values.
    /// </summary>
    public void PerformQuickFullAmmoRegen() {
        // Weapons that are not registered are skipped.
        for (int i = 0; i < (int)GameUtils.BaseID.SUPPORTCOUNT; ++i) {
            GameUtils.BaseID weaponID = (GameUtils.BaseID) i;
            if (!activeWeapons.ContainsKey(weaponID)) {
                continue;
            }
            if (IsWeaponInQuickAmmoRegen(weaponID)) {
                // A weapon already in quick mode gets another batch of quick rounds, and its saved
                // ratio is left as it was.
                weaponQuickRegenerationAmountTrackers[weaponID] += GetWeaponAmmoCountForReload(weaponID);
            }
            else {
                // Saves the fraction of the normal interval still left and maps it onto the quick
                // interval. With 1 s left of 4 s the ratio is 0.25, and 10 quick rounds at 0.1 s
                // make the timer 0.025.
                weaponRegenerationTimeRatioTrackers[weaponID] = weaponRegenerations[weaponID] / GetWeaponInGameRegeneration(weaponID);
                weaponQuickRegenerationAmountTrackers[weaponID] = GetWeaponAmmoCountForReload(weaponID);
                weaponRegenerations[weaponID] = weaponRegenerationTimeRatioTrackers[weaponID] * GetWeaponQuickRegeneration(weaponID);

                SetAmmoTextSize(weaponID);
            }

        }
    }

    /// <summary>
    /// Fills from 0 to 1 as the cooldown runs out. With a 2 s cooldown and 0.5 s left the fill is
    /// 0.75, and it resets to 0 once the weapon is ready.
    /// </summary>
    private void SetReloadRadialBar(GameUtils.BaseID weaponID) {
        if (weaponCooldowns[weaponID] <= 0) {
            activeWeapons[weaponID].CooldownRadialBar.fillAmount = 0;
        }
        else {
            activeWeapons[weaponID].CooldownRadialBar.fillAmount = 1.0f - (weaponCooldowns[weaponID] / GetWeaponCooldown(weaponID));
        }
    }

    /// <summary>
    /// The fill is 1 minus the remaining ratio of the current interval, so 1 s left of 4 s shows
    /// 0.75.
    /// </summary>
    private void SetRegenRadialBar(GameUtils.BaseID weaponID) {
        activeWeapons[weaponID].AmmoRegenRadialBar.fillAmount = 1.0f - GetAmmoRegenRatioTime(weaponID);
    }
    /// <summary>
    /// Called when quick mode starts and ends, so the ammo text stays enlarged only during quick
    /// regen.
    /// </summary>
    private void SetAmmoTextSize(GameUtils.BaseID weaponID) {
        activeWeapons[weaponID].AmmoText.rectTransform.localScale = !IsWeaponInQuickAmmoRegen(weaponID) 
            ? new Vector2(1.0f, 1.0f) 
            : new Vector2(AMMO_TEXT_QUICK_REGEN_SIZE, AMMO_TEXT_QUICK_REGEN_SIZE);
    }

    /// <summary>
    /// The saved ratio doubles as the quick-mode flag, so a ratio of exactly 0 leaves the weapon in
    /// normal mode.
    /// </summary>
    private bool IsWeaponInQuickAmmoRegen(GameUtils.BaseID weaponID) {
        return (weaponRegenerationTimeRatioTrackers[weaponID] > 0);
    }

    /// <summary>
    /// Divides by whichever interval is in effect, quick or normal, so the result runs from about 1
    /// down to 0 in either mode.
    /// </summary>
    private float GetAmmoRegenRatioTime(GameUtils.BaseID weaponID) {
        if (IsWeaponInQuickAmmoRegen(weaponID))
            return weaponRegenerations[weaponID] / GetWeaponQuickRegeneration(weaponID);
        return weaponRegenerations[weaponID] / GetWeaponInGameRegeneration(weaponID);
    }
    
    /// <summary>
    /// A weapon is ready only with at least one round and no cooldown time left.
    /// </summary>
    private bool IsWeaponReady(GameUtils.BaseID weaponID) {
        return !IsWeaponOutOfAmmo(weaponID) && !IsWeaponInCooldown(weaponID);
    }

    private bool IsWeaponOutOfAmmo(GameUtils.BaseID weaponID) {
        return activeWeapons[weaponID].CurrentAmmo <= 0;
    }

    private bool IsWeaponInCooldown(GameUtils.BaseID weaponID) {
        return weaponCooldowns[weaponID] > 0;
    }

    /// <summary>
    /// Returns the numeric stat behind an upgrade type, capped by weaponLvlLimit. RELOAD maps to
    /// starting ammo, and any other upgrade type returns 0.
    /// </summary>
    public float GetWeaponBaseStat(GameUtils.BaseID weaponID, GameUtils.EWeaponUpgrade weaponUpgrade) {
        switch (weaponUpgrade) {
            case GameUtils.EWeaponUpgrade.AIR:
                return GetWeaponBaseAirDamage(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.EXPLOSION_RADIUS:
                return GetWeaponBaseExplosionRadius(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.GROUND:
                return GetWeaponBaseGroundDamage(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.HEALTH:
                return GetWeaponBaseHealth(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.REGEN:
                return GetWeaponBaseRegeneration(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.RELOAD:
                return GetWeaponBaseStartingAmmo(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.SPEED:
                return GetWeaponBaseSpeed(weaponID, weaponLvlLimit);
            case GameUtils.EWeaponUpgrade.VISIBILITY_RADIUS:
                return GetWeaponBaseSightRadius(weaponID, weaponLvlLimit);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Builds display text from uncapped upgrade levels (lvlLimit -1). ROCKETS damage is multiplied
    /// by 5 for the five-shell volley. A radius of 1.25 shows as "12.5 M", or "0.125 M" for LASER,
    /// and a sight radius of 2 shows as "200 M".
    /// </summary>
    public string GetWeaponBaseStatWithString(GameUtils.BaseID weaponID, GameUtils.EWeaponUpgrade weaponUpgrade) {
        switch (weaponUpgrade) {
            case GameUtils.EWeaponUpgrade.AIR:
                if (weaponID == GameUtils.BaseID.ROCKETS) {
                    return (GetWeaponBaseAirDamage(weaponID, -1) * 5) + " DMG";
                }
                return GetWeaponBaseAirDamage(weaponID, -1) + " DMG";
            case GameUtils.EWeaponUpgrade.EXPLOSION_RADIUS:
                var radius = GetWeaponBaseExplosionRadius(weaponID, -1);
                radius = (float) Math.Round(radius, 3);
                if (weaponID == GameUtils.BaseID.LASER) {
                    return (radius / 10f) + " M";
                }
                return (radius * 10f) + " M";
            case GameUtils.EWeaponUpgrade.GROUND:
                if (weaponID == GameUtils.BaseID.ROCKETS) {
                    return (GetWeaponBaseGroundDamage(weaponID, -1) * 5) + " DMG";
                }
                return GetWeaponBaseGroundDamage(weaponID, -1) + " DMG";
            case GameUtils.EWeaponUpgrade.HEALTH:
                return GetWeaponBaseHealth(weaponID, -1) + "";
            case GameUtils.EWeaponUpgrade.REGEN:
                var regen = GetWeaponBaseRegeneration(weaponID, -1);
                regen = (float) Math.Round(regen, 3);
                return regen + " SEC";
            case GameUtils.EWeaponUpgrade.RELOAD:
                return GetWeaponBaseStartingAmmo(weaponID, -1) + "";
            case GameUtils.EWeaponUpgrade.SPEED:
                // The laser speed value is shown in seconds. GetWeaponInGameSpeed also treats it
                // as a duration and divides it by the boost.
                if (weaponID == GameUtils.BaseID.LASER) {
                    return GetWeaponBaseSpeed(weaponID, -1) + " SEC";
                }
                return (GetWeaponBaseSpeed(weaponID, -1) * 10f) + " M/S";
            case GameUtils.EWeaponUpgrade.VISIBILITY_RADIUS:
                return (GetWeaponBaseSightRadius(weaponID, -1) * 100f) + " M";
            default:
                return "NULL";
        }
    }

    /// <summary>
    /// Linear growth: maxHealth plus healthPerUpgradeLvl for each capped level, so 100 + 20 × 3 =
    /// 160. The speed, radius, regeneration and sight getters follow the same pattern.
    /// </summary>
    private float GetWeaponBaseHealth(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.maxHealth;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.HEALTH);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        var levelValue = weapon.healthPerUpgradeLvl * lvl;

        baseValue += levelValue;

        return baseValue;
    }

    private float GetWeaponBaseSpeed(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.speed;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.SPEED);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        var levelValue = weapon.projectileSpeedPerUpgradeLvl * lvl;

        baseValue += levelValue;

        return baseValue;
    }

    /// <summary>
    /// Returns 0 when the base has no WeaponObject. For a non-laser weapon, speed 3 with WidthScale
    /// 0.5 and a 1.5 boost gives 3 × 10 × 0.5 × 1.5 = 22.5. A laser's value is divided by the boost
    /// instead.
    /// </summary>
    private float GetWeaponInGameSpeed(GameUtils.BaseID weaponID) {
        var baseValue = 0f;

        WeaponObject weapon = UnitySingleton<BaseController>.Instance.Bases[weaponID].GetComponent<WeaponObject>();
        // A missing component converts to false through Unity's object bool operator.
        if (weapon) {
            baseValue = GetWeaponBaseSpeed(weaponID, weaponLvlLimit);

            if (weaponID != GameUtils.BaseID.LASER) {
                baseValue *= 10;
                baseValue *= PlayfieldController.Instance.WidthScale;

                var boostValue = UnitySingleton<BoostController>.Instance.CurrentBoost == BoostController.EBoostType.ProjectileSpeed ? UnitySingleton<BoostController>.Instance.BoostMultiplier : 1f;
                baseValue *= boostValue;
            }
            else {
                var boostValue = UnitySingleton<BoostController>.Instance.CurrentBoost == BoostController.EBoostType.ProjectileSpeed ? UnitySingleton<BoostController>.Instance.BoostMultiplier : 1f;
                baseValue /= boostValue;
            }
        }

        return baseValue;
    }

    /// <summary>
    /// Each capped level multiplies by damageMultiplier, then rounds to the nearest multiple of 5
    /// with halves rounded up. For 20 and 1.2 over two levels: 24 → 25, then 30 → 30. Small
    /// multipliers can round back to the same value, as 20 × 1.1 = 22 rounds to 20.
    /// </summary>
    private float GetWeaponBaseGroundDamage(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.groundPower;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.GROUND);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        for (int i = 0; i < lvl; ++i) {
            var calcValue = baseValue * weapon.damageMultiplier;
            baseValue = (float) Math.Round(calcValue / 5f, MidpointRounding.AwayFromZero) * 5; // increment by 5
        }

        return baseValue;
    }

    private float GetWeaponInGameGroundDamage(GameUtils.BaseID weaponID) {
        var baseValue = GetWeaponBaseGroundDamage(weaponID, weaponLvlLimit);

        // Only a Damage boost multiplies the result. With any other boost the multiplier is 1.
        var boostValue = UnitySingleton<BoostController>.Instance.CurrentBoost == BoostController.EBoostType.Damage ? UnitySingleton<BoostController>.Instance.BoostMultiplier : 1f;
        baseValue *= boostValue;

        return baseValue;
    }

    /// <summary>
    /// Uses the same compounding and rounding to 5 as ground damage, but starts from airPower and
    /// the AIR upgrade level.
    /// </summary>
    private float GetWeaponBaseAirDamage(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.airPower;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.AIR);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        for (int i = 0; i < lvl; ++i) {
            var calcValue = baseValue * weapon.damageMultiplier;
            baseValue = (float) Math.Round(calcValue / 5f, MidpointRounding.AwayFromZero) * 5; // increment by 5
        }

        return baseValue;
    }

    private float GetWeaponInGameAirDamage(GameUtils.BaseID weaponID) {
        // Capped by weaponLvlLimit before the Damage boost is applied, like the ground value.
        var baseValue = GetWeaponBaseAirDamage(weaponID, weaponLvlLimit);

        var boostValue = UnitySingleton<BoostController>.Instance.CurrentBoost == BoostController.EBoostType.Damage ? UnitySingleton<BoostController>.Instance.BoostMultiplier : 1f;
        baseValue *= boostValue;

        return baseValue;
    }

    private float GetWeaponBaseExplosionRadius(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.radius;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.EXPLOSION_RADIUS);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        var levelValue = weapon.explosionRadiusPerUpgradeLvl * lvl;

        baseValue += levelValue;

        return baseValue;
    }

    /// <summary>
    /// Converts to world units by multiplying by 50 and dividing by WidthScale, so radius 1 at
    /// WidthScale 0.5 gives 100.
    /// </summary>
    private float GetWeaponInGameExplosionRadius(GameUtils.BaseID weaponID) {
        var baseValue = GetWeaponBaseExplosionRadius(weaponID, weaponLvlLimit);
        baseValue *= 50f;
        baseValue /= PlayfieldController.Instance.WidthScale;
        return baseValue;
    }

    private float GetWeaponBaseRegeneration(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.regeneration;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.REGEN);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        var levelValue = weapon.regenSpeedPerUpgradeLvl * lvl;

        baseValue += levelValue;

        return baseValue;
    }

    /// <summary>
    /// The value is an interval, so a RegenSpeed boost divides it: 4 s with a 2× boost becomes 2 s.
    /// </summary>
    private float GetWeaponInGameRegeneration(GameUtils.BaseID weaponID) {
        var baseValue = GetWeaponBaseRegeneration(weaponID, weaponLvlLimit);

        var boostValue = UnitySingleton<BoostController>.Instance.CurrentBoost == BoostController.EBoostType.RegenSpeed ? UnitySingleton<BoostController>.Instance.BoostMultiplier : 1f;
        baseValue /= boostValue; // Decrement

        return baseValue;
    }

    /// <summary>
    /// Spreads one batch over about one second: 10 quick rounds give 0.1 s each. A startingAmmo of
    /// 0 makes the float division return infinity.
    /// </summary>
    private float GetWeaponQuickRegeneration(GameUtils.BaseID weaponID) {
        var baseValue = 1f / GetWeaponAmmoCountForReload(weaponID);

        return baseValue;
    }

    /// <summary>
    /// Uses the unupgraded startingAmmo from WeaponData. RELOAD upgrades do not enlarge the batch.
    /// </summary>
    private int GetWeaponAmmoCountForReload(GameUtils.BaseID weaponID) {
        return FindWeaponData(weaponID).startingAmmo * ammoCountMultiplierForReload;
    }
    
    /// <summary>
    /// The cooldown comes straight from WeaponData, with no upgrades or boosts.
    /// </summary>
    private float GetWeaponCooldown(GameUtils.BaseID weaponID) {
        var weapon = FindWeaponData(weaponID);
        return weapon.cooldown;
    }

    private int GetWeaponBaseStartingAmmo(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        var baseValue = weapon.startingAmmo;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.RELOAD);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        // Mathf.RoundToInt rounds halves to the even integer, so 1.5 per level over 3 levels adds
        // 4, not 5.
        var levelValue = Mathf.RoundToInt(weapon.startingAmmoPerUpgradeLvl * lvl);

        baseValue += levelValue;

        return baseValue;
    }

    private float GetWeaponBaseSightRadius(GameUtils.BaseID weaponID, int lvlLimit = -1) {
        var weapon = FindWeaponData(weaponID);

        // Linear growth from sightRadius by sightRadiusPerUpgradeLvl for each capped level.
        var baseValue = weapon.sightRadius;
        int lvl = UnitySingleton<UpgradeController>.Instance.GetWeaponUpgradeLevel(weaponID, GameUtils.EWeaponUpgrade.VISIBILITY_RADIUS);
        if (lvlLimit >= 0) {
            lvl = Mathf.Min(lvlLimit, lvl);
        }
        var levelValue = weapon.sightRadiusPerUpgradeLvl * lvl;

        baseValue += levelValue;

        return baseValue;
    }

    private float GetWeaponInGameSightRadius(GameUtils.BaseID weaponID) {
        var baseValue = GetWeaponBaseSightRadius(weaponID, weaponLvlLimit);
        return baseValue;
    }

    /// <summary>
    /// Init receives the damage and radius before the pooled explosion is moved into place.
    /// </summary>
    public void SpawnExplosion(Vector3 position, float groundPower, float airPower, float radius) {
        var explosion = GetExplosionFromPool();
        var explosionObject = explosion.GetComponent<Explosion>();
        explosionObject.Init(groundPower, airPower, radius);
        explosion.transform.position = position;
    }

    void PopulateWeaponsData() {
        // Loads every WeaponData asset under Resources/Weapons. FindWeaponData relies on this
        // having run in Awake.
        weaponsData = Resources.LoadAll<WeaponData>("Weapons");
    }

    /// <summary>
    /// Returns the first asset with a matching baseID, or null. Most callers read fields from the
    /// result directly, so each weapon ID needs an asset.
    /// </summary>
    public WeaponData FindWeaponData(GameUtils.BaseID weaponID) {
        for (int i = 0; i < weaponsData.Length; ++i) {
            if (weaponID == weaponsData[i].baseID) {
                return weaponsData[i];
            }
        }
        return null;
    }

    // Weapon Controller Data methods
    public void SaveWeaponController(DataController.SAVEPRIORITY priority) {
        UnitySingleton<DataController>.Instance.SaveWeaponData(priority);
    }
    /// <summary>
    /// A null argument loads the local JSON file into the static list. Only a FileLoadException
    /// resets to the default list, and any other failure leaves whatever Load wrote. A remote list
    /// is stored as the same list object, so later unlocks add to it.
    /// </summary>
    public void LoadWeaponController(List<GameUtils.BaseID> remoteWeapons) {
        if (remoteWeapons == null) {
            Exception ex = JsonUtils<List<GameUtils.BaseID>>.Load("weaponcontroller1_21.json", out unlockedWeapons, GameUtils.ELoadType.DynamicData);
            if (ex != null && ex.GetType() == typeof(FileLoadException)) {
                ResetWeaponController();
            }
        }
        else {
            unlockedWeapons = remoteWeapons;
        }
    }
    /// <summary>
    /// Reuses the existing list or creates one, leaves ARTILLERY as the only unlocked weapon and
    /// queues a save.
    /// </summary>
    public void ResetWeaponController() {
        if (unlockedWeapons == null) {
            unlockedWeapons = new List<GameUtils.BaseID>();
        }
        unlockedWeapons.Clear();
        unlockedWeapons.Add(GameUtils.BaseID.ARTILLERY);
        SaveWeaponController(DataController.SAVEPRIORITY.QUEUE);
    }
}
