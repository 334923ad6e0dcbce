using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The stand-ins hold one game's state, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts a fresh game and joins the plug-in to it through the example host's own code.</summary>
public abstract class HostTest : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    GameObject[] plugins = new GameObject[0];
    protected readonly GameObject[] Vanilla = Program.VanillaPrefabs();
    protected PieceTable Hammer;

    protected HostTest()
    {
        PrefabManager.Reset();
        PieceManager.Reset();
        Console.SetOut(output);
    }

    protected string Log => output.ToString();

    protected void Start(string plugin) => plugins = Program.LoadPlugins(plugin);

    protected void Stop()
    {
        foreach (GameObject plugin in plugins) UnityEngine.Object.DestroyImmediate(plugin);
        plugins = new GameObject[0];
    }

    /// <summary>What the host's start does: the plug-in, the vanilla prefabs, then the pieces registered into the Hammer.</summary>
    protected IReadOnlyList<CustomPiece> Run(string plugin)
    {
        Start(plugin);
        PrefabManager.Instance.VanillaPrefabsAvailable(Vanilla);
        return PieceManager.Instance.RegisterPieces(Hammer = Program.Hammer(Vanilla));
    }

    protected static GameObject Prefab(string name) => PieceManager.Instance.GetPiece(name)?.PiecePrefab;

    protected static Mesh MeshOf(GameObject state) => state.GetComponentInChildren<MeshFilter>(true).sharedMesh;

    protected static string[] Materials(WearNTear wear) =>
        new[] { wear.m_new, wear.m_worn, wear.m_broken }.Select(state => state.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.name).ToArray();

    protected static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 4);
        Assert.Equal(expected.y, actual.y, 4);
        Assert.Equal(expected.z, actual.z, 4);
    }

    public void Dispose()
    {
        Stop();
        Console.SetOut(console);
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }
}
