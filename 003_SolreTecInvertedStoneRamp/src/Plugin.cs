/*
 * Adds a build piece: a stone wedge spanning 1 by 1 by 2 units, with a flat top and a slope
 * underneath, built with the Hammer at the stonecutter. When vanilla prefabs become available,
 * RegisterPiece clones the vanilla stone wall, strips its visuals and colliders, and rebuilds it
 * around the wedge mesh from CreateWedge. It adds three visual children whose materials
 * StoneMaterial copies from the wall's new, worn and broken states. Once pieces are registered,
 * RenderIcon gives the piece an icon from an embedded PNG. The ramp field links the two handlers:
 * the icon step waits for it, and each step retries on later events until it succeeds.
 */
using System;
using System.IO;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace SolreTec.InvertedStoneRamp
{
    [BepInPlugin(Guid, "Inverted Stone Ramp", "1.1.2")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SolreTec.InvertedStoneRamp";
        private const string SourceName = "stone_wall_2x1";
        private const string PrefabName = "oct_stone_ramp_2x1_inverted";
        /// <summary>
        /// Null until registration succeeds; it guards against building the piece twice and tells
        /// RenderIcon when it may run.
        /// </summary>
        private GameObject ramp;
        private bool iconRendered;

        private void Awake()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
            PieceManager.OnPiecesRegistered += RenderIcon;
        }

        private void RegisterPiece()
        {
            if (ramp) return;
            try
            {
                GameObject source = PrefabManager.Instance.GetPrefab(SourceName);
                if (!source) throw new InvalidOperationException("Vanilla stone wall unavailable.");
                WearNTear sourceState = source.GetComponent<WearNTear>();
                Material stone = StoneMaterial(sourceState.m_new, null);
                if (!stone) throw new InvalidOperationException("Vanilla stone material unavailable.");
                // Worn and broken fall back to the new material, so a wall state without its own
                // visual still gets stone.
                Material worn = StoneMaterial(sourceState.m_worn, stone), broken = StoneMaterial(sourceState.m_broken, stone);
                GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
                // Walks children from last to first because DestroyImmediate removes each one at
                // once and would shift lower indices.
                for (int i = prefab.transform.childCount - 1; i >= 0; i--) DestroyImmediate(prefab.transform.GetChild(i).gameObject);
                foreach (Collider oldCollider in prefab.GetComponents<Collider>()) DestroyImmediate(oldCollider);
                foreach (Renderer renderer in prefab.GetComponents<Renderer>()) DestroyImmediate(renderer);
                foreach (MeshFilter filter in prefab.GetComponents<MeshFilter>()) DestroyImmediate(filter);
                // Resets the root transform so the wedge's mesh coordinates are used as they
                // stand.
                prefab.transform.localRotation = Quaternion.identity;
                prefab.transform.localScale = Vector3.one;
                Mesh mesh = CreateWedge();
                WearNTear state = prefab.GetComponent<WearNTear>();
                state.m_new = Visual(prefab, "new", mesh, stone);
                state.m_worn = Visual(prefab, "worn", mesh, worn);
                state.m_broken = Visual(prefab, "broken", mesh, broken);
                // Only the new visual starts shown; all three share one mesh and differ only in
                // material.
                state.m_worn.SetActive(false);
                state.m_broken.SetActive(false);
                state.m_fragmentRoots = new[] { state.m_new };
                // The mesh spans -.5 to .5 in x and y and -1 to 1 in z, so this offset works out
                // to (0, 0, 0).
                state.m_comOffset = mesh.bounds.center;
                MeshCollider collider = prefab.AddComponent<MeshCollider>();
                // The wedge is itself convex, so the convex hull Unity builds for the collider
                // loses none of its shape.
                collider.sharedMesh = mesh; collider.convex = true;
                // Places four snap points on each end cap, at x = -.5 and .5: the bottom and top
                // of the vertical back edge, the front tip of the top, and the middle of the
                // slope, eight in all.
                foreach (float x in new[] { -.5f, .5f })
                    foreach (Vector3 p in new[] { new Vector3(x, -.5f, -1), new Vector3(x, .5f, -1), new Vector3(x, .5f, 1), new Vector3(x, 0, 0) })
                    {
                        GameObject snap = new GameObject("Snap"); snap.tag = "snappoint";
                        snap.transform.SetParent(prefab.transform, false); snap.transform.localPosition = p;
                    }
                PieceConfig config = new PieceConfig { Name = "Inverted Stone Ramp 2x1", Description = "A stone wedge with a flat top and sloped underside.", PieceTable = "Hammer", Category = "BuildingStonecutter", Usage = new[] { "Building", "Wall" }, CraftingStation = "piece_stonecutter", AllowedInDungeons = false, Requirements = new[] { new RequirementConfig { Item = "Stone", Amount = 2, Recover = true } } };
                // A failure here or anywhere above is logged, leaves ramp unset and keeps the
                // handler subscribed, so a later event tries again.
                if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config))) throw new InvalidOperationException("Could not register inverted ramp.");
                ramp = prefab; PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
                Logger.LogInfo("Registered Inverted Stone Ramp 2x1: 2 Stone, Stonecutter, separate Hammer piece.");
            }
            catch (Exception exception) { Logger.LogError("Inverted ramp registration failed: " + exception); }
        }

        private static Material StoneMaterial(GameObject state, Material fallback)
        {
            // Returns the fallback when the wall lacks this state or its renderers carry no
            // material.
            if (!state) return fallback;
            MeshRenderer renderer = state.GetComponentInChildren<MeshRenderer>(true);
            return renderer && renderer.sharedMaterial ? renderer.sharedMaterial : fallback;
        }

        private static GameObject Visual(GameObject parent, string name, Mesh mesh, Material material)
        {
            GameObject child = new GameObject(name) { layer = parent.layer };
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
            return child;
        }

        private static Mesh CreateWedge()
        {
            Vector3[] points = { new Vector3(-1, -.5f, -.5f), new Vector3(-1, .5f, -.5f), new Vector3(1, .5f, -.5f), new Vector3(-1, -.5f, .5f), new Vector3(-1, .5f, .5f), new Vector3(1, .5f, .5f) };
            // Eight triangles in groups of six indices: both end caps, the vertical back face, the
            // flat top, then the slope.
            int[] source = { 0, 1, 2, 3, 5, 4, 0, 3, 4, 0, 4, 1, 1, 4, 5, 1, 5, 2, 0, 2, 5, 0, 5, 3 };
            // Each index gets its own vertex, so no two faces share a normal or UV and
            // RecalculateNormals gives flat shading.
            Vector3[] vertices = new Vector3[source.Length]; Vector2[] uv = new Vector2[source.Length]; Color[] colors = new Color[source.Length]; int[] indices = new int[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Vector3 p = points[source[i]];
                // End caps and the slope take u from x, the back and top take it from z. For
                // example, points[2] on the first cap gives u = .45 and v = .225, so uv = (.475, .25).
                // All UVs stay within .025-.475 by .025-.25.
                float u = i < 6 || i >= 12 ? (p.x + 1) * .225f : (p.z + .5f) * .45f, v = i < 12 ? (p.y + .5f) * .225f : (p.z + .5f) * .225f;
                // Swapping x and z (with z negated) turns the prism so its 2-unit length runs
                // along z and the 1-unit width along x.
                uv[i] = new Vector2(.025f + u, .025f + v); vertices[i] = new Vector3(-p.z, p.y, p.x); colors[i] = Color.white; indices[i] = i;
            }
            Mesh mesh = new Mesh { name = "OCT_InvertedStoneWedge", vertices = vertices, triangles = indices, uv = uv, colors = colors };
            // Tangents are computed after normals because they depend on the normals and UVs.
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
        }

        private void RenderIcon()
        {
            // Skips headless runs with no graphics device, where no texture can be made, and any
            // event before the piece exists.
            if (!ramp || iconRendered || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            try
            {
                using (Stream input = typeof(Plugin).Assembly.GetManifestResourceStream("inverted-ramp-icon.png"))
                using (MemoryStream bytes = new MemoryStream())
                {
                    if (input == null) throw new InvalidOperationException("Inverted wedge icon missing.");
                    input.CopyTo(bytes);
                    Texture2D icon = AssetUtils.LoadImage(bytes.ToArray());
                    icon.filterMode = FilterMode.Bilinear;
                    // The sprite covers the whole texture with its pivot at the centre.
                    ramp.GetComponent<Piece>().m_icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
                }
                // Set only on success, so a failure leaves it false and the next
                // OnPiecesRegistered retries.
                iconRendered = true;
            }
            catch (Exception e) { Logger.LogWarning("Inverted ramp thumbnail: " + e.Message); }
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
            PieceManager.OnPiecesRegistered -= RenderIcon;
        }
    }
}
