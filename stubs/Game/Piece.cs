// Stand-in for the game: Piece, a built piece: its cost, placement rules, comfort and creator.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public bool m_enabled = true;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    public bool m_waterPiece;
    public bool m_notOnFloor;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public bool m_requireDeepSnow;
    public bool m_harvest;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canBeRemoved = true;
    public float m_spaceRequirement;
    public float m_blockRadius;
    public float m_extraPlacementDistance;
    public Heightmap.Biome m_onlyInBiome;
    public string m_dlc = "";
    public Piece m_mustConnectTo;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    ZNetView m_nview;
    long m_creator;

    void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }
    void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public void SetCreator(long uid, Splatform.PlatformUserID platformUser) => SetCreator(uid);
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public bool CanBeRemoved() => m_canBeRemoved;
    public int GetComfort() => m_comfort;
    public void OnPlaced() { }
}
