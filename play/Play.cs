// play: does the Unity engine's part, as the engine does not run here. It builds scene 0, sends Awake,
// starts the game, runs frames in real time, turns keys into the scene's input actions and button
// clicks, and draws the cells as text.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Scene 0: what the scene holds and how it is loaded.</summary>
public static class Scene
{
    /// <summary>
    /// Build assigns these on every load, so after a reload they point at the new scene; Draw and
    /// the host's key loop read them here instead of keeping their own references.
    /// </summary>
    public static GameManager game;
    public static ObjectManager objects;
    public static TextMeshProUGUI time_text, score_text;
    public static Button pause_button, audio_button;
    public static GameObject panel;

    /// <summary>
    /// Registered as scene 0's builder, so SceneManager.LoadScene runs it after clearing every live
    /// object. It fills the managers' private fields by reflection, then sends Awake to
    /// ObjectManager before GameManager, and only then starts the game.
    /// </summary>
    public static void Build()
    {
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<AudioSource>();
        game = new GameObject("GameManager").AddComponent<GameManager>();
        var cell = new GameObject("cell");
        cell.AddComponent<SpriteRenderer>();
        objects = new GameObject("ObjectManager").AddComponent<ObjectManager>();
        Set(objects, "cell", cell);
        // A colour's place in this list is its index: Draw prints index 0 as '.' and the others as
        // their digit, so one character holds at most ten colours.
        objects.pieces_colors.AddRange(new[] { new Color(0.2f, 0.2f, 0.2f), new Color(1, 0, 0), new Color(0, 1, 0),
            new Color(0, 0, 1), new Color(1, 1, 0), new Color(1, 0, 1), new Color(0, 1, 1), new Color(1, 0.5f, 0) });

        // Blank placeholders for the art, named for what they show.
        var sprites = new[] { "pause", "play", "audio on", "audio off" }.Select(name => new Sprite { name = name }).ToArray();
        time_text = new GameObject("Time").AddComponent<TextMeshProUGUI>();
        time_text.text = "000:00:00";
        score_text = new GameObject("Score").AddComponent<TextMeshProUGUI>();
        score_text.text = "00000";
        pause_button = MakeButton("Pause", sprites[0]);
        audio_button = MakeButton("Audio", sprites[2]);
        panel = new GameObject("Panel");
        // The panel starts hidden; Draw prints GAME OVER once the game makes it active.
        panel.SetActive(false);

        // These names must match the GameManager's private field names exactly, or Set throws.
        Set(game, "object_manager", objects.gameObject);
        Set(game, "time_text", time_text);
        Set(game, "score_text", score_text);
        Set(game, "pause_button", pause_button);
        Set(game, "audio_button", audio_button);
        // A and B are the two sprites a button swaps between; Draw prints the current sprite's
        // name, such as [pause] or [play].
        Set(game, "button_sprite_pause_A", sprites[0]);
        Set(game, "button_sprite_pause_B", sprites[1]);
        Set(game, "button_sprite_audio_A", sprites[2]);
        Set(game, "button_sprite_audio_B", sprites[3]);
        Set(game, "move_clip", new AudioClip { name = "move" });
        Set(game, "panel", panel);

        // Awake is sent by name because the host calls it directly.
        Send(objects, "Awake");
        Send(game, "Awake");
        game.StartGame();
    }

    /// <summary>
    /// The Image carries the sprite whose name Draw prints; the Button component is what the scene
    /// keeps.
    /// </summary>
    static Button MakeButton(string name, Sprite sprite)
    {
        var button = new GameObject(name);
        button.AddComponent<Image>().sprite = sprite;
        return button.AddComponent<Button>();
    }

    /// <summary>
    /// Finds only private fields declared on the target's own type, so a misspelt or inherited
    /// field makes GetField return null and SetValue throw.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// Calls a parameterless method by name, whether public or private.
    /// </summary>
    static void Send(object target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);

