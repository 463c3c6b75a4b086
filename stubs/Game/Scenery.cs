// Stand-in for the game's scenery components the rope filter looks for (global namespace): chests,
// the scout cannon, hanging bridges and jungle vines. They only mark the objects they sit on.
using UnityEngine;

public class Luggage : MonoBehaviour
{
}

public class MirageLuggage : MonoBehaviour
{
}

public class ScoutCannon : MonoBehaviour
{
}

public class BreakableBridge : MonoBehaviour
{
}

public class JungleVine : MonoBehaviour
{
    public enum ColliderType
    {
        Climb,
        Stand
    }

    /// <summary>Whether a body climbs this vine or stands on it.</summary>
    public ColliderType colliderType;
}
