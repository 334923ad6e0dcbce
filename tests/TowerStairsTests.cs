/*
 * Tests for the tower stairs plug-in. Stair pieces are cloned from the stone stair and rail pieces
 * built from wood beam timbers. The piece tests run the plug-in through the HostTest helpers, then
 * look prefabs up by name. They also check recovery from a missing material or prefab, icons that
 * wait for a graphics device, the Hammer's order and teardown on OnDestroy. The StairLayout,
 * StairGeometry and RailGeometry tests call those builders directly with no host. The counts fit
 * together: 26 stairs and 40 rails make the 66 pieces, and only the two-metre, non-legacy layouts'
 * stairs and the curved rails are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using SolreTec.TowerStairs;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public sealed class TowerStairsTests : HostTest
{
    const string Plugin = "001_SolreTecTowerStairs";

    /// <summary>
    /// The non-legacy layouts 2 m long: the only ones whose stairs are enabled and whose pieces go
    /// on the Hammer.
    /// </summary>
    static IEnumerable<StairLayout> TwoMetre => StairLayout.All().Where(layout => !layout.Legacy && layout.Length == 2);

    [Fact]
    public void StairsCloneStoneStairWithSharedMeshCellCollidersSixSnapsAndConfig()
    {
        // 26 stairs, 10 of them smooth. The enabled names must be exactly the cw and ccw stair of
        // each two-metre layout; both sides are sorted, so the order of registration does not
        // matter.
        CustomPiece[] stairs = Run(Plugin).Where(piece => piece.PiecePrefab.name.StartsWith("oct_tower_stairs_")).ToArray();
        Assert.Equal(26, stairs.Length);
        Assert.Equal(10, stairs.Count(piece => piece.PiecePrefab.name.Contains("_smooth_")));
        Assert.Equal(TwoMetre.SelectMany(layout => new[] { $"oct_tower_stairs_{layout.Id}_cw", $"oct_tower_stairs_{layout.Id}_ccw" }).OrderBy(name => name),
            stairs.Where(piece => piece.PieceConfig.Enabled).Select(piece => piece.PiecePrefab.name).OrderBy(name => name));

        GameObject stair = Prefab("oct_tower_stairs_pole1_turn2_outside_cw");
        WearNTear wear = stair.GetComponent<WearNTear>();
        Mesh mesh = MeshOf(wear.m_new);
        // pole1_turn2_outside is an eight-step layout, so its mesh has one 24-vertex block per
        // step: 8 × 24 = 192 vertices.
        Assert.Equal(8 * 24, mesh.vertices.Length);
        // The worn and broken states reuse the new state's Mesh instance; only their materials
        // differ.
        Assert.Same(mesh, MeshOf(wear.m_worn));
        Assert.Same(mesh, MeshOf(wear.m_broken));
        Assert.Equal(new[] { "stonestair_new", "stonestair_worn", "stonestair_broken" }, Materials(wear));
        // Only the new state starts active, and the centre-of-mass offset sits at the centre of
        // the mesh bounds.
        Assert.False(wear.m_worn.activeSelf);
        AssertNear(mesh.bounds.center, wear.m_comOffset);
        // The root carries no collider. Collision comes from eight child cells, one per step, and
        // every cell uses all 24 of its vertex indices in its triangles.
        Assert.Empty(stair.GetComponents<Collider>());
        MeshCollider[] cells = stair.GetComponentsInChildren<MeshCollider>(true);
        Assert.Equal(8, cells.Length);
        Assert.All(cells, cell =>
        {
            Assert.True(cell.convex);
            Assert.Equal(24, cell.sharedMesh.vertices.Length);
            Assert.Equal(Enumerable.Range(0, 24), cell.sharedMesh.triangles.Distinct().OrderBy(i => i));
        });
        // Six snaps, checked by name and in this order.
        Assert.Equal(new[] { "Start wall", "End wall", "Start outer", "End outer", "Start centre", "End centre" },
            Program.Snaps(stair).Select(snap => snap.gameObject.name));
        PieceConfig config = PieceManager.Instance.GetPiece(stair.name).PieceConfig;
        RequirementConfig requirement = Assert.Single(config.Requirements);
        // Each stair costs 8 Stone at the stonecutter, on the Hammer table.
        Assert.Equal(("Stone", 8, "piece_stonecutter", "Hammer"), (requirement.Item, requirement.Amount, config.CraftingStation, config.PieceTable));

        // The smooth stair takes the floor's own material and squeezes the same UVs into its part of the texture.
        WearNTear smooth = Prefab("oct_tower_stairs_pole1_turn2_outside_smooth_cw").GetComponent<WearNTear>();
        Assert.Equal(new[] { "stonefloor_2x2_new", "stonefloor_2x2_worn", "stonefloor_2x2_broken" }, Materials(smooth));
        Vector2[] plain = mesh.uv, squeezed = MeshOf(smooth.m_new).uv;
        for (int i = 0; i < plain.Length; i++)
        {
            // Each UV is mapped as u' = .05 + .8u and v' = .53 + .55v, compared to 5 decimals. For
            // example, (1, 1) becomes (.85, 1.08).
            Assert.Equal(.05f + plain[i].x * .8f, squeezed[i].x, 5);
            Assert.Equal(.53f + plain[i].y * .55f, squeezed[i].y, 5);
        }
    }

    [Fact]
    public void RailingsCloneWoodBeamIntoTimbersWithABoxColliderEachAndFourSnaps()
    {
        CustomPiece[] rails = Run(Plugin).Where(piece => piece.PiecePrefab.name.StartsWith("oct_tower_rail_")).ToArray();
        // 40 rails. A rail is enabled exactly when its name contains _curved_.
        Assert.Equal(40, rails.Length);
        Assert.All(rails, rail => Assert.Equal(rail.PiecePrefab.name.Contains("_curved_"), rail.PieceConfig.Enabled));

        CustomPiece piece = PieceManager.Instance.GetPiece("oct_tower_rail_pole1_turn2_outside_curved_open_cw");
        // Build(layout, 1, true, true) makes the same beams as the open, curved rail for direction
        // 1. The piece must have one timber and one BoxCollider per beam.
        List<RailBeam> beams = RailGeometry.Build(StairLayout.All().Single(layout => layout.Id == "pole1_turn2_outside"), 1, true, true);
        WearNTear wear = piece.PiecePrefab.GetComponent<WearNTear>();
        MeshFilter[] timbers = wear.m_new.GetComponentsInChildren<MeshFilter>(true);
        Assert.Equal(beams.Count, timbers.Length);
        Assert.Equal(beams.Count, piece.PiecePrefab.GetComponentsInChildren<BoxCollider>(true).Length);
        Assert.Equal(new[] { "woodbeam_new", "woodbeam_worn", "woodbeam_broken" }, Materials(wear));
        // Baking the beam model's offset, turn and stretch leaves the model's z, its length, on each timber's z.
        Vector3[] model = MeshOf(Vanilla[3].GetComponent<WearNTear>().m_new).vertices, timber = timbers[0].sharedMesh.vertices;
        // The timber mesh matches the model's vertices, so each timber's length and thickness come
        // only from its transform's scale.
        for (int i = 0; i < model.Length; i++) AssertNear(model[i], timber[i]);
        Point a = beams[0].A, b = beams[0].B;
        // The length is the straight distance between the beam's two ends. For example, a beam
        // from (0, 0, 0) to (0, .6, .8) is 1 m long and gets z-scale 1.012, while x and y take the
        // beam's Size.
        float length = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
        AssertNear(new Vector3((float)beams[0].Size, (float)beams[0].Size, length + .012f), timbers[0].transform.localScale);
        // Each timber carries its own UVs; the first two must differ.
        Assert.NotEqual(timbers[0].sharedMesh.uv, timbers[1].sharedMesh.uv);
        Assert.Equal(new[] { "Stair lower mount", "Stair upper mount", "Handrail lower joint", "Handrail upper joint" },
            Program.Snaps(piece.PiecePrefab).Select(snap => snap.gameObject.name));
        RequirementConfig requirement = Assert.Single(piece.PieceConfig.Requirements);
        // Each rail costs 4 Wood at the workbench.
        Assert.Equal(("Wood", 4, "piece_workbench"), (requirement.Item, requirement.Amount, piece.PieceConfig.CraftingStation));
    }

    [Fact]
    public void AMissingMaterialOrPrefabIsLoggedAndTheNextEventsRegisterTheRestOnce()
    {
        Start(Plugin);
        // Two failures are set up at once: the stone stair's new renderer loses its material, and
        // wood_beam_1 is left out of the event's prefabs.
        Renderer stairRenderer = Vanilla[0].GetComponent<WearNTear>().m_new.GetComponentInChildren<MeshRenderer>(true);
        Material stone = stairRenderer.sharedMaterial;
        stairRenderer.sharedMaterial = null;
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla.Where(prefab => prefab.name != "wood_beam_1").ToArray());
        // Stair registration fails on the missing material, so no stair exists after this event.
        Assert.Contains("Tower stair registration failed: System.InvalidOperationException: Stone stair material not available.", Log);
        Assert.Null(Prefab("oct_tower_stairs_r4_outer_cw"));

        // The material is put back. The argument-free event then registers the stairs, but the
        // rails still miss the beam: this is logged and no rail prefab exists yet.
        stairRenderer.sharedMaterial = stone;
        PrefabManager.Instance.VanillaPrefabsAvailable();
        Assert.Contains("Vanilla wood_beam_1 unavailable.", Log);
        Assert.NotNull(Prefab("oct_tower_stairs_r4_outer_cw"));
        Assert.Null(Prefab("oct_tower_rail_pole1_turn2_outside_curved_open_cw"));

        // Once every prefab is present, a fresh Hammer registers all 66 pieces with no duplicates
        // from the earlier partial events. Exactly two error lines were written over the three
        // events.
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla);
        Assert.Equal(66, PieceManager.Instance.RegisterPieces(Program.Hammer(Vanilla)).Count);
        Assert.Contains("Registered original R4 stairs", Log);
        Assert.Equal(2, Log.Split("[Error").Length - 1);
    }

    [Fact]
    public void EveryPieceGetsItsEmbeddedThumbnailOnceThereIsAGraphicsDevice()
    {
        // Every piece must stay without an icon while no device is reported. After the switch to
        // Vulkan, one more RegisterPieces gives each piece a 128-wide icon and writes no warnings.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        IReadOnlyList<CustomPiece> pieces = Run(Plugin);
        Assert.All(pieces, piece => Assert.Null(piece.PiecePrefab.GetComponent<Piece>().m_icon));

        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        PieceManager.Instance.RegisterPieces(Hammer);
        Assert.All(pieces, piece => Assert.Equal(128, piece.PiecePrefab.GetComponent<Piece>().m_icon.rect.width));
        Assert.DoesNotContain("[Warning", Log);
    }

    [Fact]
    public void HammerHoldsTheVanillaPiecesThenEachStairWithItsInnerAndOuterCurvedRails()
    {
        // Expected order: the vanilla prefabs as given, then for each two-metre layout and hand
        // the stair, its inner curved rail and its outer one. An inside layout's inner rail is the
        // open one; an outside layout's is the wall one.
        Run(Plugin);
        List<string> expected = Vanilla.Select(prefab => prefab.name).ToList();
        foreach (StairLayout layout in TwoMetre)
            foreach (string hand in new[] { "cw", "ccw" })
            {
                string inner = layout.Inside ? "open" : "wall", outer = layout.Inside ? "wall" : "open";
                expected.Add($"oct_tower_stairs_{layout.Id}_{hand}");
                expected.Add($"oct_tower_rail_{layout.Id}_curved_{inner}_{hand}");
                expected.Add($"oct_tower_rail_{layout.Id}_curved_{outer}_{hand}");
            }
        // Four vanilla prefabs plus 5 layouts × 2 hands × 3 pieces.
        Assert.Equal(4 + 30, expected.Count);
        Assert.Equal(expected, Hammer.m_pieces.Select(prefab => prefab.name));

        // Registering again must leave the list unchanged: nothing is added twice.
        PieceManager.Instance.RegisterPieces(Hammer);
        Assert.Equal(expected, Hammer.m_pieces.Select(prefab => prefab.name));
    }

    [Fact]
    public void AfterOnDestroyTheEventsChangeNothing()
    {
        Start(Plugin);
        // The first event gets only the first three vanilla prefabs, which leaves out Vanilla[3],
        // the beam model. The full event after Stop must change nothing: the rails never register,
        // and the Hammer ends with its four vanilla prefabs plus the 26 stairs.
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla.Take(3).ToArray());
        Stop();
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla);
        PieceTable hammer = Program.Hammer(Vanilla);
        Assert.Equal(26, PieceManager.Instance.RegisterPieces(hammer).Count);
        Assert.Equal(4 + 26, hammer.m_pieces.Count);
    }

    [Fact]
    public void LayoutsComeTwoMetreFirstThenByAngleInsideAndWidthWithTheirLabels()
    {
        // The order of layouts and their labels go together index by index.
        StairLayout[] layouts = StairLayout.All();
        Assert.Equal(new[] { "pole1_turn2_inside", "pole2_turn2_inside_wide", "pole1_turn2_outside", "pole2_turn1_inside", "pole2_turn1_outside",
            "pole1_turn2_restored_inside", "pole1_turn2_restored_outside", "r4_outer" }, layouts.Select(layout => layout.Id));
        Assert.Equal(new[] { "2M-45° Inner Narrow", "2M-45° Inner", "2M-45° Outer", "2M-22.5° Inner", "2M-22.5° Outer",
            "1m / 2 clicks Inside", "1m / 2 clicks Outside", "R4" }, layouts.Select(layout => layout.Label));
        // The 2 m / 45° layouts are superseded by an eight-step smooth walking ramp of 1 m rise.
        Assert.Equal(new[] { true, true, true, false, false, false, false, false }, layouts.Select(layout => layout.SmoothWalking && layout.Steps == 8 && layout.Rise == 1));
    }

    [Fact]
    public void BuildRejectsABadDirectionAndAnInsideStairThatReachesTheCircleCentre()
    {
        // A direction of 0 throws ArgumentException for every layout; elsewhere the builders are
        // called with 1 or -1.
        Assert.All(StairLayout.All(), layout => Assert.Throws<ArgumentException>(() => layout.Build(0)));
        // For this 2 m, 45° inside layout, a width of 2.5 is rejected and 2.4 is accepted. The
        // accepted stair has its 2 steps × 24 vertices.
        StairLayout inside = new StairLayout { Id = "wide", Length = 2, Angle = Math.PI / 4, Width = 2.5, Rise = 1, Steps = 2, Inside = true };
        Assert.Equal("Stairs reach circle centre", Assert.Throws<ArgumentException>(() => inside.Build(1)).Message);
        inside.Width = 2.4;
        Assert.Equal(2 * 24, inside.Build(1).Vertices.Count);
    }

    [Fact]
    public void WalkingCollisionIsOneBoxCellPerStepAndRampsTheSmoothLayouts()
    {
        foreach (StairLayout layout in StairLayout.All())
        {
            // Legacy layouts get StairGeometry.Steps × Divisions cells, and the others one cell
            // per step. Each cell is a box of 24 vertices and 36 indices (6 faces × 2 triangles ×
            // 3), so for example 8 steps give 192 and 288.
            StairGeometry cells = layout.Build(-1, true);
            int count = layout.Legacy ? StairGeometry.Steps * StairGeometry.Divisions : layout.Steps;
            Assert.Equal((count * 24, count * 36), (cells.Vertices.Count, cells.Triangles.Count));
            // The first tread's front edge sits on the ground for a walking ramp, one step up otherwise.
            if (!layout.Legacy) Assert.Equal(layout.SmoothWalking ? 0 : layout.Rise / layout.Steps, cells.Vertices[0].Y, 9);
        }
    }

    [Fact]
    public void RailPostsStandAtMostThreeQuartersOfAMetreApartWithBothEnds()
    {
        StairLayout outside = StairLayout.All().Single(layout => layout.Id == "pole1_turn2_outside");
        // Two handrails of 12 chords each, then posts: the 3.657 m open edge takes 5 intervals, the 2 m wall edge 3.
        Assert.Equal(24 + 6, RailGeometry.Build(outside, 1, true, true).Count);
        Assert.Equal(24 + 4, RailGeometry.Build(outside, 1, false, true).Count);
        // Direction -1, open edge, straight: two handrails of one chord each, plus the same 6
        // posts.
        Assert.Equal(2 + 6, RailGeometry.Build(outside, -1, true, false).Count);
    }
}
