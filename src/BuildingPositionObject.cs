using UnityEngine;

/// <summary>
/// A marked position where BuildingController places the building of this type.
/// </summary>
public class BuildingPositionObject : MonoBehaviour
{
    [SerializeField]
    private GameUtils.BaseID buildingType = GameUtils.BaseID.FACTORY;

    [SerializeField]
    private int node;

    public GameUtils.BaseID BuildingType
    {
        get { return buildingType; }
    }

    public int Node
    {
        get { return node; }
    }
}
