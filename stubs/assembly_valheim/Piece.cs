// Stand-in for the game's building pieces (Piece).
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    public enum ComfortGroup { None, Fire, Bed, Chair, Table }

    public PieceCategory m_category;
    public ComfortGroup m_comfortGroup;
}
