/*
 * Adds a stone wedge piece to the Hammer build menu, with a flat top and a sloped underside, by
 * cloning the vanilla stone wall prefab and replacing its visuals with a generated mesh. Awake
 * subscribes to two Jotunn events. When vanilla prefabs become available, RegisterPiece builds the
 * prefab, registers it and stores it in ramp. When pieces are registered, RenderIcon renders a
 * thumbnail for that stored prefab. Both handlers do nothing once their work has succeeded. A
 * failed attempt is logged and retried on the next event.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolreTec.InvertedStoneRamp {

[BepInPlugin(Guid, "Inverted Stone Ramp", "1.1.1")]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Guid = "SolreTec.InvertedStoneRamp";
    private const string SourceName = "stone_wall_2x1", PrefabName = "oct_stone_ramp_2x1_inverted";
    private GameObject ramp;
    private bool iconRendered;

    private void Awake() {
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
        PieceManager.OnPiecesRegistered += RenderIcon;
    }

    private void RegisterPiece() {
        // ramp is set only after a successful registration, so this guard stops the prefab being
        // built twice while still allowing a retry after a failure.
        if (ramp) return;
        try {
            GameObject source = PrefabManager.Instance.GetPrefab(SourceName);
            if (!source) throw new System.InvalidOperationException("Vanilla stone wall unavailable.");
            GameObject stair = PrefabManager.Instance.GetPrefab("stone_stair");
            if (!stair) throw new System.InvalidOperationException("Vanilla stone stair unavailable.");
            WearNTear stairState = stair.GetComponent<WearNTear>();
            // Materials come from the stone stair's wear states. Passing a null fallback here
            // means a missing "new" material aborts registration, while worn and broken fall back
            // to it.
            Material stone = StoneMaterial(stairState.m_new, null);
            if (!stone) throw new System.InvalidOperationException("Vanilla stone material unavailable.");
            Material worn = StoneMaterial(stairState.m_worn, stone), broken = StoneMaterial(stairState.m_broken, stone);
            GameObject root = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);

            // The loop walks backwards because DestroyImmediate removes each child at once, which
            // would shift the indexes of a forward loop.
            for (int i = root.transform.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
            // The wall's own collider, renderer and mesh filter on the root are removed so that
            // only the wedge geometry remains.
            foreach (Collider oldCollider in root.GetComponents<Collider>()) Object.DestroyImmediate(oldCollider);
            foreach (Renderer renderer in root.GetComponents<Renderer>()) Object.DestroyImmediate(renderer);
            foreach (MeshFilter meshFilter in root.GetComponents<MeshFilter>()) Object.DestroyImmediate(meshFilter);
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            Mesh mesh = CreateWedge();
            WearNTear state = root.GetComponent<WearNTear>();
            // All three wear states share one mesh and differ only in material. Worn and broken
            // start hidden, so only "new" is visible at first.
            state.m_new = Visual(root, "new", mesh, stone);
            state.m_worn = Visual(root, "worn", mesh, worn);
            state.m_broken = Visual(root, "broken", mesh, broken);
            state.m_worn.SetActive(false);
            state.m_broken.SetActive(false);
            state.m_fragmentRoots = new[] { state.m_new };
            // The centre of mass is placed at the centre of the wedge's bounds rather than the
            // wall's.
            state.m_comOffset = mesh.bounds.center;

            MeshCollider collider = root.AddComponent<MeshCollider>();
            // The collider uses the same mesh as the visuals, so the collision shape matches what
            // is drawn.
            collider.sharedMesh = mesh;
            collider.convex = true;
            // The 2×2×2 loops place eight snap points at the corners of the 2×1×1 bounding box.
            // This includes the corner that the wedge body does not reach.
            foreach (float x in new[] { -1f, 1f }) foreach (float y in new[] { -0.5f, 0.5f })
                foreach (float z in new[] { -0.5f, 0.5f }) {
                GameObject snap = new GameObject("Snap");
                snap.tag = "snappoint";
                snap.transform.SetParent(root.transform, false);
                snap.transform.localPosition = new Vector3(x, y, z);
            }

            PieceConfig config = new PieceConfig();
            config.Name = "Inverted Stone Ramp 2x1";
            config.Description = "A stone wedge with a flat top and sloped underside.";
            config.PieceTable = "Hammer";
            config.Category = "BuildingStonecutter";
            config.Usage = new[] { "Building", "Wall" };
            config.CraftingStation = "piece_stonecutter";
            config.AllowedInDungeons = false;
            config.Requirements = new[] {
                new RequirementConfig { Item = "Stone", Amount = 2, Recover = true }
            };
            // A false result is turned into an exception so the catch logs it and ramp stays
            // unset.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(root, false, config)))
                throw new System.InvalidOperationException("Could not register inverted ramp.");
            ramp = root;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            Logger.LogInfo("Registered Inverted Stone Ramp 2x1: 2 Stone, Stonecutter, separate Hammer piece.");
        } catch (System.Exception ex) {
            Logger.LogError("Inverted ramp registration failed: " + ex);
        }
    }
    /// <summary>
    /// Returns the shared material of the first MeshRenderer under state, inactive children
    /// included. Falls back when state, the renderer or its material is missing.
    /// </summary>
    private static Material StoneMaterial(GameObject state, Material fallback) {
        if (!state) return fallback;
        MeshRenderer renderer = state.GetComponentInChildren<MeshRenderer>(true);
        return renderer && renderer.sharedMaterial ? renderer.sharedMaterial : fallback;
    }
    /// <summary>
    /// SetParent with false keeps an identity local transform, so each visual sits exactly on the
    /// root.
    /// </summary>
    private static GameObject Visual(GameObject parent, string name, Mesh mesh, Material material) {
        GameObject visual = new GameObject(name);
        visual.layer = parent.layer;
        visual.transform.SetParent(parent.transform, false);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        visual.AddComponent<MeshRenderer>().sharedMaterial = material;
        return visual;
    }

    /// <summary>
    /// The six points form a triangular prism with the cross-section (-1,-.5), (-1,.5), (1,.5) at z
    /// = ±.5. The list holds two end caps, then a vertical face, the flat top and the slope, with
    /// two triangles each.
    /// </summary>
    private static Mesh CreateWedge() {
        Vector3[] points = {
            new Vector3(-1f,-.5f,-.5f), new Vector3(-1f,.5f,-.5f), new Vector3(1f,.5f,-.5f),
            new Vector3(-1f,-.5f,.5f), new Vector3(-1f,.5f,.5f), new Vector3(1f,.5f,.5f)
        };
        int[] source = {
            0,1,2, 3,5,4, 0,3,4, 0,4,1, 1,4,5, 1,5,2, 0,2,5, 0,5,3
        };
        // Each index gets its own vertex, 24 in all, so faces share no normals and
        // RecalculateNormals gives hard edges.
        Vector3[] vertices = new Vector3[source.Length];
        Vector2[] uv = new Vector2[source.Length];
        Color[] colors = new Color[source.Length];
        int[] indices = new int[source.Length];
        for (int i = 0; i < source.Length; i++) {
            Vector3 p = points[source[i]];
            // Negating both x and z turns the prism 180° about y, which keeps the triangle
            // winding. After the turn the bottom edge lies at x = +1.
            p = new Vector3(-p.x, p.y, -p.z);
            vertices[i] = p;
            // End caps and top/slope map x to u, and the vertical face maps z to u. For example, x
            // = 1 gives (2)·.225 = .45, plus .025, for a u of .475, so every UV stays within
            // .025–.475.
            float u = i < 6 || i >= 12 ? (p.x + 1f) * .225f : (p.z + .5f) * .45f;
            float v = i < 12 ? (p.y + .5f) * .225f : (p.z + .5f) * .225f;
            uv[i] = new Vector2(.025f + u, .025f + v);
            colors[i] = Color.white;
            indices[i] = i;
        }
        Mesh mesh = new Mesh {
            name = "OCT_InvertedStoneWedge", vertices = vertices,
            triangles = indices, uv = uv, colors = colors
        };
        // Tangents are computed after normals because they depend on the normals and the UVs.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    private void RenderIcon() {
        // Skips when there is no prefab yet, when the icon is already done, or when there is no
        // graphics device to render with.
        if (!ramp || iconRendered ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        try {
            RenderManager.RenderRequest request = new RenderManager.RenderRequest(ramp);
            request.Width = 128; request.Height = 128;
            // Renders a 128×128 isometric view without the cache and assigns it as the Piece icon.
            // A failure only logs a warning, leaving iconRendered false so a later event can
            // retry.
            request.Rotation = RenderManager.IsometricRotation; request.UseCache = false;
            Sprite sprite = RenderManager.Instance.Render(request);
            if (!sprite) throw new System.InvalidOperationException("Wedge thumbnail renderer returned no sprite.");
            ramp.GetComponent<Piece>().m_icon = sprite;
            iconRendered = true;
        } catch (System.Exception ex) { Logger.LogWarning("Inverted ramp thumbnail: " + ex.Message); }
    }

    private void OnDestroy() {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        PieceManager.OnPiecesRegistered -= RenderIcon;
    }
}

}
