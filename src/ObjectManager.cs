/*
 * Builds the shape table and the on-screen grid in Awake, before GameManager.StartGame reads them.
 * Each shape pairs five X offsets with five Y offsets around a pivot, all within -1..1, so a shape
 * fits a 3x3 preview box. The nested Grid owns one cell object per board position plus three
 * preview boxes. It keeps set_colors, where 0 means empty and any other value indexes the color
 * list. Grid repaints moving pieces on request, and BurnColor writes a landed piece into the
 * table, removes full rows and reports the score.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class ObjectManager : MonoBehaviour
{

    public int height = 20;
    public int width = 10;
    public int pieces_count = 7;
    [SerializeField] protected GameObject cell;
    [SerializeField] protected float scale = 0.5f;

    public List<KeyValuePair<int[], int[]>> pieces = new List<KeyValuePair<int[], int[]>>();
    /// <summary>
    /// Index 0 is the empty-cell color and shape k uses index k + 1, so this list needs at least
    /// one more entry than pieces.
    /// </summary>
    public List<Color> pieces_colors = new List<Color>();
    public ObjectManager.Grid my_grid;

    private void Awake()
    {
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, 0, 0, 0, 1}, new int[5] { 0, -1, 0,  1, 0}));
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, -1, 0, 1, 1}, new int[5] {0,  1, 0,  0, 1}));
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, 0, 0, 1, 1}, new int[5] {-1, -1, 0,  0, 1}));
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, 0, 0, 0, 1}, new int[5] {-1, -1, 0, 1, -1}));
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, 0, 0, 0, 1}, new int[5] {-1, -1, 0,  1, 1}));
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, 0, 1, 1 , 1}, new int[5] {-1, -1, -1,  0, 1}));
        pieces.Add(new KeyValuePair<int[], int[]>(new int[5] { -1, 0, 0, 0, 1}, new int[5] {1, -1, 0, 1, -1}));

        cell.transform.localScale = new Vector3(scale, scale, 1);
        my_grid = new ObjectManager.Grid(width, height, scale, cell, pieces_colors[0]);
    }


    // Update is called once per frame
    void Update()
    {
    }


    public class Grid
    {

        private int width, height;
        private float scale;
        private GameObject cell;
        private Color base_color;

        /// <summary>
        /// Resolved when the Grid is constructed, so an object named GameManager with that
        /// component must already exist then.
        /// </summary>
        private GameManager game_manager = GameObject.Find("GameManager").GetComponent<GameManager>();

        public List<List<GameObject>> grid_objects = new List<List<GameObject>>();
        public List<List<List<GameObject>>> forecast_objects = new List<List<List<GameObject>>>();
        /// <summary>
        /// Indexed [row][column], with row 0 at the bottom.
        /// </summary>
        public List<List<int>> set_colors = new List<List<int>>();


        public Grid(int width_, int height_, float scale_, GameObject cell_, Color base_color_)
        {
            width = width_;
            height = height_;
            scale = scale_;
            cell = cell_;
            base_color = base_color_;
            for (int i = 0; i < height; ++i)
            {
                grid_objects.Add(new List<GameObject>());
                set_colors.Add(new List<int>());
                for (int j = 0; j < width; ++j)
                {
                    // Cells are centred on the origin: with width 10, height 20 and scale 0.5,
                    // column 0 sits at x -2.5 and row 0 at y -5.
                    grid_objects[i].Add(UnityEngine.Object.Instantiate(cell, new Vector3(scale * (j - width / 2), scale * (i - height / 2), 0), cell.transform.rotation));
                    grid_objects[i][j].GetComponentInChildren<SpriteRenderer>().color = base_color;
                    set_colors[i].Add(0);
                }
            }
            for (int p = 0; p < 3; p++)
            {
                forecast_objects.Add(new List<List<GameObject>>());
                for (int i = 0; i < 3; i++)
                {
                    forecast_objects[p].Add(new List<GameObject>());
                    for (int j = 0; j < 3; j++)
                    {
                        // Preview boxes are stacked five cells apart to the right of the board,
                        // with slot 0 lowest. For width 10 and scale 0.5 they span x 5 to 6, and
                        // slot 1 is centred on y 0.
                        forecast_objects[p][i].Add(UnityEngine.Object.Instantiate(cell, new Vector3(scale * ((width / 2) + 5 + j), scale * (i - 1 + 5 * (p-1)), 0), cell.transform.rotation));
                        forecast_objects[p][i][j].GetComponentInChildren<SpriteRenderer>().color = base_color;
                    }
                }
            }
        }



        public void UpdateColors(List<Vector2Int> to_base, List<Vector2Int> to_color, Color color)
        {
            foreach (Vector2Int node in to_base)
            {
                // A Vector2Int's [0] is the column and [1] the row, matching the [row][column]
                // order of the lists.
                grid_objects[node[1]][node[0]].GetComponentInChildren<SpriteRenderer>().color = base_color;
            }
            foreach (Vector2Int node in to_color)
            {
                grid_objects[node[1]][node[0]].GetComponentInChildren<SpriteRenderer>().color = color;
            }
        }
        public void BurnForecast(int[] forecast, List<Color> color_list, List<KeyValuePair<int[], int[]>> pieces)
        {
            // All 27 preview cells are cleared before redrawing, since a new shape need not cover
            // the old one's cells.
            for (int k = 0; k < 3; k++)
            {
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        forecast_objects[k][i][j].GetComponentInChildren<SpriteRenderer>().color = base_color;
                    }
                }
            }
            for (int k = 0; k < 3; k++)
            {
                for (int i = 0; i < pieces[forecast[k]].Key.Length; i++)
                {
                    // Offsets in -1..1 become box indices 0..2, so offset (0,0) lands in the
                    // centre cell.
                    forecast_objects[k][pieces[forecast[k]].Value[i] + 1][pieces[forecast[k]].Key[i] + 1].GetComponentInChildren<SpriteRenderer>().color = color_list[forecast[k] + 1];
                }
            }
        }
        public void BurnColor(List<Vector2Int> points, int color, List<Color> color_list)
        {
            int deleted = 0;
            int[] shift = new int[height];
            int currently_deleted = 0;
            int non_deleted = 0;

            foreach (Vector2Int node in points)
            {
                // Cells above the top row are dropped, so a piece that lands partly off-screen
                // keeps only its visible cells.
                if (node[1] >= 0 && node[1] < height && node[0] >= 0 && node[0] < width)
                {
                    set_colors[node[1]][node[0]] = color;
                }
            }
            // Scans rows bottom-up. shift[k] first counts the full rows between surviving row k
            // and the survivor before it (for k = 0, the full rows below it). The prefix sum below
            // then turns this into all full rows under survivor k.
            for (int i = 0; i < height; i++)
            {
                bool row_is_full = true;
                for (int j = 0; j < width; j++)
                {
                    if (set_colors[i][j] == 0)
                    {
                        row_is_full = false;
                        break;
                    }
                }
                if (row_is_full == true)
                {
                    currently_deleted += 1;
                    deleted += 1;
                }
                else
                {
                    currently_deleted = 0;
                    non_deleted += 1;

                }
                // When no row is full, the last row brings non_deleted to height, and this stop
                // keeps shift[height] from being written.
                if (non_deleted >= height)
                {
                    break;
                }
                shift[non_deleted] = currently_deleted;
            }
            for (int i = 1; i < height; i++)
            {
                shift[i] += shift[i - 1];
            }
            // Row i copies row i + shift[i], which is never below i, so its source is not yet
            // overwritten. For five rows where rows 0, 2 and 3 are full, shift ends as
            // [1,3,3,3,3]: row 0 takes row 1, row 1 takes row 4, and rows 2 to 4 are cleared.
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    if (i + shift[i] < height)
                    {
                        set_colors[i][j] = set_colors[i + shift[i]][j];
                    }
                    else
                    {
                        set_colors[i][j] = 0;
                    }
                    grid_objects[i][j].GetComponentInChildren<SpriteRenderer>().color = color_list[set_colors[i][j]];
                }
            }

            // Scores the square of rows cleared together, so two rows give 4.
            game_manager.updateScore(Mathf.FloorToInt(Mathf.Pow(deleted, 2)));

        }


    }
}
