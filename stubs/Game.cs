// Stand-in for the game's own types that the plug-ins use, as plain components: a building
// piece's wear states, the piece with its thumbnail, and a tool's piece table.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
    public Vector3 m_comOffset;
    public GameObject[] m_fragmentRoots;
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
