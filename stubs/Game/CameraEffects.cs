// Stand-in for the game's CameraEffects: the post effects (blur, anti-aliasing, depth of field...) on the camera.
using System;
using UnityEngine;

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    public bool m_motionBlur = true;
    public bool m_antiAliasing = true;
    public bool m_dof = true;
    public bool m_chromaticAberration = true;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetMotionBlur(bool enabled) { m_motionBlur = enabled; }
    public void SetAntiAliasing(bool enabled) { m_antiAliasing = enabled; }
    public void SetDof(bool enabled) { m_dof = enabled; }
    public void SetCA(bool enabled) { m_chromaticAberration = enabled; }

    /// <summary>Turns every effect back to the player's saved setting.</summary>
    public void ApplySettings()
    {
        m_motionBlur = PlayerPrefs.GetInt("MotionBlur", 1) == 1;
        m_antiAliasing = PlayerPrefs.GetInt("AntiAliasing", 1) == 1;
        m_dof = PlayerPrefs.GetInt("DOF", 1) == 1;
        m_chromaticAberration = PlayerPrefs.GetInt("ChromaticAberration", 1) == 1;
    }
}
