// Stand-in for the game's PlayerController: turns the local input into the player's controls each physics step.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;

    public Player m_character;

    public void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        // The look turns first, so the player's step in the same frame uses what is now ahead.
        UpdateLook();
        if (!TakeInput(false))
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        bool crouch = ZInput.GetButton("Crouch");
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"),
            ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), crouch, ZInput.GetButton("Run"),
            ZInput.GetButtonDown("AutoRun"), ZInput.GetButtonDown("Dodge"));
    }

    // The mouse turns the player's look, which the body follows.
    public void UpdateLook()
    {
        if (!TakeInput(true)) return;
        Vector2 mouse = ZInput.GetMouseDelta() * m_mouseSens;
        if (m_invertMouse) mouse.y = -mouse.y;
        if (mouse == Vector2.zero) return;
        m_character.SetMouseLook(mouse);
        m_character.FaceLookDirection();
    }

    public bool TakeInput(bool look)
    {
        return m_character.TakeInput() && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible();
    }
}
