// Stand-in for the game's GameCamera: the third-person camera, its distance, field of view and free-fly mode.
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_fov = 65f;
    public float m_zoomSens = 10f;
    public bool m_smoothYTilt;
    public LayerMask m_blockCameraMask;

    public float m_distance = 4f;
    public float m_fovBase = 65f;
    public float m_tempFov;
    public float m_tempFovTime;
    public bool m_haveTempFov;
    public bool m_freeFly;
    public float m_freeFlyYaw;
    public float m_freeFlyPitch;
    public Vector3 m_freeFlyVel;
    public Transform m_freeFlyTarget;
    public Transform m_freeFlyLockon;
    public bool m_mouseCapture;

    public void Awake()
    {
        instance = this;
        m_fovBase = m_fov;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        UpdateMouseCapture();
        if (m_freeFly) UpdateFreeFly(dt);
        else UpdateCamera(dt);
    }

    public void UpdateMouseCapture()
    {
        m_mouseCapture = !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();
    }

    public bool InFreeFly() { return m_freeFly; }

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
    }

    /// <summary>
    /// Free fly here only applies the stored velocity and angles; the game's free camera steers
    /// them from player input.
    /// </summary>
    public void UpdateFreeFly(float dt)
    {
        transform.position += m_freeFlyVel * dt;
        transform.rotation = Quaternion.Euler(m_freeFlyPitch, m_freeFlyYaw, 0f);
    }

    public void UpdateCamera(float dt)
    {
        // The wheel zooms while no window takes the mouse.
        if (m_mouseCapture) m_distance -= ZInput.GetMouseScrollWheel() * m_zoomSens;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, Player.m_localPlayer != null && Player.m_localPlayer.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance);
        // A temporary field of view holds until it is reset; its time is how long the change to it (or back) takes.
        float want = m_haveTempFov ? m_tempFov : m_fovBase;
        m_fov = m_tempFovTime > 0f ? Mathf.MoveTowards(m_fov, want, Mathf.Abs(m_tempFov - m_fovBase) * dt / m_tempFovTime) : want;
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
    }

    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        rot = eye.rotation;
        pos = eye.position - rot * Vector3.forward * m_distance;
        CollideRay2(0.2f, eye.position, ref pos);
    }

    /// <summary>Pulls the camera in front of whatever blocks the line from the eye.</summary>
    public bool CollideRay2(float marginOffset, Vector3 from, ref Vector3 to)
    {
        Vector3 dir = to - from;
        float distance = dir.magnitude;
        if (distance <= 0f) return false;
        if (!Physics.Raycast(from, dir / distance, out RaycastHit hit, distance, m_blockCameraMask.value)) return false;
        to = from + dir / distance * Mathf.Max(0f, hit.distance - marginOffset);
        return true;
    }

    public void SetTempFOV(float fov, float time)
    {
        m_tempFov = fov;
        m_tempFovTime = time;
        m_haveTempFov = true;
    }

    public void ResetTempFOV()
    {
        m_haveTempFov = false;
    }

    /// <summary>
    /// Empty in this stub, so no shake is ever applied; the game's camera shakes when the point is
    /// within range.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
    }
}
