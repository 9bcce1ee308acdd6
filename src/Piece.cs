/*
 * Holds one falling shape as offset arrays around a pivot cell (x_, y_), on a board of the given
 * height and width. move and rotate apply the change and check it against the occupancy table with
 * isFree. If the new cells are free they keep the change and return compare's diff; otherwise they
 * undo it and return null.
 */
using System.Collections.Generic;
using UnityEngine;
public class Piece
{
    private int[] XArray;
    private int[] YArray;
    private int x_;
    private int y_;
    private int height;
    private int width;

    /// <summary>
    /// Piece never writes into the offset arrays, and rotate swaps in new ones, so the shared shape
    /// table stays unchanged.
    /// </summary>
    public Piece(int[] XPositions, int[] YPositions, int x, int y, int h, int w)
    {
        XArray = XPositions;
        YArray = YPositions;
        x_ = x;
        y_ = y;
        height = h;
        width = w;
    }

    public List<Vector2Int> getPositions()
    {
        List<Vector2Int> positions = new List<Vector2Int>();
        for (int i = 0; i < XArray.Length; ++i)
        {
            positions.Add(new Vector2Int(XArray[i] + x_, YArray[i] + y_));
        }
        return positions;
    }
    /// <summary>
    /// Returns [newly covered, vacated], both limited to rows below height. Each future cell found
    /// in prev removes that match, so what remains of prev is what the piece left.
    /// </summary>
    public List<List<Vector2Int>> compare(List<Vector2Int> prev)
    {
        List<Vector2Int> future = getPositions();
        List<Vector2Int> compared = new List<Vector2Int>();
        List<Vector2Int> prev_filtrated = new List<Vector2Int>();
        foreach (var node in prev)
        {
            if (node.y < height)
            {
                prev_filtrated.Add(node);
            }
        }
        foreach (var node in future)
        {
            bool newly_covered = true;
            foreach (var node2 in prev_filtrated)
            {
                if (node == node2)
                {
                    newly_covered = false;
                    prev_filtrated.Remove(node2);
                    break;
                }
            }
            if (newly_covered == true && node.y < height)
            {
                compared.Add(node);
            }
        }
        List<List<Vector2Int>> return_val = new List<List<Vector2Int>>();
        return_val.Add(compared);
        return_val.Add(prev_filtrated);
        return return_val;
    }

    public bool isFree(List<List<int>> grid, int[] XPositions, int[] YPositions)
    {
        for (int i = 0; i < XPositions.Length; ++i)
        {
            // Cells at or above the top row are not checked, which lets a piece spawn and move
            // above the board.
            if (YPositions[i] + y_ < height)
            {
                if (YPositions[i] + y_ < 0 || XPositions[i] + x_ < 0 || XPositions[i] + x_ >= width || grid[YPositions[i] + y_][XPositions[i] + x_] != 0)
                {
                    return false;
                }
            }
        }
        return true;

    }

    public List<List<Vector2Int>> rotate(List<List<int>> grid)
    {
        List<Vector2Int> prev = getPositions();
        int[] tmp_xpos = new int[XArray.Length];
        int[] tmp_ypos = new int[XArray.Length];

        // Maps each offset (x, y) to (y, -x), a quarter turn clockwise about the pivot; (-1, 0)
        // becomes (0, 1).
        for (int i = 0; i < XArray.Length; ++i)
        {
            tmp_ypos[i] = -XArray[i];
        }
        for (int i = 0; i < XArray.Length; ++i)
        {
            tmp_xpos[i] = YArray[i];
        }

        if (isFree(grid, tmp_xpos, tmp_ypos))
        {
            XArray = tmp_xpos;
            YArray = tmp_ypos;
            return compare(prev);
        }
        else
        {
            return null;
        }
    }
    public List<List<Vector2Int>> move(List<List<int>> grid, int dx, int dy)
    {
        List<Vector2Int> prev = getPositions();

        // The pivot moves first so that isFree checks the new cells, and it is restored if they
        // are blocked.
        x_ += dx;
        y_ += dy;

        if (isFree(grid, XArray, YArray))
        {
            return compare(prev);
        }
        x_ -= dx;
        y_ -= dy;
        return null;
    }
}
