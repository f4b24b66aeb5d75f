/*
 * Holds at most one timed buff, picked at random when a reward is awarded, and mirrors it on a
 * battle UI panel. Awarding sets CurrentBoost, whose setter restarts the countdown, toggles the
 * panel animator and writes the localized name. Update then counts the timer down on each unpaused
 * frame and clears the boost when it runs out. CurrentBoost and BoostMultiplier are exposed for
 * applying the effect.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class is responsible with handling random boosts (buffs) that we will give the player.
/// The boost will be activated at random once a gift has been opened.
/// Currently there are 4 boosts: 
/// - damage/speed
/// - regen speed
/// - projectile speed
/// - radar frequency
/// We will display the active boost and its timer, so the player will be aware of its presence.
/// </summary>
public class BoostController : UnitySingleton<BoostController>
{
    public enum EBoostType
    {
        None = 0,
        Damage,
        RegenSpeed,
        ProjectileSpeed,
        RadarFrequency,
        Count
    }

    [SerializeField]
    private float boostDuration = 20.0f;
    [SerializeField]
    private float boostMultiplier = 2.0f;

    private Animator boostPanelAnim;
    private Text boostNameField;
    private Text boostTimerField;
    private EBoostType currentBoost;
    private float boostTimer;

    private readonly string IS_BOOST_ACTIVE_BOOL_PARAM = "IsBoostActive";

    public EBoostType CurrentBoost
    {
        get { return currentBoost; }
        set
        {
            // Assigning any boost, even the active one, restarts the timer at boostDuration, so a
            // new award replaces the old boost rather than stacking. Assigning None leaves the
            // timer value untouched.
            currentBoost = value;

            if (currentBoost != EBoostType.None)
            {
                boostTimer = boostDuration;
                boostPanelAnim.SetBool(IS_BOOST_ACTIVE_BOOL_PARAM, true);
            }
            else
            {
                boostPanelAnim.SetBool(IS_BOOST_ACTIVE_BOOL_PARAM, false);
            }

            boostNameField.text = GetBoostLocalizedName(currentBoost);
        }
    }

    public float BoostMultiplier
    {
        get { return boostMultiplier; }
    }

    public override void Awake()
    {
        base.Awake();

        RegisterDependency(WaveController.Instance);

        GameObject uiCanvasGo = GameObject.Find("BattleUICanvas");

        boostPanelAnim = GameUtils.GetChildGameObject(uiCanvasGo, "BoostPanel").GetComponent<Animator>();
        boostNameField = GameUtils.GetChildGameObject(uiCanvasGo, "BoostNameField").GetComponent<Text>();
        boostTimerField = GameUtils.GetChildGameObject(uiCanvasGo, "BoostTimerField").GetComponent<Text>();

        boostNameField.text = string.Empty;
        boostTimerField.text = string.Empty;

        // The field is set directly, bypassing the setter, so neither the animator bool nor the
        // timer is touched. boostTimer starts at 0, which keeps UpdateBoost idle.
        currentBoost = EBoostType.None;
    }

    public override bool Update()
    {
        if (!base.Update())
        {
            return false;
        }

        // Returning before UpdateBoost freezes the countdown while the waves are paused.
        if (WaveController.Instance.Paused)
        {
            return false;
        }

        //update the boost active counter
        UpdateBoost();

        return true;
    }

    private void UpdateBoost()
    {
        if (boostTimer > 0.0f)
        {
            // With the default 20 second duration and a 0.016 s frame, the first tick leaves
            // 19.984, which the one-decimal format shows as "20.0sec".
            boostTimer -= Time.deltaTime;
            boostTimerField.text = boostTimer.ToString("F1") + "sec";

            if (boostTimer <= 0.0f)
            {
                // Expiry goes through the setter, which hides the panel and blanks the name. The
                // timer text is then overwritten with a zero value that has no unit.
                CurrentBoost = EBoostType.None;
                boostTimerField.text = 0.0f.ToString("F1");
            }
        }
    }

    public void AwardBoostBonus(Vector3 pos)
    {
        CurrentBoost = RollBoost();
        WaveController.Instance.SpawnFlyingText(GetBoostLocalizedName(currentBoost), pos, false, Color.cyan, FlyingTextObject.EFlyingTextDirection.Up);
    }

    private EBoostType RollBoost()
    {
        // The int overload of Random.Range excludes its upper bound, so this yields one of the
        // four real boosts and never None or Count.
        return (EBoostType)Random.Range(1, (int)EBoostType.Count);
    }

    private string GetBoostLocalizedName(EBoostType boostType)
    {
        switch (boostType)
        {
            case EBoostType.None:
                return string.Empty;
            case EBoostType.Damage:
                return LocalizationManager.Instance.GetLocalizedString(LocalizationManager.BOOST_DAMAGE_SPEED_TEXT);
            case EBoostType.RegenSpeed:
                return LocalizationManager.Instance.GetLocalizedString(LocalizationManager.BOOST_REGEN_SPEED_TEXT);
            case EBoostType.ProjectileSpeed:
                return LocalizationManager.Instance.GetLocalizedString(LocalizationManager.BOOST_PROJECTILE_SPEED_TEXT);
            case EBoostType.RadarFrequency:
                return LocalizationManager.Instance.GetLocalizedString(LocalizationManager.BOOST_RADAR_FREQUENCY_TEXT);
            default:
                return "Should not happen";
        }
    }
}
