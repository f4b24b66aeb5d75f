using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sits beside a Text and shows a string of the LocalizationManager in it.
/// </summary>
[RequireComponent(typeof(Text))]
public class LocalizedText : MonoBehaviour
{
    private string localizedTextID;
    private string localizedFullText;

    /// <summary>
    /// Set: the Text shows the string of this ID.
    /// </summary>
    public string LocalizedTextID
    {
        get { return localizedTextID; }
        set
        {
            localizedTextID = value;
            GetComponent<Text>().text = LocalizationManager.Instance.GetLocalizedString(value);
        }
    }

    /// <summary>
    /// Get: the raw text last set. Set: the Text shows it with every ID in it replaced.
    /// </summary>
    public string LocalizedFullText
    {
        get { return localizedFullText; }
        set
        {
            localizedFullText = value;
            GetComponent<Text>().text = LocalizationManager.Instance.LocalizeFullText(value);
        }
    }
}
