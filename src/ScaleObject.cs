using UnityEngine;

/// <summary>
/// Scales its object in from nothing to full size over a short time; IsScaled once done.
/// </summary>
public class ScaleObject : MonoBehaviour
{
    [SerializeField]
    private float scaleDuration = 0.5f;

    private float scaleTimer = 0f;

    public bool IsScaled
    {
        get { return scaleTimer >= scaleDuration; }
    }

    private void Start()
    {
        transform.localScale = Vector3.zero;
    }

    private void Update()
    {
        if (!IsScaled)
        {
            scaleTimer += Time.deltaTime;
            transform.localScale = Vector3.one * Mathf.Min(1f, scaleTimer / scaleDuration);
        }
    }
}
