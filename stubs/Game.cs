// Stand-in for the two classes of the climbing game that MyFoothold calls; the game itself is not to
// be had here.
using UnityEngine;

public static class HelperFunctions
{
    public enum LayerType
    {
        TerrainMap
    }

    // Terrain here is built on the Default layer, layer 0.
    public static LayerMask GetMask(LayerType layerType) => 1 << 0;
}

// Put on a collider's object to say whether the player may stand on it.
public class CollisionModifier : MonoBehaviour
{
    public bool standable = true;
}
