/*
 * Loads the plugin inside the test process once, so tests can inspect the prefabs it built instead
 * of printed output. Stone finds a registered stone in the hammer's piece table by name, and the
 * tests compare it with the vanilla prefab it copies.
 */
using System.IO;
using Jotunn.Configs;
using TeleportCreatures;
using UnityEngine;
using Xunit;

/// <summary>The plugin loaded in this process by the example's host, for what only shows on the game's objects.</summary>
public class Loaded
{
    static Loaded()
    {
        // The working directory is moved first so the plugin's config lands in a throwaway folder;
        // a static constructor runs once per type, so the host starts once.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("tamebond").FullName);
        Host.Start(true);
    }

    /// <summary>
    /// Find yields null for an unknown name, so a missing stone shows up as an exception rather
    /// than an assertion message.
    /// </summary>
    private static GameObject Stone(string name) =>
        ZNetScene.instance.GetPrefab(PieceTables.Hammer).GetComponent<PieceTable>().m_pieces.Find(p => p.name == name);

    [Fact]
    public void Strip_KeepsTheBuildingPartsAndRemovesTheInteractiveOnes()
    {
        var boar = Stone("TameBond_Boar");
        Assert.NotNull(boar.GetComponent<Piece>());
        Assert.NotNull(boar.GetComponent<WearNTear>());
        Assert.NotNull(boar.GetComponent<ZNetView>());
        Assert.NotNull(boar.GetComponent<TameBond.BondStone>());
        // The vanilla beehive still has its Beehive, so stripping changed only the copy.
        Assert.Null(boar.GetComponent<Beehive>());
        Assert.Null(Stone("TameBond_Moose").GetComponent<Chair>());
        Assert.NotNull(ZNetScene.instance.GetPrefab("piece_beehive").GetComponent<Beehive>());
    }

    [Fact]
    public void Tint_ReachesTheCloneOnly()
    {
        // Emission is expected at 30% of the tint, while the vanilla wisplure keeps its own
        // colours, so the material was changed on the copy only.
        var tint = new Color(1f, 0x7A / 255f, 0x30 / 255f);
        var stone = Stone("TameBond_Asksvin").GetComponent<Renderer>().sharedMaterials[0];
        var vanilla = ZNetScene.instance.GetPrefab("piece_wisplure").GetComponent<Renderer>().sharedMaterials[0];
        Assert.Equal(tint, stone.GetColor("_Color"));
        Assert.Equal(tint * 0.3f, stone.GetColor("_EmissionColor"));
        Assert.Equal(new Color(1f, 1f, 1f), vanilla.GetColor("_Color"));
        Assert.Equal(new Color(0.5f, 0.5f, 1f), vanilla.GetColor("_EmissionColor"));
    }

    [Fact]
    public void PortalGate_WithoutALocalPlayerLeavesTheDecisionAlone()
    {
        var player = Player.m_localPlayer;
        // With a local player present the unbonded Wolf is refused. With none, the same call
        // returns true.
        Assert.False(new EffectiveCreaturePolicy().IsAllowed("Wolf", true, false, false, new PortalContext()));
        Player.m_localPlayer = null;
        try { Assert.True(new EffectiveCreaturePolicy().IsAllowed("Wolf", true, false, false, new PortalContext())); }
        finally { Player.m_localPlayer = player; }
    }
}
