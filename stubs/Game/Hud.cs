// Stand-in for the game's Hud: health/food/status bars, the build menu and the loading screen.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public BuildUi m_buildUi;
    public GameObject m_shipHudRoot;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_foodBarRoot;
    public RectTransform m_staminaBar2Root;
    public CanvasGroup m_loadingScreen;
    public TMP_Text m_pieceDescription;
    public Image[] m_foodIcons = new Image[0];
    public TMP_Text[] m_foodTime = new TMP_Text[0];
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    public float m_statusEffectSpacing = 55f;
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    public Piece m_hoveredPiece;
    public bool m_userHidden;
    public bool m_radialOpen;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() { return instance != null && instance.m_userHidden; }

    public static bool InRadial() { return instance != null && instance.m_radialOpen; }

    public static bool IsPieceSelectionVisible()
    {
        return instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeInHierarchy;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateBuild(player);
        UpdateFood(player);
        m_tempStatusEffects.Clear();
        m_tempStatusEffects.AddRange(player.GetSEMan().m_statusEffects);
        UpdateStatusEffects(m_tempStatusEffects);
    }

    // In build mode the build menu button opens and closes the build menu (on a piece's button it is that button's
    // right-click); out of build mode it is closed. While open it describes the chosen piece.
    public void UpdateBuild(Player player)
    {
        if (m_buildUi == null) return;
        bool open = m_buildUi.gameObject.activeSelf;
        if (open && (!player.InPlaceMode() || ZInput.GetButtonDown("BuildMenu") && m_buildUi.m_currentHoveredPieceButton == null)) m_buildUi.gameObject.SetActive(false);
        else if (!open && player.InPlaceMode() && ZInput.GetButtonDown("BuildMenu")) m_buildUi.OpenBuildMenu();
        if (m_buildUi.gameObject.activeSelf) SetupPieceInfo(player.GetSelectedPiece());
    }

    /// <summary>
    /// Only the icons are set here; the game also shows how long each food lasts.
    /// </summary>
    public void UpdateFood(Player player)
    {
        List<Player.Food> foods = player.GetFoods();
        for (int i = 0; i < m_foodIcons.Length; i++)
        {
            bool used = i < foods.Count;
            m_foodIcons[i].gameObject.SetActive(used);
            if (used) m_foodIcons[i].sprite = foods[i].m_item.GetIcon();
        }
    }

    /// <summary>Keeps one row per shown status effect, stacked by m_statusEffectSpacing, with the effect's name.</summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count < statusEffects.Count)
        {
            GameObject go = m_statusEffectTemplate != null
                ? Instantiate(m_statusEffectTemplate.gameObject, m_statusEffectListRoot)
                : new GameObject("statuseffect", typeof(RectTransform));
            m_statusEffects.Add(go.transform as RectTransform);
        }
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            m_statusEffects[i].anchoredPosition = new Vector2(-4f - i * m_statusEffectSpacing, 0f);
            Transform name = m_statusEffects[i].Find("Name");
            if (name != null) name.GetComponent<TMP_Text>().text = Localization.instance.Localize(statusEffects[i].m_name);
        }
    }

    /// <summary>
    /// Shows only the localized description; the game's panel also lists the piece's required
    /// resources.
    /// </summary>
    public void SetupPieceInfo(Piece piece)
    {
        if (m_pieceDescription != null) m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
    }

    public void OnRightClickPiece()
    {
        if (m_hoveredPiece != null) SetupPieceInfo(m_hoveredPiece);
    }

    public float GetFadeDuration(Player player)
    {
        return player != null && player.IsTeleporting() ? 2f : 1f;
    }
}
