// Stands in for the game's ZSFX: a sound effect on an object; the live ones are listed in Instances.
using System.Collections.Generic;
using UnityEngine;

public class ZSFX : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public AudioSource m_audioSource;
    public bool m_loop;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    public float m_volumeModifier = 1f;

    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
    }

    public bool IsLooping()
    {
        return m_loop;
    }
}
