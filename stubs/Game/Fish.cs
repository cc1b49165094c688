// Stand-in for the game's Fish: a fish swims while it is in the water, below the water level,
// and is picked up like any item, through the ItemDrop beside it. The game itself can't be had
// here.
using UnityEngine;

public partial class Fish : MonoBehaviour
{
    // Every water in the world lies at the sea's level.
    private const float WaterLevel = 30f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private bool IsOutOfWater() => transform.position.y > WaterLevel;
}
