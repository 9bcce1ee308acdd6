/*
 * A ScriptableObject asset type that holds shape offset pairs and a color list.
 */
using System.Collections.Generic;
using UnityEngine;

public class PiecesInfo : ScriptableObject
{
    public List<KeyValuePair<int[], int[]>> pieces = new List<KeyValuePair<int[], int[]>>();
    public List<Color> pieces_colors = new List<Color>();
}
