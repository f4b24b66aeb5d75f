using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A pooled text (damage, credits, gold) that shows at a position, moves up or down for a short
/// time, then goes back to WaveController's pool.
/// </summary>
public class FlyingTextObject : MonoBehaviour
{
    public enum EFlyingTextDirection
    {
        Up,
        Down
    }

    public enum EFlyingTextType
    {
        Damage,
        Credits,
        Gold
    }

    public enum EFlyingTextBehaviour
    {
        Normal,
        Critical
    }

    [SerializeField]
    private float duration = 1f;

    [SerializeField]
    private float speed = 60f;

    private float timer = 0f;
    private Vector3 direction;

    public void Init(Vector3 pos, EFlyingTextType type, string msg, EFlyingTextBehaviour behaviour, EFlyingTextDirection dir, Color color, FontStyle fontStyle)
    {
        transform.position = pos;

        var text = GetComponentInChildren<Text>();
        text.text = msg;
        text.color = color;
        text.fontStyle = fontStyle;

        direction = (dir == EFlyingTextDirection.Up) ? Vector3.up : -Vector3.up;
        timer = duration;
    }

    private void Update()
    {
        transform.position += direction * speed * Time.deltaTime;

        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            UnitySingleton<WaveController>.Instance.PutFlyingTextInPool(gameObject);
        }
    }
}
