// Stand-in for the game's GrapplingPoint: a point a character hooks on to and can pull towards.
using System;
using UnityEngine;

public class GrapplingPoint : MonoBehaviour
{
    public bool m_secondary;
    public float m_pullForce = 10f;

    public Character m_character;

    public void Activate(Character character)
    {
        m_character = character;
    }

    public void Pull()
    {
        if (m_character == null || m_character.m_body == null) return;
        Vector3 dir = (transform.position - m_character.transform.position).normalized;
        m_character.m_body.linearVelocity = dir * m_pullForce;
    }
}
