// Stand-in for the game's SE_Rested: the rested effect, lasting longer the more comfort is near.
using System.Collections.Generic;
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = 0;
        foreach (Piece piece in GetNearbyComfortPieces(character.transform.position)) comfort += piece.GetComfort();
        m_ttl = m_baseTTL + Mathf.Max(0, comfort - 1) * m_TTLPerComfortLevel;
    }

    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        List<Piece> pieces = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(point, 10f, pieces);
        return pieces;
    }
}