    /// <summary>The renderer's stand-in: each cell where the game put it, '.' when empty, else its colour's index.</summary>
    public static string Draw()
    {
        var grid = objects.my_grid;
        // Gathers the grid's cells and every preview box's cells, and keys each by its position
        // divided by its scale, rounded: x 3.0 at scale 0.5 becomes column 6. Two cells on one
        // spot would make ToDictionary throw.
        var cells = grid.grid_objects.Concat(grid.forecast_objects.SelectMany(box => box)).SelectMany(row => row)
            .ToDictionary(cell => (x: (int)Math.Round(cell.transform.position.x / cell.transform.localScale.x),
                                   y: (int)Math.Round(cell.transform.position.y / cell.transform.localScale.y)));
        // Min and Max throw on an empty set, so Draw needs a built scene.
        int left = cells.Keys.Min(at => at.x), right = cells.Keys.Max(at => at.x);
        int bottom = cells.Keys.Min(at => at.y), top = cells.Keys.Max(at => at.y);
        var text = new System.Text.StringBuilder();
        for (int y = top; y >= bottom; y--)
        {
            for (int x = left; x <= right; x++)
            {
                // A spot with no cell, or a colour not in the list, gives -1 and prints as a
                // space.
                int index = cells.TryGetValue((x, y), out var cell) ? objects.pieces_colors.IndexOf(cell.GetComponent<SpriteRenderer>().color) : -1;
                text.Append(index < 0 ? ' ' : index == 0 ? '.' : (char)('0' + index));
            }
            text.AppendLine();
        }
        text.AppendLine($"score {score_text.text}   time {time_text.text}");
        text.AppendLine($"[{pause_button.GetComponent<Image>().sprite.name}] [{audio_button.GetComponent<Image>().sprite.name}]");
        text.AppendLine(panel.activeSelf ? "GAME OVER" : "");
        text.AppendLine("a/d left/right  s down  space drop  w rotate  p pause  m mute  r restart  q quit");
        return text.ToString();
    }
}

public static class Program
{
    /// <summary>
    /// Loads scene 0, then loops roughly every 10 ms until Application.Quit is called: it advances
    /// the engine clock by the real time elapsed, applies queued keys, and redraws.
    /// </summary>
    public static int Main()
    {
        bool quit = false;
        Application.quitting += () => quit = true;
        SceneManager.scenes[0] = Scene.Build;
        SceneManager.LoadScene(0);

        var keys = new ConcurrentQueue<char>();
        // Piped input is read as bytes until the end of the stream, which ends the reader;
        // Console.ReadKey is used only for a real console.
        var piped = Console.IsInputRedirected ? Console.OpenStandardInput() : null;
        // A background thread, so one still blocked on a read does not keep the process alive
        // after Main returns.
        new Thread(() =>
        {
            for (int key; (key = piped != null ? piped.ReadByte() : Console.ReadKey(true).KeyChar) >= 0;)
            {
                keys.Enqueue((char)key);
            }
        }) { IsBackground = true }.Start();

        var performed = new InputAction.CallbackContext(true);
        var clock = Stopwatch.StartNew();
        double last = 0, drawn = -1;
        string shown = null;
        while (!quit)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Each frame advances the clock by the real seconds since the last one, so game timing
            // follows the wall clock.
            MonoBehaviour.RunFrame(now - last);
            last = now;
            // Checking quit here means keys queued after q are not applied.
            while (!quit && keys.TryDequeue(out char key))
            {
                // Read again for each key, because r rebuilds the scene and replaces the
                // GameManager.
                var game = Scene.game;
                switch (key)
                {
                    case 'a': game.MLeft(performed); break;
                    case 'd': game.MRight(performed); break;
                    case 's': game.MDown(performed); break;
                    case ' ': game.RDown(performed); break;
                    case 'w': game.Rotate(performed); break;
                    case 'p': game.ToggleRunning(); game.TogglePauseButton(); break;
                    case 'm': game.ToggleMute(); game.ToggleAudioButton(); break;
                    case 'r': game.reloadScene(); break;
                    case 'q': game.Exit(); break;
                }
            }
            // Redraws at most every 0.1 s; drawn starts at -1 so the first pass draws.
            if (last - drawn >= 0.1)
            {
                string frame = Scene.Draw();
                drawn = last;
                // Writes only when the text has changed, which keeps output quiet while nothing
                // moves.
                if (frame != shown)
                {
                    // On a terminal, the escape codes move the cursor home and clear the screen;
                    // redirected output gets each frame appended instead.
                    Console.Write(Console.IsOutputRedirected ? frame + "\n" : "\x1b[H\x1b[J" + frame);
                    shown = frame;
                }
            }
            Thread.Sleep(10);
        }
        return 0;
    }
}
