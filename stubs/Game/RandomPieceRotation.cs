// Stand-in for the game's RandomPieceRotation: gives a placed piece a random turn.
using UnityEngine;

public class RandomPieceRotation : MonoBehaviour
{
    public void Awake()
    {
        transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
    }
}
