// Stand-in for the game's FootStep: a character's steps play the step effect's prefabs (its sound and dust) where it treads.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    [Serializable]
    public class StepEffect
    {
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public float m_footlessTriggerDistance = 1f;
    public List<StepEffect> m_effects = new List<StepEffect>();

    private Vector3 m_lastStepPos;

    public void Start()
    {
        m_lastStepPos = transform.position;
    }

    // The game times steps by the walk animation; here a step falls each time the character has gone a step's length.
    public void Update()
    {
        if (Vector3.Distance(transform.position, m_lastStepPos) < m_footlessTriggerDistance) return;
        m_lastStepPos = transform.position;
        OnFoot();
    }

    // There are no ground materials here, so the first step effect is the one played.
    public void OnFoot()
    {
        if (m_effects.Count > 0) DoEffect(m_effects[0], transform.position, transform.rotation);
    }

    public void DoEffect(StepEffect effect, Vector3 point, Quaternion rotation)
    {
        foreach (GameObject prefab in effect.m_effectPrefabs)
        {
            if (prefab != null) Instantiate(prefab, point, rotation);
        }
    }
}
