/*
 * Parses the strings table on the first lookup and keeps it; because the object survives scene
 * loads, the table is parsed once. GetLocalizedString is a single dictionary lookup.
 * LocalizeFullText instead replaces, as plain substrings, every known ID found anywhere in the
 * text, longest IDs first. Both call LoadStrings first, so either one can be the first call made.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Gives the English text of a string ID from the strings table (Resources/Strings.json, a flat
/// {"ID": "text"} object). An unknown ID is returned as it is.
/// </summary>
public class LocalizationManager : UnitySingleton<LocalizationManager>
{
    /// <summary>
    /// Each constant's value is its own name, the key that is looked up in the table.
    /// </summary>
    public const string WAVE_TEXT = "WAVE_TEXT";
    public const string NEXT_WAVE_IN_TEXT = "NEXT_WAVE_IN_TEXT";
    public const string LEVEL_TEXT = "LEVEL_TEXT";
    public const string LEVEL_CLEARED_TEXT = "LEVEL_CLEARED_TEXT";
    public const string LEVEL_FAILED_TEXT = "LEVEL_FAILED_TEXT";
    public const string LEVEL_RETREAT_TEXT = "LEVEL_RETREAT_TEXT";
    public const string NORMAL_LAST_STAND_TITLE = "NORMAL_LAST_STAND_TITLE";
    public const string HARD_LAST_STAND_TITLE = "HARD_LAST_STAND_TITLE";
    public const string INSANE_LAST_STAND_TITLE = "INSANE_LAST_STAND_TITLE";
    public const string MISSION_FIRST_OBJECTIVE_DESC_TEXT = "MISSION_FIRST_OBJECTIVE_DESC_TEXT";
    public const string MISSION_SECOND_OBJECTIVE_DESC_TEXT = "MISSION_SECOND_OBJECTIVE_DESC_TEXT";
    public const string MISSION_THIRD_OBJECTIVE_DESC_TEXT = "MISSION_THIRD_OBJECTIVE_DESC_TEXT";
    public const string LAST_STAND_FIRST_OBJECTIVE_DESC_TEXT = "LAST_STAND_FIRST_OBJECTIVE_DESC_TEXT";
    public const string LAST_STAND_SECOND_OBJECTIVE_DESC_TEXT = "LAST_STAND_SECOND_OBJECTIVE_DESC_TEXT";
    public const string LAST_STAND_THIRD_OBJECTIVE_DESC_TEXT = "LAST_STAND_THIRD_OBJECTIVE_DESC_TEXT";
    public const string CARDS_TEXT = "CARDS_TEXT";
    public const string UPGRADES_TEXT = "UPGRADES_TEXT";
    public const string CONSUMABLES_TEXT = "CONSUMABLES_TEXT";
    public const string FREE_TEXT = "FREE_TEXT";
    public const string WATCH_AD_TEXT = "WATCH_AD_TEXT";
    public const string NOT_AVAILABLE_WATCH_AD_TEXT = "NOT_AVAILABLE_WATCH_AD_TEXT";
    public const string WEAPON_POSITION_NAME = "WEAPON_POSITION_NAME";
    public const string BONUS_BOOSTER_TEXT = "BONUS_BOOSTER_TEXT";
    public const string BOOST_DAMAGE_SPEED_TEXT = "BOOST_DAMAGE_SPEED_TEXT";
    public const string BOOST_REGEN_SPEED_TEXT = "BOOST_REGEN_SPEED_TEXT";
    public const string BOOST_PROJECTILE_SPEED_TEXT = "BOOST_PROJECTILE_SPEED_TEXT";
    public const string BOOST_RADAR_FREQUENCY_TEXT = "BOOST_RADAR_FREQUENCY_TEXT";
    public const string DOUBLE_KILL_TEXT = "DOUBLE_KILL_TEXT";
    public const string TRIPLE_KILL_TEXT = "TRIPLE_KILL_TEXT";
    public const string QUADRA_KILL_TEXT = "QUADRA_KILL_TEXT";
    public const string PENTA_KILL_TEXT = "PENTA_KILL_TEXT";

    /// <summary>
    /// Null until LoadStrings runs; a non-null value means the table has been parsed.
    /// </summary>
    private Dictionary<string, string> strings;
    // The IDs, longest first, for replacing IDs inside a text.
    private string[] idsByLength;

    public override void Awake()
    {
        base.Awake();

        if (!discarded)
        {
            DontDestroyOnLoad(gameObject);
        }
    }

    public string GetLocalizedString(string id)
    {
        LoadStrings();

        string text;
        // The dictionary uses the default case-sensitive comparer, so wave_text does not match
        // WAVE_TEXT and is returned unchanged.
        return strings.TryGetValue(id, out text) ? text : id;
    }

    /// <summary>
    /// The text with every known ID in it replaced by its string.
    /// </summary>
    public string LocalizeFullText(string fullText)
    {
        LoadStrings();

        for (int i = 0; i < idsByLength.Length; i++)
        {
            // Longer IDs go first so that an ID containing a shorter one stays whole: with IDs AB
            // and ABC, the text ABC becomes ABC's string rather than AB's string followed by C.
            // Each replacement is then scanned by the later, shorter IDs, so an ID inside a
            // replaced string is replaced as well.
            fullText = fullText.Replace(idsByLength[i], strings[idsByLength[i]]);
        }

        return fullText;
    }

    // Loaded on first use, so a caller that runs before this Awake still gets the table.
    private void LoadStrings()
    {
        if (strings != null)
        {
            return;
        }

        // Resources.Load returns null when no Strings asset exists, and reading .text then throws;
        // a malformed table makes the JSON parse throw.
        strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(Resources.Load<TextAsset>("Strings").text);
        // IDs of equal length keep the dictionary's own order, because OrderByDescending is
        // stable.
        idsByLength = strings.Keys.OrderByDescending(id => id.Length).ToArray();
    }
}
