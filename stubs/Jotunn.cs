// Stand-in for Jotunn, the modding library: its prefab, piece and thumbnail managers, the piece
// configs, the PNG loader and the network-compatibility attribute. The managers also take the
// game's part from the example host: its prefabs, its piece tables and its two events.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string[] Usage { get; set; }
        public string CraftingStation { get; set; }
        public bool AllowedInDungeons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public sealed class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public bool Recover { get; set; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        /// <summary>The callers pass false for fixReference: they hold no references to resolve.</summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        PrefabManager() { }

        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Forgets every prefab, as a new run of the game does; for tests.</summary>
        public static void Reset() => Instance = new PrefabManager();

        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab);
            clone.name = name;
            prefabs[name] = clone;
            return clone;
        }

        /// <summary>The game's part: hands over its prefabs and raises OnVanillaPrefabsAvailable.</summary>
        public void VanillaPrefabsAvailable(params GameObject[] vanilla)
        {
            foreach (GameObject prefab in vanilla) prefabs[prefab.name] = prefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public sealed class PieceManager
    {
        readonly List<CustomPiece> pieces = new List<CustomPiece>();
        readonly Dictionary<string, PieceTable> tables = new Dictionary<string, PieceTable>();

        PieceManager() { }

        public static PieceManager Instance { get; private set; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        /// <summary>Forgets every piece and table, as a new run of the game does; for tests.</summary>
        public static void Reset() => Instance = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (GetPiece(customPiece.PiecePrefab.name) != null) return false;
            pieces.Add(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => pieces.Find(piece => piece.PiecePrefab.name == pieceName);

        public PieceTable GetPieceTable(string name) => tables.TryGetValue(name, out PieceTable table) ? table : null;

        /// <summary>
        /// The game's part when a world loads: puts every added piece into the table its config
        /// names, raises OnPiecesRegistered and hands back the pieces.
        /// </summary>
        public IReadOnlyList<CustomPiece> RegisterPieces(params PieceTable[] pieceTables)
        {
            foreach (PieceTable table in pieceTables) tables[table.gameObject.name] = table;
            foreach (CustomPiece piece in pieces)
            {
                List<GameObject> list = tables[piece.PieceConfig.PieceTable].m_pieces;
                if (!list.Contains(piece.PiecePrefab)) list.Add(piece.PiecePrefab);
            }
            OnPiecesRegistered?.Invoke();
            return pieces;
        }
    }

    /// <summary>Thumbnails. Rendering is the engine's work, so this stand-in hands back a blank sprite of the requested size.</summary>
    public sealed class RenderManager
    {
        RenderManager() { }

        public static RenderManager Instance { get; } = new RenderManager();

        public static readonly Quaternion IsometricRotation = Quaternion.LookRotation(new Vector3(1, -1, 1));

        public Sprite Render(RenderRequest renderRequest) => Sprite.Create(new Texture2D(renderRequest.Width, renderRequest.Height),
            new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(.5f, .5f));

        public sealed class RenderRequest
        {
            public RenderRequest(GameObject target) => Target = target;

            public GameObject Target { get; }
            public int Width { get; set; }
            public int Height { get; set; }
            public Quaternion Rotation { get; set; }
            public bool UseCache { get; set; }
        }
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>A texture whose width and height come from the PNG's header chunk, which follows the signature.</summary>
        public static Texture2D LoadImage(byte[] data)
        {
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) throw new ArgumentException("Not a PNG image.");
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }
}
