// Stand-in for the game's BuildUi: the build menu's grid of piece buttons.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    public GameObject m_pieceButtonPrefab;
    public RectTransform m_pieceView;
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public BuildUiPieceButton m_currentHoveredPieceButton;

    public void Update()
    {
        if (!gameObject.activeInHierarchy || Hud.instance == null) return;
        // The button under the pointer is hovered; a click (the attack button) chooses its piece, a right-click goes to
        // the Hud.
        m_currentHoveredPieceButton = m_pieceButtons.Find(button => button != null && UnderPointer(button.transform as RectTransform));
        if (m_currentHoveredPieceButton != null && ZInput.GetButtonDown("Attack") && Player.m_localPlayer != null)
            Player.m_localPlayer.SetSelectedPiece(m_currentHoveredPieceButton.Piece);
        Hud.instance.m_hoveredPiece = m_currentHoveredPieceButton != null ? m_currentHoveredPieceButton.Piece : null;
        if (m_currentHoveredPieceButton != null && ZInput.GetMouseButtonDown(1)) Hud.instance.OnRightClickPiece();
    }

    public void OpenBuildMenu()
    {
        gameObject.SetActive(true);
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData tool = player != null ? player.m_rightItem : null;
        PieceTable table = tool != null ? tool.m_shared.m_buildPieces : null;
        foreach (BuildUiPieceButton button in m_pieceButtons) Destroy(button.gameObject);
        m_pieceButtons.Clear();
        if (table != null)
        {
            foreach (GameObject prefab in table.m_pieces)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                GameObject go = m_pieceButtonPrefab != null ? Instantiate(m_pieceButtonPrefab, m_pieceView) : new GameObject("piece");
                BuildUiPieceButton button = go.GetComponent<BuildUiPieceButton>();
                if (button == null) button = go.AddComponent<BuildUiPieceButton>();
                button.Piece = piece;
                m_pieceButtons.Add(button);
            }
        }
        ConfigureButtonNavigation();
    }

    private static bool UnderPointer(RectTransform rt)
    {
        if (rt == null) return false;
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        Vector3 p = ZInput.pointerPosition;
        return p.x >= corners[0].x && p.x <= corners[2].x && p.y >= corners[0].y && p.y <= corners[2].y;
    }

    /// <summary>Lays the buttons out in rows that fit the view's width.</summary>
    public void ConfigureButtonNavigation()
    {
        float width = m_pieceView != null ? m_pieceView.rect.width : 0f;
        int perRow = Mathf.Max(1, Mathf.FloorToInt(width / 70f));
        for (int i = 0; i < m_pieceButtons.Count; i++)
        {
            RectTransform rt = m_pieceButtons[i].transform as RectTransform;
            if (rt != null) rt.anchoredPosition = new Vector2(i % perRow * 70f, -(i / perRow) * 70f);
        }
    }
}
