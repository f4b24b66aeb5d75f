/*
 * Plays this object's assigned clip through the shared AudioManager each time the required Button
 * on the same object is clicked.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ButtonSoundPlayer : MonoBehaviour {
    [SerializeField]
    AudioClip sound;

    Button button;



    private void Awake()
    {
        //connect events/inputs
        this.button = GetComponent<Button>();
        button.onClick.AddListener(() =>
        {
            PlaySound();
        });
    }

    void PlaySound()
    {
        UnitySingleton<AudioManager>.Instance.PlaySound(this.sound);
    }

}
