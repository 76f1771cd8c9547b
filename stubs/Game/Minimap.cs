// Stand-in for the game's Minimap: the map modes, the explored fog bitmaps and the list of pins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Sprite m_icon;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
        public bool m_doubleSize;
        public bool m_animate;
    }

    public class PinNameData
    {
        public PinData ParentPin;
        public TMP_Text PinNameText { get; set; }
        public GameObject PinNameGameObject;

        public PinNameData(PinData pin)
        {
            ParentPin = pin;
        }
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    [Serializable]
    public class LocationSpriteData
    {
        public string m_name = "";
        public Sprite m_icon;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public TMP_Text m_biomeNameSmall;
    public TMP_Text m_biomeNameLarge;
    public Toggle m_publicPosition;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    public float m_exploreRadius = 100f;
    public float m_removeRadius = 128f;
    public MapMode m_mode = MapMode.None;

    public List<PinData> m_pins = new List<PinData>();
    public bool[] m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
    public bool m_pinUpdateRequired;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public Texture2D m_fogTexture;
    public PinData m_namePin;
    public Vector3 m_mapCursorPos;
    public float m_exploreTimer;

    public float PinInteractRadius { get { return m_removeRadius; } }

    public void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        for (int i = 0; i < m_visibleIconTypes.Length; i++) m_visibleIconTypes[i] = true;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The small map shows when the world starts.
    public void Start()
    {
        SetMapMode(MapMode.Small);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_exploreTimer += dt;
        if (m_exploreTimer > 2f && Player.m_localPlayer != null)
        {
            m_exploreTimer = 0f;
            Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        }
        // The map key opens and shuts the large map; on it the pointer is the map's cursor, and the mouse buttons
        // click (the left one when let go, as it also drags the map), ping and remove a pin there.
        if (ZInput.GetButtonDown("Map") && !InTextInput()) SetMapMode(m_mode == MapMode.Small ? MapMode.Large : MapMode.Small);
        else if (m_mode == MapMode.Large)
        {
            m_mapCursorPos = ScreenToWorldPoint(ZInput.pointerPosition);
            if (Input.GetKeyUp(KeyCode.Mouse0)) OnMapLeftClick();
            if (ZInput.GetMouseButtonDown(2)) OnMapMiddleClick();
            if (ZInput.GetMouseButtonDown(1)) RemovePin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        }
        UpdateDynamicPins(dt);
        // While a map is shown its pins are updated each frame.
        if (m_pinUpdateRequired || m_mode != MapMode.None)
        {
            m_pinUpdateRequired = false;
            UpdatePins();
        }
    }

    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }

    public static bool InTextInput() { return instance != null && instance.m_namePin != null; }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot != null) m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot != null) m_largeRoot.SetActive(mode == MapMode.Large);
        m_pinUpdateRequired = true;
    }

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCursorPos = point;
    }

    // The world point shown at this screen point of the large map's image, which shows the uvRect part of the map.
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Vector3[] corners = new Vector3[4];
        ((RectTransform)m_mapImageLarge.transform).GetWorldCorners(corners);
        Rect uv = m_mapImageLarge.uvRect;
        float u = uv.xMin + uv.width * (mousePos.x - corners[0].x) / (corners[2].x - corners[0].x);
        float v = uv.yMin + uv.height * (mousePos.y - corners[0].y) / (corners[2].y - corners[0].y);
        return new Vector3((u - 0.5f) * m_textureSize * m_pixelSize, 0f, (v - 0.5f) * m_textureSize * m_pixelSize);
    }

    public Sprite GetSprite(PinType type)
    {
        foreach (SpriteData data in m_icons)
        {
            if (data.m_name == type) return data.m_icon;
        }
        return null;
    }

    /// <summary>
    /// The pin's UI object here is a bare RectTransform under the map, with no icon image or name
    /// text such as the game builds for it.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_icon = GetSprite(type),
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID
        };
        pin.m_uiElement = (RectTransform)new GameObject("pin", typeof(RectTransform)).transform;
        pin.m_uiElement.SetParent(transform, false);
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData pin = GetClosestPin(pos, radius, true);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            if (mustBeVisible && !m_visibleIconTypes[(int)pin.m_type]) continue;
            float d = Vector3.Distance(pos, pin.m_pos);
            if (d < bestDistance)
            {
                best = pin;
                bestDistance = d;
            }
        }
        return best;
    }

    public PinData GetClosestPinToCursor()
    {
        return GetClosestPin(m_mapCursorPos, PinInteractRadius, true);
    }

    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_type == type && Vector3.Distance(pin.m_pos, pos) < 1f) return false;
        }
        AddPin(pos, type, name, true, false, 0L);
        if (showMap) ShowPointOnMap(pos);
        return true;
    }

    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>
    /// The ping is only added as a local pin here; the game sends it to the other players through
    /// chat.
    /// </summary>
    public void OnMapMiddleClick()
    {
        AddPin(m_mapCursorPos, PinType.Ping, "", false, false, 0L);
    }

    public void HidePinTextInput(bool delayTextInput = false)
    {
        m_namePin = null;
    }

    /// <summary>
    /// Pins here only get a missing icon filled in; none is placed, sized or hidden on the map
    /// image as in the game.
    /// </summary>
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_icon == null) pin.m_icon = GetSprite(pin.m_type);
        }
    }

    /// <summary>
    /// Only checked, unsaved pings are dropped here; the game also updates player, shout and event
    /// pins and lets pings run out over time.
    /// </summary>
    public void UpdateDynamicPins(float dt)
    {
        m_pins.RemoveAll(p => p.m_type == PinType.Ping && !p.m_save && p.m_checked);
    }

    /// <summary>
    /// Only the explored bit is set here and the fog texture is never written, unlike the game,
    /// which clears the fog pixel too.
    /// </summary>
    public bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int index = y * m_textureSize + x;
        if (m_explored[index]) return false;
        m_explored[index] = true;
        return true;
    }

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        WorldToPixel(p, out int px, out int py);
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if ((x - px) * (x - px) + (y - py) * (y - py) <= r * r) Explore(x, y);
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        WorldToPixel(worldPoint, out int x, out int y);
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) return false;
        int index = y * m_textureSize + x;
        return m_explored[index] || m_exploredOthers[index];
    }

    public void WorldToPixel(Vector3 p, out int x, out int y)
    {
        int half = m_textureSize / 2;
        x = Mathf.RoundToInt(p.x / m_pixelSize + half);
        y = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }

    /// <summary>
    /// Each explored cell is written as one bool, with no version number and no compression, so
    /// this data does not match the game's saved map format.
    /// </summary>
    public byte[] GetMapData()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) pkg.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) pkg.Write(m_exploredOthers[i]);
        int saved = 0;
        foreach (PinData pin in m_pins) if (pin.m_save) saved++;
        pkg.Write(saved);
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save) continue;
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_ownerID);
        }
        return pkg.GetArray();
    }

    public void SetMapData(byte[] data)
    {
        ZPackage pkg = new ZPackage(data);
        int size = pkg.ReadInt();
        m_textureSize = size;
        m_explored = new BitArray(size * size);
        m_exploredOthers = new BitArray(size * size);
        for (int i = 0; i < m_explored.Length; i++) m_explored[i] = pkg.ReadBool();
        for (int i = 0; i < m_exploredOthers.Length; i++) m_exploredOthers[i] = pkg.ReadBool();
        m_pins.RemoveAll(p => p.m_save);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            PinType type = (PinType)pkg.ReadInt();
            bool isChecked = pkg.ReadBool();
            long owner = pkg.ReadLong();
            AddPin(pos, type, name, true, isChecked, owner);
        }
    }

    public void SaveMapData()
    {
        if (Game.instance == null || Game.instance.GetPlayerProfile() == null) return;
        Game.instance.GetPlayerProfile().SetMapData(GetMapData());
    }
}
