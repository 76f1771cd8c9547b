// Stand-in for the game's CircleProjector: the ring of marker segments drawn around an area (a ward, a station).
using System;
using System.Collections.Generic;
using UnityEngine;

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public LayerMask m_mask;

    public List<GameObject> m_segments = new List<GameObject>();

    public void Start()
    {
        CreateSegments();
    }

    public void Update()
    {
        for (int i = 0; i < m_segments.Count; i++)
        {
            float angle = i * Mathf.PI * 2f / m_segments.Count;
            // m_mask is never read here; the game's projector lays each segment onto the ground
            // beneath it.
            m_segments[i].transform.position = transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * m_radius;
        }
    }

    public void CreateSegments()
    {
        if (m_segments.Count == m_nrOfSegments) return;
        foreach (GameObject segment in m_segments) Destroy(segment);
        m_segments.Clear();
        if (m_prefab == null) return;
        for (int i = 0; i < m_nrOfSegments; i++) m_segments.Add(Instantiate(m_prefab, transform.position, Quaternion.identity, transform));
    }
}
