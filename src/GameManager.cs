/*
 * Runs one falling-block game. StartGame reads the grid, shape table and colors from the
 * ObjectManager component, fills a three-slot preview, spawns a Piece above the board and starts
 * the MoveDown and Timer coroutines. The input handlers and MoveDown move the same Piece against
 * the grid's occupancy table set_colors and repaint only the cells that changed. When a piece can
 * fall no further, MoveDown hands it to the grid to be fixed and cleared, takes the next shape
 * from the preview and restarts itself. A piece that is already blocked at spawn ends the game,
 * and the running flag gates input, falling and the clock together.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;

public class GameManager : MonoBehaviour
{
    [SerializeField] GameObject object_manager;
    [SerializeField] TextMeshProUGUI time_text;
    [SerializeField] TextMeshProUGUI score_text;
    [SerializeField] Button pause_button;
    [SerializeField] Button audio_button;
    [SerializeField] Sprite button_sprite_pause_A;
    [SerializeField] Sprite button_sprite_pause_B;
    [SerializeField] Sprite button_sprite_audio_A;
    [SerializeField] Sprite button_sprite_audio_B;
    [SerializeField] AudioClip move_clip;
    [SerializeField] GameObject panel;

    AudioSource main_audio_source;

    /// <summary>
    /// Three upcoming shape indices; slot 0 is the next to spawn.
    /// </summary>
    int [] pieces_forecast = new int[3];
    ObjectManager manager;
    ObjectManager.Grid my_grid;
    public int score = 0;
    List<KeyValuePair<int[], int[]>> pieces;
    List<Color> pieces_colors;
    /// <summary>
    /// Index into pieces of the falling shape. Its color is pieces_colors[piece_number + 1],
    /// because color index 0 is the empty-cell color.
    /// </summary>
    int piece_number;
    /// <summary>
    /// Stays false until StartGame and again after game over; ToggleRunning also flips it to pause
    /// input, falling and the clock.
    /// </summary>
    bool running = false;
    Piece my_piece;

    public void Awake()
    {
        main_audio_source = Camera.main.GetComponent<AudioSource>();
    }

    /// <summary>
    /// Needs ObjectManager's Awake to have built my_grid and the shape table first.
    /// </summary>
    public void StartGame()
    {
        running = true;

        manager = object_manager.GetComponent<ObjectManager>();
        my_grid = manager.my_grid;
        pieces = manager.pieces;
        pieces_colors = manager.pieces_colors;

        pieces_forecast[0] = UnityEngine.Random.Range(0, pieces.Count);
        pieces_forecast[1] = UnityEngine.Random.Range(0, pieces.Count);
        pieces_forecast[2] = UnityEngine.Random.Range(0, pieces.Count);
        piece_number = shift_forecast();
        my_grid.BurnForecast(pieces_forecast, pieces_colors, pieces);
        piece_number = UnityEngine.Random.Range(0, pieces.Count);
        // The spawn pivot is column width/2 and row height minus the lowest Y offset, so the piece
        // starts above the visible rows. For height 20 and a lowest offset of -1, the pivot is row
        // 21 and the cells fill rows 20 to 22.
        my_piece = new Piece(pieces[piece_number].Key, pieces[piece_number].Value, Mathf.FloorToInt(manager.width / 2), manager.height - Mathf.Min(pieces[piece_number].Value), manager.height, manager.width);
        StartCoroutine(MoveDown());
        StartCoroutine(Timer());
    }

    public void updateScore(int value_to_add)
    {
        score += value_to_add;
        // Pads to five digits, so a score of 4 shows as 00004.
        score_text.text = score.ToString().PadLeft(5, '0');
    }

    public void ToggleRunning()
    {
        running = !running;
    }
    public void TogglePauseButton()
    {
        // The sprite that is showing is the only record of the toggle state, so the swap follows
        // the current image.
        if (pause_button.GetComponent<Image>().sprite == button_sprite_pause_A)
        {
            pause_button.GetComponent<Image>().sprite = button_sprite_pause_B;
        }
        else
        {
            pause_button.GetComponent<Image>().sprite = button_sprite_pause_A;

        }
    }

    public void ToggleAudioButton()
    {
        if (audio_button.GetComponent<Image>().sprite == button_sprite_audio_A)
        {
            audio_button.GetComponent<Image>().sprite = button_sprite_audio_B;
        }
        else
        {
            audio_button.GetComponent<Image>().sprite = button_sprite_audio_A;

        }
    }

    public void reloadScene()
    {
        SceneManager.LoadScene(0);
    }

    public void ToggleMute()
    {
        main_audio_source.mute = !main_audio_source.mute;
    }


    // Update is called once per frame
    void Update()
    {
    
    }

    /// <summary>
    /// Each handler writes back only the cells that changed (grid_update[0] newly covered,
    /// grid_update[1] vacated); a null grid_update means the move was blocked and nothing is redrawn.
    /// </summary>
    public void Rotate(InputAction.CallbackContext context)
    {
        if (context.performed && running)
        {
            // The clip plays on every performed input, even when the move is then blocked.
            main_audio_source.PlayOneShot(move_clip);

            var grid_update = my_piece.rotate(my_grid.set_colors);
            if (grid_update != null)
            {
                my_grid.UpdateColors(grid_update[1], grid_update[0], pieces_colors[piece_number+1]);
            }
        }
    }

    public void MRight(InputAction.CallbackContext context)
    {
        if (context.performed && running)
        {
            main_audio_source.PlayOneShot(move_clip);

            var grid_update = my_piece.move(my_grid.set_colors, 1, 0);
            if (grid_update != null)
            {
                my_grid.UpdateColors(grid_update[1], grid_update[0], pieces_colors[piece_number+1]);
            }
        }
    }

    public void MLeft(InputAction.CallbackContext context)
    {
        if (context.performed && running)
        {
            main_audio_source.PlayOneShot(move_clip);

            var grid_update = my_piece.move(my_grid.set_colors, -1, 0);
            if (grid_update != null)
            {
                my_grid.UpdateColors(grid_update[1], grid_update[0], pieces_colors[piece_number+1]);
            }
        }
    }

    public void MDown(InputAction.CallbackContext context)
    {
        if (context.performed && running)
        {
            main_audio_source.PlayOneShot(move_clip);
            
            var grid_update = my_piece.move(my_grid.set_colors, 0, -1);
            if (grid_update != null)
            {
                my_grid.UpdateColors(grid_update[1], grid_update[0], pieces_colors[piece_number+1]);
            }
        }
    }

    public void RDown(InputAction.CallbackContext context)
    {
        if (context.performed && running)
        {
            main_audio_source.PlayOneShot(move_clip);
            
            var grid_update = my_piece.move(my_grid.set_colors, 0, -1);
            // Repeats one-row drops until blocked and repaints each step. The piece is not fixed
            // here: MoveDown's next step finds it blocked and fixes it.
            while (grid_update != null)
            {
                my_grid.UpdateColors(grid_update[1], grid_update[0], pieces_colors[piece_number+1]);
                grid_update = my_piece.move(my_grid.set_colors, 0, -1);
            }
        }
    }

    /// <summary>
    /// Returns slot 0, slides slots 1 and 2 forward and draws a fresh slot 2; for example, [3,5,1]
    /// returns 3 and leaves [5,1,new].
    /// </summary>
    int shift_forecast()
    {
        int return_val = pieces_forecast[0];

        pieces_forecast[0] = pieces_forecast[1];
        pieces_forecast[1] = pieces_forecast[2];
        pieces_forecast[2] = UnityEngine.Random.Range(0, pieces.Count);

        return return_val;
    }

    public void Exit()
    {
        Application.Quit();
    }

    IEnumerator MoveDown()
    {
        // The first step is tried right at spawn. If even that is blocked, the stack has reached
        // the top and the else branch ends the game.
        var grid_update = my_piece.move(my_grid.set_colors, 0, -1);
        if (grid_update != null)
        {
            while (grid_update != null)
            {
                if (running)
                {
                    my_grid.UpdateColors(grid_update[1], grid_update[0], pieces_colors[piece_number + 1]);
                    // Moves one row every half second while running; while paused, the loop yields
                    // each frame without moving.
                    yield return new WaitForSeconds(0.5f);
                    grid_update = my_piece.move(my_grid.set_colors, 0, -1);
                }
                else
                {
                    yield return null;
                }
            }
            // Fixing the piece can clear rows and raise the score before the next shape is taken
            // from the preview.
            my_grid.BurnColor(my_piece.getPositions(), piece_number + 1, pieces_colors);
            piece_number = shift_forecast();
            my_grid.BurnForecast(pieces_forecast, pieces_colors, pieces);
            my_piece = new Piece(pieces[piece_number].Key, pieces[piece_number].Value, Mathf.FloorToInt(manager.width / 2), manager.height - Mathf.Min(pieces[piece_number].Value), manager.height, manager.width);
            StartCoroutine(MoveDown());
        }
        else
        {
            running = false;
            panel.SetActive(true);
        }
    }

    IEnumerator Timer()
    {
        int csec = 0, sec = 0, min = 0;
        while (true)
        {
            while (sec < 60)
            {
                while (csec < 100)
                {
                    if (running)
                    {
                        // Shows the count before incrementing it, as minutes:seconds:hundredths
                        // with minutes padded to three digits; 1 min 5 s 7 cs shows as 001:05:07.
                        time_text.text = min.ToString().PadLeft(3, '0') + ":" + sec.ToString().PadLeft(2, '0') + ":" + csec.ToString().PadLeft(2, '0');
                        csec += 1;
                    }
                    // Waits even while paused so the loop does not spin, but csec advances only
                    // while running.
                    yield return new WaitForSeconds(0.01f);
                }
                csec = 0;
                sec += 1;
            }
            sec = 0;
            min += 1;
        }
    }
}
