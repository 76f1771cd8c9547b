// Stand-in for the game's Windmill: turns with the wind and powers the smelter it sits on (the flour mill).
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public AudioSource[] m_sfxLoops = new AudioSource[0];
    public float m_power = 1f;

    public void Update()
    {
        UpdateAudio(Time.deltaTime);
    }

    // The world here has a steady wind, so the mill turns at its set power.
    public float GetPowerOutput()
    {
        return m_power;
    }

    public void UpdateAudio(float dt)
    {
        foreach (AudioSource loop in m_sfxLoops)
        {
            if (loop != null) loop.enabled = GetPowerOutput() > 0f;
        }
    }
}
