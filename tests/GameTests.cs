/*
 * Each test reseeds the generator and reloads scene 0 through Scene.Build, then moves the shared
 * static clock on by hand and reads the result from the grid's lists. grid_objects holds what each
 * cell shows and set_colors what is locked, so the helpers take the falling piece as the cells
 * that are coloured in the first but zero in the second. Fill writes set_colors directly to build
 * boards without playing them. Bells captures console output to count the clip being played, and
 * Sprite and the two text fields show the buttons and the labels.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The engine's stand-in keeps one scene at a time, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test for each thing the game does, each through scene 0 as play/ builds it, moving the
/// stand-in's clock on by hand in frames of 0.01 s; then the rules those rest on. Seed 1 makes the
/// first piece one that is not its own mirror image, so a wrong turn shows.
/// </summary>
public class GameTests
{
    /// <summary>
    /// Handlers take this to mean the action was performed; the last test passes default instead to
    /// check that they ignore it.
    /// </summary>
    static readonly InputAction.CallbackContext performed = new InputAction.CallbackContext(true);
    /// <summary>
    /// Read again on each use, because a reload replaces Scene.objects and its grid.
    /// </summary>
    static ObjectManager.Grid Grid => Scene.objects.my_grid;

    /// <summary>
    /// The seed must be set before LoadScene: Build starts the game, so the first piece and the
    /// previews already exist when Load returns.
    /// </summary>
    static GameManager Load()
    {
        UnityEngine.Random.InitState(1);
        SceneManager.scenes[0] = Scene.Build;
        SceneManager.LoadScene(0);
        return Scene.game;
    }

    /// <summary>
    /// Rounds the frame count so that, for example, 0.51 s is exactly 51 frames of 0.01 s. RunFrame
    /// resumes each coroutine at most once, so a wait shorter than a frame still costs a whole
    /// frame.
    /// </summary>
    static void Run(double seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / 0.01); frame++)
        {
            MonoBehaviour.RunFrame(0.01);
        }
    }

    /// <summary>
    /// Gives -1 for a colour that is not in the list; 0 is the empty colour.
    /// </summary>
    static int Colour(GameObject cell) => Scene.objects.pieces_colors.IndexOf(cell.GetComponent<SpriteRenderer>().color);
    /// <summary>
    /// Takes row then column, with row 0 at the bottom and row 19 at the top.
    /// </summary>
    static int At((int row, int col) cell) => Colour(Grid.grid_objects[cell.row][cell.col]);

    /// <summary>The falling piece's visible cells, by row then column: coloured but not locked.</summary>
    static List<(int row, int col)> Piece() =>
        (from row in Enumerable.Range(0, 20) from col in Enumerable.Range(0, 10)
         where At((row, col)) != 0 && Grid.set_colors[row][col] == 0 select (row, col)).ToList();

    /// <summary>
    /// Counts the non-zero entries of set_colors, so a test can check whether a piece has been
    /// locked.
    /// </summary>
    static int Locked => Grid.set_colors.Sum(row => row.Count(colour => colour != 0));
    /// <summary>
    /// Gives one digit per preview cell, row by row, so each box reads as a string of colour
    /// indexes.
    /// </summary>
    static string Preview(int box) => string.Concat(Grid.forecast_objects[box].SelectMany(row => row).Select(Colour));
    static string Sprite(Button button) => button.GetComponent<Image>().sprite.name;

    /// <summary>
    /// Writes only locked colours, not the shown cells. The from argument leaves the columns before
    /// it empty, so Fill(19, 1) leaves column 0 open and the row is not full.
    /// </summary>
    static void Fill(int row, int from = 0)
    {
        for (int col = from; col < 10; col++)
        {
            Grid.set_colors[row][col] = 1;
        }
    }

    /// <summary>Three rows down, so every cell of the piece is on the grid.</summary>
    static void ShowWhole(GameManager game)
    {
        for (int i = 0; i < 3; i++)
        {
            game.MDown(performed);
        }
    }

    /// <summary>
    /// Counts the bell characters that AudioSource.PlayOneShot writes while act runs, then puts the
    /// console back.
    /// </summary>
    static int Bells(Action act)
    {
        var before = Console.Out;
        var written = new StringWriter();
        Console.SetOut(written);
        act();
        Console.SetOut(before);
        return written.ToString().Count(c => c == '\a');
    }

    [Fact]
    public void StartBuildsTheGridAndPreviewsAndSpawnsAPieceAboveTheGrid()
    {
        Load();
        Assert.Equal(20, Grid.grid_objects.Count);
        Assert.All(Grid.grid_objects, row => Assert.Equal(10, row.Count));
        Assert.All(new[] { 0, 1, 2 }, box => Assert.Equal(5, Preview(box).Count(c => c != '0')));
        // Its first step down is taken at once, so only its bottom row shows.
        Assert.Equal(new[] { (19, 4), (19, 5) }, Piece());
        // 0.51 s is one frame past the first half-second step.
        Run(0.51);
        Assert.Equal(18, Piece().Min(cell => cell.row));
        // 0.51 s shows as 51 hundredths.
        Assert.Equal("000:00:51", Scene.time_text.text);
    }

    [Fact]
    public void GravityDropsARowEveryHalfSecondThenLocksAndSpawnsForecastSlotZero()
    {
        Load();
        // These two runs straddle the 0.5 s step: no move at 0.49 s, one more row at 0.51 s.
        Run(0.49);
        Assert.Equal(19, Piece().Min(cell => cell.row));
        Run(0.02);
        Assert.Equal(18, Piece().Min(cell => cell.row));
        string next = Preview(0), second = Preview(1), third = Preview(2);
        // Ten seconds is long enough for the first piece to land and lock, and the count of 5
        // shows the second piece has not locked yet.
        Run(10);
        Assert.Equal(5, Locked);
        // Every other preview cell is 0, so the preview's highest digit is the colour of the piece
        // that spawned from slot zero.
        Assert.All(Piece(), cell => Assert.Equal(next.Max() - '0', At(cell)));
        Assert.Equal(second, Preview(0));
        Assert.Equal(third, Preview(1));
    }

    [Fact]
    public void AFullRowClearsAndScores()
    {
        var game = Load();
        // With row 0 full, the hard drop lands on row 1 and gravity locks the piece. Row 0 then
        // clears and scores one, and the piece's five cells move down.
        Fill(0);
        game.RDown(performed);
        Run(0.51);
        Assert.Equal("00001", Scene.score_text.text);
        Assert.Equal(5, Locked);
        // Checks that the shown row 0 was repainted to match the locked colours after the clear.
        Assert.Equal(Grid.set_colors[0], Enumerable.Range(0, 10).Select(col => At((0, col))));
    }

    [Fact]
    public void MovesGoOneColumnStopAtTheWallAndPlayTheClip()
    {
        var game = Load();
        ShowWhole(game);
        var start = Piece();
        Assert.Equal(1, Bells(() => game.MLeft(performed)));
        Assert.Equal(start.Select(cell => (cell.row, cell.col - 1)), Piece());
        // Ten bells for ten presses, so the clip plays even when the wall blocks the move. From
        // one column left of the start, only four moves succeed, which is the net three of the
        // next assertion.
        Assert.Equal(10, Bells(() => { for (int i = 0; i < 10; i++) game.MRight(performed); }));
        Assert.Equal(9, Piece().Max(cell => cell.col));
        Assert.Equal(start.Select(cell => (cell.row, cell.col + 3)), Piece());
    }

    [Fact]
    public void SoftDropGoesOneRowUnlessBlocked()
    {
        var game = Load();
        game.MDown(performed);
        var cells = Piece();
        Assert.Equal(18, cells.Min(cell => cell.row));
        // Row 17 lies just under the piece's lowest row, 18, so the next soft drop is refused.
        Fill(17);
        game.MDown(performed);
        Assert.Equal(cells, Piece());
    }

    [Fact]
    public void HardDropFallsUntilBlockedAndGravityLocksIt()
    {
        var game = Load();
        game.RDown(performed);
        // The hard drop moves the piece only; nothing locks until the next gravity step.
        Assert.Equal(0, Piece().Min(cell => cell.row));
        Assert.Equal(0, Locked);
        Run(0.51);
        Assert.Equal(5, Locked);
    }

    [Fact]
    public void RotateTurnsAQuarterAboutThePivotUnlessANewCellIsTaken()
    {
        var game = Load();
        ShowWhole(game);
        var cells = Piece();
        // The pieces list is indexed by colour minus one. Key holds a shape's column offsets and
        // Value its row offsets.
        var shape = Scene.objects.pieces[At(cells[0]) - 1];
        // Finds where the shape's origin sits on the grid, so the expected turn can be worked out
        // from it.
        int x = cells.Min(cell => cell.col) - shape.Key.Min(), y = cells.Min(cell => cell.row) - shape.Value.Min();
        game.Rotate(performed);
        // Turns each offset (dx, dy) into row y - dx and column x + dy; for example (1, 0) lands
        // one row below the origin row. The result is sorted to match Piece's order.
        var turned = shape.Key.Zip(shape.Value, (dx, dy) => (row: y - dx, col: x + dy)).OrderBy(cell => cell).ToList();
        Assert.Equal(turned, Piece());
        // Locks every cell except those the piece now shows, so any further quarter turn needs a
        // taken cell and must be refused.
        for (int row = 0; row < 20; row++)
        {
            Fill(row);
        }
        turned.ForEach(cell => Grid.set_colors[cell.row][cell.col] = 0);
        game.Rotate(performed);
        Assert.Equal(turned, Piece());
    }

    [Fact]
    public void ABlockedSpawnShowsThePanelAndStopsPlay()
    {
        Load();
        // Column 0 stays open so the row never clears; the rest of row 19 blocks the next piece's
        // spawn.
        Fill(19, 1);
        Run(0.51);
        Assert.True(Scene.panel.activeSelf);
        string time = Scene.time_text.text;
        int locked = Locked;
        // A further second changes neither the timer nor the locked cells once the panel is up.
        Run(1);
        Assert.Equal(time, Scene.time_text.text);
        Assert.Equal(locked, Locked);
    }

    [Fact]
    public void PauseStopsGravityAndTimerAndSwapsTheButtonsSprite()
    {
        var game = Load();
        // The host pairs each toggle with its button's sprite swap, and the test does the same.
        game.ToggleRunning();
        game.TogglePauseButton();
        Assert.Equal("play", Sprite(Scene.pause_button));
        var cells = Piece();
        string time = Scene.time_text.text;
        Run(1);
        Assert.Equal(cells, Piece());
        Assert.Equal(time, Scene.time_text.text);
        game.ToggleRunning();
        game.TogglePauseButton();
        Assert.Equal("pause", Sprite(Scene.pause_button));
        Run(0.01);
        Assert.Equal(18, Piece().Min(cell => cell.row));
        Assert.NotEqual(time, Scene.time_text.text);
    }

    [Fact]
    public void MuteSilencesTheCameraAndSwapsTheButtonsSprite()
    {
        var game = Load();
        var source = Camera.main.GetComponent<AudioSource>();
        game.ToggleMute();
        game.ToggleAudioButton();
        Assert.True(source.mute);
        Assert.Equal("audio off", Sprite(Scene.audio_button));
        Assert.Equal(0, Bells(() => game.MLeft(performed)));
        game.ToggleMute();
        game.ToggleAudioButton();
        Assert.False(source.mute);
        Assert.Equal("audio on", Sprite(Scene.audio_button));
    }

    [Fact]
    public void TimerShowsMinutesSecondsAndHundredths()
    {
        Load();
        Assert.Equal("000:00:00", Scene.time_text.text);
        // The label reads as seconds and hundredths, so 0.99 s shows as 000:00:99 and a total of
        // 5.07 s as 000:05:07.
        Run(0.99);
        Assert.Equal("000:00:99", Scene.time_text.text);
        Run(0.01);
        Assert.Equal("000:01:00", Scene.time_text.text);
        Run(4.07);
        Assert.Equal("000:05:07", Scene.time_text.text);
    }

    [Fact]
    public void RestartLoadsAFreshGame()
    {
        var game = Load();
        Fill(0);
        game.RDown(performed);
        Run(0.51);
        Assert.Equal("00001", Scene.score_text.text);
        // Reloading rebuilds scene 0, so every check after this reads new objects through Scene.
        game.reloadScene();
        Assert.NotSame(game, Scene.game);
        Assert.Equal(0, Locked);
        Assert.Equal("00000", Scene.score_text.text);
        Assert.Equal("000:00:00", Scene.time_text.text);
        // The new game's timer counts from zero: 0.1 s shows as 10 hundredths.
        Run(0.1);
        Assert.Equal("000:00:10", Scene.time_text.text);
    }

    [Fact]
    public void ExitQuitsTheApplication()
    {
        var game = Load();
        bool quit = false;
        Action onQuit = () => quit = true;
        // quitting is a static event, so the handler is removed again to keep it out of later
        // tests.
        Application.quitting += onQuit;
        game.Exit();
        Application.quitting -= onQuit;
        Assert.True(quit);
    }

    [Fact]
    public void BurnColorDropsEachRowByTheFullRowsBelowItAndScoresTheSquare()
    {
        Load();
        Fill(0);
        Fill(2);
        // Rows 0 and 2 are full, with lone cells at row 1 column 3 and row 3 column 4.
        Grid.set_colors[1][3] = 3;
        Grid.set_colors[3][4] = 4;
        // The cell above the top row is dropped.
        Grid.BurnColor(new List<Vector2Int> { new Vector2Int(6, 4), new Vector2Int(6, 20) }, 6, Scene.objects.pieces_colors);
        // Two full rows clear and score 2 squared, 4. Each remaining cell drops by the number of
        // full rows below it: row 1 goes to row 0, row 3 to row 1, and the new cell at column 6
        // row 4 goes to row 2.
        Assert.Equal("00004", Scene.score_text.text);
        Assert.Equal(3, Locked);
        Assert.Equal(new[] { 3, 4, 6 }, new[] { At((0, 3)), At((1, 4)), At((2, 6)) });
    }

    [Fact]
    public void IsFreeRefusesWallsFloorAndLockedCellsButNotCellsAboveTheTop()
    {
        // isFree takes columns first, then rows. The next lines test, in order, a free cell, each
        // wall, the floor and a locked cell.
        var grid = Enumerable.Range(0, 20).Select(_ => new List<int>(new int[10])).ToList();
        grid[0][1] = 3;
        var piece = new Piece(new[] { 0 }, new[] { 0 }, 0, 0, 20, 10);
        Assert.True(piece.isFree(grid, new[] { 0 }, new[] { 0 }));
        Assert.False(piece.isFree(grid, new[] { -1 }, new[] { 0 }));
        Assert.False(piece.isFree(grid, new[] { 10 }, new[] { 0 }));
        Assert.False(piece.isFree(grid, new[] { 0 }, new[] { -1 }));
        Assert.False(piece.isFree(grid, new[] { 1 }, new[] { 0 }));
        // Cells above the top row pass even at columns -1 and 10, which are off the grid.
        Assert.True(piece.isFree(grid, new[] { -1, 10 }, new[] { 20, 25 }));
    }

    [Fact]
    public void HandlersDoNothingUnlessPerformedAndRunning()
    {
        var game = Load();
        ShowWhole(game);
        var cells = Piece();
        var handlers = new Action<InputAction.CallbackContext>[] { game.MLeft, game.MRight, game.MDown, game.RDown, game.Rotate };
        foreach (var handler in handlers)
        {
            // A default context counts as not performed.
            handler(default);
            Assert.Equal(cells, Piece());
        }
        // Once paused, even performed actions leave the piece where it is.
        game.ToggleRunning();
        foreach (var handler in handlers)
        {
            handler(performed);
            Assert.Equal(cells, Piece());
        }
    }
}
