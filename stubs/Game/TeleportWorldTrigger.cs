// Stand-in for the game's TeleportWorldTrigger: the trigger volume of a portal.
using UnityEngine;

public class TeleportWorldTrigger : MonoBehaviour
{
}
