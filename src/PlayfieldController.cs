using UnityEngine;

/// <summary>
/// The battle's play area: shots land and enemies appear only inside it. The scales convert the
/// game's reference units to this screen (1 for a 1:1 screen).
/// </summary>
public class PlayfieldController : UnitySingleton<PlayfieldController>
{
    [SerializeField]
    private Vector3 bottomLeft = new Vector3(0f, 0f, 0f);
    [SerializeField]
    private Vector3 topRight = new Vector3(1080f, 1920f, 0f);
    [SerializeField]
    private float widthScale = 1f;
    [SerializeField]
    private float heightScale = 1f;

    public Vector3 BottomLeft
    {
        get { return bottomLeft; }
    }

    public Vector3 TopRight
    {
        get { return topRight; }
    }

    public float WidthScale
    {
        get { return widthScale; }
    }

    public float HeightScale
    {
        get { return heightScale; }
    }

    public bool IsInsidePlayArea(Vector3 position)
    {
        return position.x >= bottomLeft.x && position.x <= topRight.x
            && position.y >= bottomLeft.y && position.y <= topRight.y;
    }
}
