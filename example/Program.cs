// The example host. It plays the mod loader's part, loading a plug-in's assembly and adding each
// [BepInPlugin] class to a GameObject, and the game's: its vanilla prefabs, the Hammer piece
// table and the two events. Then it prints what the plug-in registered and shuts it down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: example 001_SolreTecTowerStairs | 002_SolreTecInvertedStoneRamp | 003_SolreTecInvertedStoneRamp");
            return 2;
        }
        GameObject[] plugins = LoadPlugins(args[0]);
        GameObject[] vanilla = VanillaPrefabs();
        PrefabManager.Instance.VanillaPrefabsAvailable(vanilla);
        PieceTable hammer = Hammer(vanilla);
        foreach (CustomPiece piece in PieceManager.Instance.RegisterPieces(hammer)) Console.WriteLine(Describe(piece));
        Console.WriteLine("Hammer: " + string.Join(", ", hammer.m_pieces.Select(prefab => prefab.name)));
        foreach (GameObject plugin in plugins) UnityEngine.Object.DestroyImmediate(plugin);
        return 0;
    }

    /// <summary>As the mod loader does: each [BepInPlugin] class of the assembly file beside the host goes on a new GameObject.</summary>
    public static GameObject[] LoadPlugins(string assemblyName)
    {
        List<GameObject> plugins = new List<GameObject>();
        foreach (Type type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll")).GetTypes())
        {
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null) continue;
            Console.WriteLine($"Loading [{info.Name} {info.Version}]");
            GameObject plugin = new GameObject(info.GUID);
            plugin.AddComponent(type);
            plugins.Add(plugin);
        }
        return plugins.ToArray();
    }

    /// <summary>The game's prefabs that the plug-ins clone, each with its wear states, piece and root collider.</summary>
    public static GameObject[] VanillaPrefabs()
    {
        GameObject beam = Prefab("wood_beam_1", Box(1, 1, 1), "woodbeam");
        // The beam's model is a cube that its own child stretches into a 2 m beam along z, turns onto x and moves.
        Transform model = beam.GetComponent<WearNTear>().m_new.transform.GetChild(0);
        model.localPosition = new Vector3(1, .1f, 0);
        model.localRotation = Quaternion.LookRotation(Vector3.right);
        model.localScale = new Vector3(.2f, .2f, 2);
        return new[]
        {
            Prefab("stone_stair", Box(2, 1, 2), "stonestair"),
            Prefab("stone_floor_2x2", Box(2, .5f, 2), "stonetrim", "stonefloor_2x2"),
            Prefab("stone_wall_2x1", Box(2, 1, .5f), "stonewall"),
            beam,
        };
    }

    /// <summary>The game's Hammer piece table, holding the vanilla pieces.</summary>
    public static PieceTable Hammer(GameObject[] vanilla)
    {
        PieceTable table = new GameObject("Hammer").AddComponent<PieceTable>();
        table.m_pieces.AddRange(vanilla);
        return table;
    }

    static GameObject Prefab(string name, Mesh mesh, params string[] materials)
    {
        GameObject root = new GameObject(name);
        WearNTear wear = root.AddComponent<WearNTear>();
        root.AddComponent<Piece>();
        root.AddComponent<BoxCollider>().size = mesh.bounds.size;
        GameObject State(string state)
        {
            GameObject visual = new GameObject(state), model = new GameObject("model");
            visual.transform.SetParent(root.transform, false);
            model.transform.SetParent(visual.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(material => new Material { name = material + "_" + state }).ToArray();
            return visual;
        }
        wear.m_new = State("new");
        wear.m_worn = State("worn");
        wear.m_broken = State("broken");
        wear.m_worn.SetActive(false);
        wear.m_broken.SetActive(false);
        return root;
    }

    /// <summary>A box centred on the origin, four vertices a face, each face's UVs running 0..1 along its two axes.</summary>
    static Mesh Box(float x, float y, float z)
    {
        float[] half = { x / 2, y / 2, z / 2 };
        List<Vector3> vertices = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> triangles = new List<int>();
        for (int axis = 0; axis < 3; axis++)
            foreach (int side in new[] { -1, 1 })
            {
                triangles.AddRange(new[] { 0, 1, 2, 0, 2, 3 }.Select(i => vertices.Count + i));
                foreach ((int u, int v) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                {
                    float[] p = new float[3];
                    p[axis] = side * half[axis];
                    p[(axis + 1) % 3] = (2 * u - 1) * half[(axis + 1) % 3];
                    p[(axis + 2) % 3] = (2 * v - 1) * half[(axis + 2) % 3];
                    vertices.Add(new Vector3(p[0], p[1], p[2]));
                    uv.Add(new Vector2(u, v));
                }
            }
        Mesh mesh = new Mesh { name = "box", vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The prefab's snap points: its children tagged "snappoint".</summary>
    public static IEnumerable<Transform> Snaps(GameObject prefab) =>
        Enumerable.Range(0, prefab.transform.childCount).Select(prefab.transform.GetChild).Where(child => child.gameObject.tag == "snappoint");

    /// <summary>name | display name | enabled | table, category, station | requirements | vertices | colliders | snap points | icon</summary>
    static string Describe(CustomPiece piece)
    {
        GameObject prefab = piece.PiecePrefab;
        PieceConfig config = piece.PieceConfig;
        Sprite icon = prefab.GetComponent<Piece>().m_icon;
        return string.Join(" | ", prefab.name, config.Name, config.Enabled ? "enabled" : "disabled",
            $"{config.PieceTable}, {config.Category}, {config.CraftingStation}",
            string.Join(", ", config.Requirements.Select(requirement => $"{requirement.Amount} {requirement.Item}")),
            prefab.GetComponent<WearNTear>().m_new.GetComponentsInChildren<MeshFilter>(true).Sum(filter => filter.sharedMesh.vertices.Length) + " vertices",
            prefab.GetComponentsInChildren<Collider>(true).Length + " colliders",
            string.Join(", ", Snaps(prefab).Select(snap => FormattableString.Invariant(
                $"{snap.gameObject.name} ({snap.localPosition.x:0.###}, {snap.localPosition.y:0.###}, {snap.localPosition.z:0.###})"))),
            icon ? $"icon {icon.rect.width} x {icon.rect.height}" : "no icon");
    }
}
