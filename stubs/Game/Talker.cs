// Stand-in for the game's Talker: a character's chat voice (say, shout, ping).
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
