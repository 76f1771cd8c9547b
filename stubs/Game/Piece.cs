// Stand-in for the game's Piece: a buildable piece, with its cost, placement rules, comfort and creator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Feasts,
        Food,
        Meads,
        All = 100
    }

    public enum ComfortGroup
    {
        None,
        Fire,
        Bed,
        Banner,
        Chair,
        Table,
        Carpet
    }

    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Misc = 1
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Level 0 or 1 asks for the base amount; each level above adds the per-level amount.
        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public static readonly List<Piece> s_allComfortPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public string m_dlc = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_vegetationGroundOnly;
    public bool m_inCeilingOnly;
    public bool m_onlyInTeleportArea;
    public bool m_requireDeepSnow;
    public bool m_allowedInDeepSnow;
    public bool m_allowedInDungeons;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_notOnFloor;
    public bool m_mustBeAboveConnected;
    public bool m_noClipping;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_randomInitBuildRotation;
    public float m_spaceRequirement;
    public float m_harvestRadius;
    public Heightmap.Biome m_onlyInBiome;
    public float m_blockRadius;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public bool m_targetNonPlayerBuilt = true;
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        s_allPieces.Add(this);
        if (m_comfort > 0) s_allComfortPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
        s_allComfortPieces.Remove(this);
    }

    /// <summary>
    /// Only the flag is checked in this stub. In the game, a container or ship on the piece also
    /// decides whether the piece can be removed.
    /// </summary>
    public bool CanBeRemoved()
    {
        return m_canBeRemoved;
    }

    public void OnPlaced()
    {
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        return m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    public int GetComfort()
    {
        return m_comfort;
    }

    public GlobalKeys FreeBuildKey()
    {
        return GlobalKeys.NoBuildCost;
    }

    // The child transforms tagged as snap points.
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            if (child.CompareTag("snappoint")) points.Add(child);
        }
    }

    // Gives the recoverable resources back as items where the piece stood.
    public void DropResources()
    {
        // This stub spawns one object per unit and always gives the full amount. The game drops
        // stacks, gives back only a third for a piece no player placed, and puts the items into
        // m_destroyedLootPrefab when that is set.
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover) continue;
            for (int i = 0; i < requirement.m_amount; i++)
            {
                UnityEngine.Object.Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
        }
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allComfortPieces)
        {
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
        }
    }
}
