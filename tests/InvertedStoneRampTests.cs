/*
 * Tests for the inverted stone ramp plug-in in its two releases, driven through the HostTest
 * helpers Run, Start and Stop and checked on the prefab and the Jotunn piece each release
 * registers. Release111 runs a 2 m wedge along x in stone stair materials with snaps on its eight
 * box corners. Release112 runs it along z in stone wall materials, with snaps on the tall end, the
 * thin end and the middle of the sloping underside. Both are checked for the same requirement and
 * single convex collider, an icon that waits for a graphics device, handlers removed on OnDestroy,
 * and a missing vanilla prefab that is logged and then recovered from on the next event.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>Both releases hold SolreTec.InvertedStoneRamp.Plugin, so each is loaded from its own file as the host does.</summary>
public sealed class InvertedStoneRampTests : HostTest
{
    /// <summary>
    /// Release names pick the plug-in file for Run and Start; Ramp is the prefab name both releases
    /// register, so one Prefab(Ramp) lookup serves every theory case.
    /// </summary>
    const string Release111 = "002_SolreTecInvertedStoneRamp", Release112 = "003_SolreTecInvertedStoneRamp", Ramp = "oct_stone_ramp_2x1_inverted";

    /// <summary>
    /// The checks both releases share: exactly one requirement, 2 Stone at piece_stonecutter on the
    /// Hammer table, and exactly one collider in the whole prefab, inactive children included. That
    /// collider must be a convex MeshCollider holding the very same Mesh instance (Assert.Same) as
    /// the WearNTear new state, so collision follows the drawn shape.
    /// </summary>
    static void AssertConfigAndCollider(CustomPiece ramp)
    {
        Jotunn.Configs.RequirementConfig requirement = Assert.Single(ramp.PieceConfig.Requirements);
        Assert.Equal(("Stone", 2, "piece_stonecutter", "Hammer"), (requirement.Item, requirement.Amount, ramp.PieceConfig.CraftingStation, ramp.PieceConfig.PieceTable));
        MeshCollider collider = Assert.IsType<MeshCollider>(Assert.Single(ramp.PiecePrefab.GetComponentsInChildren<Collider>(true)));
        Assert.True(collider.convex);
        Assert.Same(MeshOf(ramp.PiecePrefab.GetComponent<WearNTear>().m_new), collider.sharedMesh);
    }

    /// <summary>
    /// Keeps the vertices that pass the filter and returns their distinct heights in ascending
    /// order. A face that reaches from floor to top gives [-.5, .5]; an edge that only runs along
    /// the top gives [.5]. The exact float comparisons in the filters hold only because the builder
    /// places these vertices exactly on ±1.
    /// </summary>
    static float[] HeightsAt(Mesh mesh, System.Func<Vector3, bool> where) => mesh.vertices.Where(where).Select(v => v.y).Distinct().OrderBy(y => y).ToArray();

    [Fact]
    public void Release111TurnsTheWallIntoAWedgeOfStoneStairMaterialWithBoxCornerSnaps()
    {
        CustomPiece ramp = Assert.Single(Run(Release111));
        Assert.Equal(Ramp, ramp.PiecePrefab.name);
        WearNTear wear = ramp.PiecePrefab.GetComponent<WearNTear>();
        Mesh mesh = MeshOf(wear.m_new);
        // 24 vertices and a 2 × 1 × 1 bounding box: the wedge is 2 m long along x, 1 m high and 1
        // m deep.
        Assert.Equal(24, mesh.vertices.Length);
        AssertNear(new Vector3(2, 1, 1), mesh.bounds.size);
        // The full-height face stands at x = +1; at x = -1 only the top edge is left.
        Assert.Equal(new[] { -.5f, .5f }, HeightsAt(mesh, v => v.x == 1));
        Assert.Equal(new[] { .5f }, HeightsAt(mesh, v => v.x == -1));
        // Materials(wear) lists the new, worn and broken states in that order; this release
        // borrows all three from the stone stair.
        Assert.Equal(new[] { "stonestair_new", "stonestair_worn", "stonestair_broken" }, Materials(wear));
        // The expected snaps nest x outermost, then y, then z, giving the eight corners of the 2 ×
        // 1 × 1 box from (-1, -.5, -.5) to (1, .5, .5). Assert.Equal compares sequences, so the
        // order of the snaps matters as well as their positions.
        Assert.Equal(from x in new[] { -1f, 1f } from y in new[] { -.5f, .5f } from z in new[] { -.5f, .5f } select new Vector3(x, y, z),
            Program.Snaps(ramp.PiecePrefab).Select(snap => snap.localPosition));
        AssertConfigAndCollider(ramp);
        // Registration must also place the prefab on the Hammer's piece list, not only create it.
        Assert.Contains(ramp.PiecePrefab, Hammer.m_pieces);
    }

    [Fact]
    public void Release112TurnsTheWedgeAlongZInTheWallsOwnMaterialWithEndCapAndSlopeSnaps()
    {
        CustomPiece ramp = Assert.Single(Run(Release112));
        WearNTear wear = ramp.PiecePrefab.GetComponent<WearNTear>();
        Mesh mesh = MeshOf(wear.m_new);
        Assert.Equal(24, mesh.vertices.Length);
        // Here the length lies along z. The full-height face is at z = -1 and only the top edge
        // remains at z = +1, the mirror of Release111's layout along x.
        AssertNear(new Vector3(1, 1, 2), mesh.bounds.size);
        Assert.Equal(new[] { -.5f, .5f }, HeightsAt(mesh, v => v.z == -1));
        Assert.Equal(new[] { .5f }, HeightsAt(mesh, v => v.z == 1));
        // Release112 takes the stone wall's materials instead of the stair's.
        Assert.Equal(new[] { "stonewall_new", "stonewall_worn", "stonewall_broken" }, Materials(wear));
        // p is (y, z). For each side x = ±.5 there are four snaps: the bottom and top of the tall
        // end at z = -1, the top edge at z = +1, and (0, 0), the midpoint of the underside as it
        // slopes from y = -.5 at z = -1 up to y = .5 at z = +1.
        Assert.Equal(from x in new[] { -.5f, .5f } from p in new[] { (-.5f, -1f), (.5f, -1f), (.5f, 1f), (0f, 0f) } select new Vector3(x, p.Item1, p.Item2),
            Program.Snaps(ramp.PiecePrefab).Select(snap => snap.localPosition));
        AssertConfigAndCollider(ramp);
        Assert.Contains(ramp.PiecePrefab, Hammer.m_pieces);
    }

    [Theory]
    [InlineData(Release111)]
    [InlineData(Release112)]
    public void TheThumbnailIsSetOnceThereIsAGraphicsDevice(string release)
    {
        // With no graphics device the run must still register the ramp, but it must leave the icon
        // unset.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        GameObject ramp = Assert.Single(Run(release)).PiecePrefab;
        Assert.Null(ramp.GetComponent<Piece>().m_icon);

        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        // Registering the Hammer again once a device is reported is what fills in the icon: a 128
        // × 128 sprite. No warning line may appear while this happens.
        PieceManager.Instance.RegisterPieces(Hammer);
        Sprite icon = ramp.GetComponent<Piece>().m_icon;
        Assert.Equal((128f, 128f), (icon.rect.width, icon.rect.height));
        Assert.DoesNotContain("[Warning", Log);
    }

    [Theory]
    [InlineData(Release111)]
    [InlineData(Release112)]
    public void OnDestroyUnsubscribesBothHandlers(string release)
    {
        // First case: Stop comes before any event, so the full prefab event that follows must not
        // create the ramp.
        Start(release);
        Stop();
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla);
        Assert.Null(Prefab(Ramp));

        // Second case: the ramp is registered by the prefab event before Stop. Registering a fresh
        // Hammer afterwards must then leave the icon null, which shows the piece-registration
        // handler was removed too.
        Start(release);
        PrefabManager.Instance.VanillaPrefabsAvailable();
        Stop();
        CustomPiece ramp = Assert.Single(PieceManager.Instance.RegisterPieces(Program.Hammer(Vanilla)));
        Assert.Null(ramp.PiecePrefab.GetComponent<Piece>().m_icon);
    }

    /// <summary>
    /// Each release needs a different vanilla prefab, and its error text names that prefab.
    /// </summary>
    [Theory]
    [InlineData(Release111, "stone_stair", "Vanilla stone stair unavailable.")]
    [InlineData(Release112, "stone_wall_2x1", "Vanilla stone wall unavailable.")]
    public void AMissingPrefabIsLoggedAndTheNextEventRegistersTheRamp(string release, string missing, string error)
    {
        Start(release);
        // The event fires without the needed prefab: the exception text is logged under the
        // failure message and no ramp exists. The handler stays subscribed, so the next event,
        // with every prefab present, registers the ramp.
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla.Where(prefab => prefab.name != missing).ToArray());
        Assert.Contains("Inverted ramp registration failed: System.InvalidOperationException: " + error, Log);
        Assert.Null(Prefab(Ramp));

        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla);
        Assert.NotNull(Prefab(Ramp));
        Assert.Contains("Registered Inverted Stone Ramp 2x1", Log);
    }
}
