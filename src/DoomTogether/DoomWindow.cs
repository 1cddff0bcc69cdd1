/*
 * Runs a DOOM game inside an in-game IMGUI window that can only be open in the world scene (build
 * index 2). Update reads the toolbar icon click and the window key, then runs the actions that
 * OnGUI queued in _clicks on the previous pass. It then decides whether the keyboard belongs to
 * DOOM, passes key presses to the game, and freezes or ticks it. OnGUI draws the icon and then the
 * window: header buttons, the game picture turned a quarter turn, and one overlay at a time
 * (error, controls card or shade), with the game and volume menus drawn on top. OnGUI and Update
 * share _open, _hasKeys, _drawnFrame and _screenRect, and Update counts the window as shown only
 * if OnGUI stamped _drawnFrame within the last two frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using OnTogetherMods.Shared;
using ManagedDoom;
using EventType = UnityEngine.EventType;

namespace DoomTogether
{
    /// <summary>
    /// The mod's window, drawn without assets of its own: DOOM's screen is a texture we draw
    /// ourselves, and the box and buttons use the game's own <see cref="GUI.skin"/> style.
    /// </summary>
    internal sealed class DoomWindow : MonoBehaviour
    {
        /// <summary>
        /// Key passed to IconBar.Draw and PanelStack.Place, which tie the icon and the default
        /// window position to this mod.
        /// </summary>
        private const string PanelId = "DoomTogether";
        /// <summary>
        /// Scene build index where the window may be open; in any other scene Update closes it and
        /// OnGUI draws nothing but the icon.
        /// </summary>
        private const int WorldScene = 2;
        /// <summary>
        /// These layout sizes are in panel units, which DrawWindow later scales to real pixels.
        /// </summary>
        private const float Pad = 8f;
        private const float HeaderHeight = 28f;
        private const float Gap = 6f;
        private const float ButtonGap = 4f;
        /// <summary>
        /// Half-transparent white, used for the header hint and the note under the controls card.
        /// </summary>
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.6f);
        /// <summary>
        /// Colour of the one-pixel texture stretched over the screen behind the controls card and
        /// the "Click to play" label.
        /// </summary>
        private static readonly Color Shade = new Color(0f, 0f, 0f, 0.55f);
        /// <summary>
        /// Rows of key label and description, used only to draw the controls card through
        /// DrawKeyColumn; the keys DOOM actually receives come from UnityUserInput.Keys in RunGame.
        /// </summary>
        private static readonly string[,] PlayKeys =
            {
                { "W / S", "Move" },
                { "Up / Down", "Move" },
                { "Left / Right", "Turn" },
                { "A / D", "Sidestep" },
                { "Alt + Left/Right", "Sidestep" },
                { "Ctrl", "Shoot" },
                { "Space", "Doors and switches" },
                { "Shift (hold)", "Walk" },
                { "1 - 7", "Weapons" },
                { "Tab", "Map" },
                { "-  /  =", "View size / zoom" }
            };
        /// <summary>
        /// Second column of the controls card, drawn the same way as PlayKeys.
        /// </summary>
        private static readonly string[,] MenuKeys =
            {
                { "Esc", "Menu (save, load)" },
                { "Arrows, Enter", "Pick in the menu" },
                { "Y / N", "Yes / no" },
                { "Pause", "Pause" },
                { "F / M / C", "Map: follow/mark/clear" },
                { "Click outside", "Back to the game" },
                { "?", "This card" }
            };
        /// <summary>
        /// Pixel rows, 11 wide and 9 high, that MakeStyles turns into textures with PixelPicture;
        /// DrawWindow picks one of the three by the current volume.
        /// </summary>
        private static readonly string[] SpeakerLoud =
            { "....W......", "...WW....W.", "WWWWW.W...W", "WWWWW..W..W", "WWWWW..W..W",
            "WWWWW..W..W", "WWWWW.W...W", "...WW....W.", "....W......" };
        private static readonly string[] SpeakerQuiet =
            { "....W......", "...WW......", "WWWWW.W....", "WWWWW..W...", "WWWWW..W...",
            "WWWWW..W...", "WWWWW.W....", "...WW......", "....W......" };
        private static readonly string[] SpeakerOff =
            { "....W......", "...WW......", "WWWWW.W...W", "WWWWW..W.W.", "WWWWW...W..",
            "WWWWW..W.W.", "WWWWW.W...W", "...WW......", "....W......" };

        /// <summary>
        /// Lets the static HoldsKeys reach the live window; Awake sets it and OnDestroy clears it
        /// only if it still points at this object.
        /// </summary>
        private static DoomWindow _instance;

        /// <summary>
        /// _open means the window is shown; _hasKeys means the player has clicked on it. KeysToDoom
        /// needs both, plus a running game.
        /// </summary>
        private bool _open;
        private bool _hasKeys;
        /// <summary>
        /// _game is null when no WAD has started or after StopGame; _gamePath is the WAD it runs,
        /// used to mark the current entry in the game menu.
        /// </summary>
        private DoomHost _game;
        private string _gamePath;
        /// <summary>
        /// Message drawn over the screen in place of any other overlay; StartGame clears it and
        /// sets it again when it fails.
        /// </summary>
        private string _error;
        /// <summary>
        /// WADs found by FindWads, ordered by Rank; refreshed whenever a game starts or the game
        /// menu opens.
        /// </summary>
        private List<Wad> _wads = new List<Wad>();
        private bool _wadMenu;
        private bool _help;
        private bool _volumeMenu;
        /// <summary>
        /// Volume in percent, 0 to Maximum, held in memory while the slider moves; SaveVolume
        /// writes it to settings only when the volume menu closes, the window closes or the object
        /// is destroyed.
        /// </summary>
        private int _volume;
        /// <summary>
        /// Actions queued by buttons during OnGUI and run by Update on the next frame, so game and
        /// window state change outside the GUI event passes.
        /// </summary>
        private readonly List<Action> _clicks = new List<Action>();
        /// <summary>
        /// Frame when DrawWindow last ran; it starts far in the past so the window doesn't count as
        /// drawn before the first OnGUI.
        /// </summary>
        private int _drawnFrame = -100;
        /// <summary>
        /// Set by OnGUI when the toolbar icon is left-clicked, then read and cleared by Update.
        /// </summary>
        private bool _iconClicked;
        private ClickBlocker _blocker;
        /// <summary>
        /// The window's rectangle in real screen pixels, used for mouse tests outside OnGUI, where
        /// the panel scaling matrix doesn't apply.
        /// </summary>
        private Rect _screenRect;
        /// <summary>
        /// Drag state for HandleDrag: the control ID, whether a drag is under way, the mouse offset
        /// from the window corner and the current window corner, all in panel units.
        /// </summary>
        private int _dragControl;
        private bool _dragging;
        private Vector2 _dragOffset;
        private Vector2 _dragPos;

        private GUIStyle _boxStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _hintStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _centreStyle;
        private GUIStyle _helpHeadStyle;
        private GUIStyle _helpKeyStyle;
        private GUIStyle _helpTextStyle;
        private GUIStyle _helpNoteStyle;
        private GUIStyle _valueStyle;
        private Texture2D _shade;
        private Texture2D _speakerLoud;
        private Texture2D _speakerQuiet;
        private Texture2D _speakerOff;

        private static Settings S => Plugin.Settings;

        /// <summary>True while the game is open and its keys are DOOM's, not the game's.</summary>
        internal static bool HoldsKeys => _instance != null && _instance.KeysToDoom;

        /// <summary>
        /// Whether the mouse is on the window, where a click would play DOOM rather than go to the
        /// game.
        /// </summary>
        internal static bool IsMouseOver { get; private set; }

        /// <summary>True only when pressing keys means playing DOOM and not something else.</summary>
        private bool KeysToDoom =>
            _open && _hasKeys && _game != null && !PanelStack.Hidden;

        /// <summary>
        /// Typing in the game's task writer blocks the window key in Update and takes the keys away
        /// from DOOM in UpdateKeyboardOwner.
        /// </summary>
        private static bool IsTyping()
        {
            TaskManager tasks = TaskManager.I;
            return tasks != null && tasks.IsWriting;
        }

        /// <summary>
        /// True while one of the game's own menus is open: Escape and the other keys belong to it.
        /// </summary>
        private static bool GameMenuOpen()
        {
            // The Traveling lock state doesn't count as a menu, so DOOM keeps the keys while it is
            // set.
            TaskManager tasks = TaskManager.I;
            return tasks != null && tasks.LockState != LockState.None
                && tasks.LockState != LockState.Traveling;
        }

        private void Awake()
        {
            // The blocker is made once here; Update feeds it the window's rectangle every frame
            // and OnDestroy destroys it.
            _instance = this;
            _blocker = new ClickBlocker("OnTogetherMods DoomTogether ClickBlocker");
            // A stored volume out of range, such as 150, is cut to 100 here.
            _volume = Mathf.Clamp(S.Volume.Value, 0, Maximum);
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
                IsMouseOver = false;
            }
            // The volume is saved before the game is stopped. The textures are made only in
            // MakeStyles, so they may be null if the window was never drawn.
            SaveVolume();
            StopGame();
            _blocker?.Destroy();
            foreach (Texture2D texture in new[] { _shade, _speakerLoud, _speakerQuiet, _speakerOff })
            {
                if (texture != null)
                {
                    Destroy(texture);
                }
            }
        }

        private void Update()
        {
            try
            {
                // Every scene check in this class compares against the same build index,
                // WorldScene.
                bool world = SceneManager.GetActiveScene().buildIndex == WorldScene;
                // Read and cleared at once so one icon click toggles the window only once.
                bool wanted = _iconClicked;
                _iconClicked = false;

                if (world)
                {
                    // The key has no effect if it is set to None or while the player is typing.
                    if (wanted ||
                        (S.WindowKey.Value != KeyCode.None && Input.GetKeyDown(S.WindowKey.Value) && !IsTyping()))
                    {
                        Toggle();
                    }
                }
                // Leaving the world closes the window but keeps the game; RunGame freezes it while
                // closed, so reopening resumes the same session.
                if (!world && _open)
                {
                    Close();
                }

                // Copied and cleared before running, so each queued action runs once and the list
                // isn't changed during the loop.
                List<Action> clicks = _clicks.ToList();
                _clicks.Clear();
                foreach (Action action in clicks)
                {
                    action();
                }

                // Key ownership is settled first, so presses this frame go only where the new
                // owner allows.
                UpdateKeyboardOwner();
                RunGame();
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so the hover flag and the blocker below are still
                // updated every frame.
                Plugin.Log.LogError(ex);
            }

            // The window counts as shown only if OnGUI drew it in the last couple of frames.
            bool drawn = _open && Time.frameCount - _drawnFrame <= 2;
            // The rectangle is only trusted while the window is being drawn; otherwise the mouse
            // never counts as over it.
            IsMouseOver = drawn && ClickBlocker.MouseIn(_screenRect);
            _blocker?.Update(drawn, _screenRect);
        }

        /// <summary>
        /// Gives the keys to DOOM when the player clicks on the window, and takes them back when
        /// they click elsewhere, start typing or open one of the game's menus.
        /// </summary>
        private void UpdateKeyboardOwner()
        {
            // Ownership is compared before and after this method's changes, so DOOM's keys are
            // released exactly when it loses them.
            bool wasToDoom = KeysToDoom;

            if (_open
                && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)))
            {
                // A click on a window drawn within the last two frames hands the keys to DOOM.
                if (ClickBlocker.MouseIn(_screenRect) && Time.frameCount - _drawnFrame <= 2)
                {
                    _hasKeys = true;
                }
                else if (!IconBar.MouseOver)
                {
                    _hasKeys = false;
                    _wadMenu = false;
                    CloseVolume();
                }
            }

            // Typing, a game menu or hidden panels always take the keys back, even without a
            // click.
            if (_hasKeys && (IsTyping() || GameMenuOpen() || PanelStack.Hidden))
            {
                _hasKeys = false;
            }

            if (wasToDoom && !KeysToDoom)
            {
                // Tells the game to let go of its keys at the moment ownership is lost, for
                // example when the player clicks outside.
                _game?.ReleaseKeys();
            }
        }

        private void RunGame()
        {
            if (_game == null)
            {
                return;
            }

            if (KeysToDoom)
            {
                // Only the keys listed in UnityUserInput.Keys reach DOOM, and only while
                // KeysToDoom is true.
                foreach (KeyValuePair<KeyCode, DoomKey> pair in UnityUserInput.Keys)
                {
                    if (Input.GetKeyDown(pair.Key))
                    {
                        // While the controls card is up, a key press closes the card and is not
                        // passed on; key releases still are.
                        if (_help)
                        {
                            _help = false;
                        }
                        else
                        {
                            _game.Key(pair.Value, true);
                        }
                    }
                    else if (Input.GetKeyUp(pair.Key))
                    {
                        _game.Key(pair.Value, false);
                    }
                }
            }

            // The game keeps moving while the window is open and the player is looking at it,
            // and stops while it's left in the background (when asked to).
            _game.Freeze(!_open || _help || (!KeysToDoom && S.PauseWithoutKeys.Value));
            // Unscaled time keeps DOOM's speed independent of the game's time scale, and it is
            // passed even while frozen.
            _game.Tick(Time.unscaledDeltaTime);
            // A finished game is disposed of and the window closes; the next Open starts a new
            // game.
            if (_game.Finished)
            {
                StopGame();
                Close();
            }
        }

        private void Toggle()
        {
            if (_open)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        private void Open()
        {
            _open = true;
            // Opening hands the keys to DOOM straight away, without a click on the window.
            _hasKeys = true;
            _wadMenu = false;
            // The controls card opens by itself once, on the first open ever, and the setting
            // remembers that it was shown.
            if (!S.ControlsSeen.Value)
            {
                _help = true;
                S.ControlsSeen.Value = true;
            }
            if (_game == null)
            {
                // With no game running, a new one starts with PickWad's choice, or shows the "no
                // game files" error if none was found.
                StartGame(PickWad());
            }
            if (S.SitDown.Value)
            {
                // TrySitDown returns null when it succeeds, or a reason when it can't, which is
                // only logged.
                string reason = Gaming.TrySitDown();
                if (reason != null)
                {
                    Plugin.Log.LogInfo($"Not sitting down to play: {reason}.");
                }
            }
        }

        private void Close()
        {
            // Closing keeps _game alive; RunGame freezes it while the window is closed.
            _open = false;
            _hasKeys = false;
            _wadMenu = false;
            _help = false;
            CloseVolume();
            _game?.ReleaseKeys();
        }

        /// <summary>
        /// Every way of closing the volume menu goes through here, so the volume is saved each
        /// time.
        /// </summary>
        private void CloseVolume()
        {
            _volumeMenu = false;
            SaveVolume();
        }

        private void SaveVolume()
        {
            // Settings are written only when the value changed.
            if (S.Volume.Value != _volume)
            {
                S.Volume.Value = _volume;
            }
        }

        /// <summary>
        /// Collects IWADs from the settings folder and then the mod folder. Entries are keyed by
        /// file name ignoring case, so when both folders hold DOOM2.WAD the one in the settings
        /// folder wins. A file needs a .wad extension and must pass ConfigUtilities.IsIwad. A
        /// folder that can't be read is logged and skipped, and the rest still count.
        /// </summary>
        private void FindWads()
        {
            Dictionary<string, Wad> found = new Dictionary<string, Wad>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in new[] { S.Folder(), Plugin.ModFolder })
            {
                try
                {
                    if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                    {
                        continue;
                    }
                    foreach (string path in System.IO.Directory.GetFiles(folder))
                    {
                        string file = System.IO.Path.GetFileName(path);
                        if (!string.Equals(System.IO.Path.GetExtension(path), ".wad", StringComparison.OrdinalIgnoreCase)
                            || !ConfigUtilities.IsIwad(path) || found.ContainsKey(file))
                        {
                            continue;
                        }
                        found[file] = new Wad { Path = path, Name = DisplayName(file) };
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Couldn't look for WADs in {folder}: {ex.Message}");
                }
            }
            // Known IWADs come first in Order's order; any other file gets rank Order.Length and
            // sorts after them.
            _wads = found.Values.OrderBy(w => Rank(System.IO.Path.GetFileName(w.Path))).ToList();
        }

        /// <summary>
        /// Preferred order of known IWADs, compared in upper case.
        /// </summary>
        private static readonly string[] Order =
            { "DOOM2.WAD", "PLUTONIA.WAD", "TNT.WAD", "DOOM.WAD", "DOOM1.WAD", "FREEDOOM2.WAD", "FREEDOOM1.WAD" };

        private static int Rank(string file)
        {
            // For example, "doom.wad" upper-cases to DOOM.WAD and ranks 3, while "mywad.wad" isn't
            // listed and ranks 7.
            int rank = Array.IndexOf(Order, file.ToUpperInvariant());
            return rank < 0 ? Order.Length : rank;
        }

        /// <summary>
        /// Friendly titles for the known IWADs; any other file shows its name without the
        /// extension, such as "mywad" for mywad.wad.
        /// </summary>
        private static string DisplayName(string file)
        {
            switch (file.ToUpperInvariant())
            {
                case "DOOM2.WAD": return "DOOM II";
                case "PLUTONIA.WAD": return "Final DOOM: Plutonia";
                case "TNT.WAD": return "Final DOOM: TNT";
                case "DOOM.WAD": return "DOOM";
                case "DOOM1.WAD": return "DOOM (shareware)";
                case "FREEDOOM2.WAD": return "Freedoom 2";
                case "FREEDOOM1.WAD": return "Freedoom 1";
                default: return System.IO.Path.GetFileNameWithoutExtension(file);
            }
        }

        /// <summary>
        /// Rescans the folders, then prefers the WAD whose file name matches the saved setting,
        /// ignoring case, then the best-ranked one; it returns null when nothing was found.
        /// </summary>
        private string PickWad()
        {
            FindWads();
            Wad wanted = _wads.FirstOrDefault(
                             w => string.Equals(
                                 System.IO.Path.GetFileName(w.Path), S.Wad.Value, StringComparison.OrdinalIgnoreCase))
                         ?? _wads.FirstOrDefault();
            return wanted?.Path;
        }

        private void StartGame(string wadPath)
        {
            // Any running game is stopped first, so only one DoomHost exists at a time.
            StopGame();
            _error = null;
            if (wadPath == null)
            {
                // A null path means no WAD was found; the message shows the settings folder where
                // the files belong.
                _error = $"No game files found. Put DOOM.WAD or DOOM2.WAD in\n{S.Folder()}";
                return;
            }
            try
            {
                // The volume function reads _volume when it is called, scaled to 0 to 1; for
                // example 50 gives 0.5.
                _game = new DoomHost(
                    wadPath, gameObject, S.Music.Value,
                    () =>
                    {
                        return _volume / (float)Maximum;
                    });
                _gamePath = wadPath;
                _game.RenderNow();
                // The WAD is remembered only after the game has started without error.
                S.Wad.Value = System.IO.Path.GetFileName(wadPath);
                Plugin.Log.LogInfo($"Started DOOM with {wadPath}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"DOOM couldn't start with {wadPath}: {ex}");
                _error = $"DOOM couldn't start with {System.IO.Path.GetFileName(wadPath)}:\n{ex.Message}";
                // If construction worked but a later step threw, this disposes of the half-started
                // game and clears _game and _gamePath.
                StopGame();
            }
        }

        /// <summary>
        /// Disposal errors are logged, and the fields are cleared anyway, so a broken game is never
        /// reused.
        /// </summary>
        private void StopGame()
        {
            if (_game != null)
            {
                try
                {
                    _game.Dispose();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(ex);
                }
                _game = null;
                _gamePath = null;
            }
        }

        private void OpenFolder()
        {
            string folder = S.Folder();
            try
            {
                // The folder is created first so there is always something to open, even before
                // any WAD is placed.
                System.IO.Directory.CreateDirectory(folder);
                // Windows opens the folder in Explorer; other platforms open it as a file URI.
                if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\"");
                }
                else
                {
                    Application.OpenURL(new Uri(folder).AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }

        private void OnGUI()
        {
            // The icon is drawn in every OnGUI pass while ShowIcon is on, even when the window is
            // closed or in other scenes.
            if (S.ShowIcon.Value)
            {
                IconBar.State state = _open ? IconBar.State.Open : IconBar.State.Plain;
                IconBar.Click click = IconBar.Draw(
                    PanelId, IconBar.DoomTogetherOrder, Icon.Pixels, state, "Doom Together", S.WindowKey.Value);
                if (click == IconBar.Click.Left)
                {
                    _iconClicked = true;
                }
            }

            if (!_open || PanelStack.Hidden || SceneManager.GetActiveScene().buildIndex != WorldScene)
            {
                // If the window disappears mid-drag, the drag ends and the mouse capture is
                // released, so no other control is left unable to take the mouse.
                if (_dragging && GUIUtility.hotControl == _dragControl)
                {
                    GUIUtility.hotControl = 0;
                }
                _dragging = false;
                return;
            }
            // Styles are built on the first draw because GUI.skin can only be read inside OnGUI.
            if (_boxStyle == null)
            {
                MakeStyles();
            }
            // PanelStack.Begin sets the panel scaling and returns the previous matrix, which
            // finally restores even when drawing throws.
            Matrix4x4 saved = PanelStack.Begin(out float _);
            try
            {
                DrawWindow();
            }
            catch (Exception ex) when (!(ex is ExitGUIException))
            {
                Plugin.Log.LogError(ex);
            }
            finally
            {
                PanelStack.End(saved);
            }
        }

        private void DrawWindow()
        {
            // Requested first on every event so the ID stays the same across layout, input and
            // repaint passes.
            _dragControl = GUIUtility.GetControlID(FocusType.Passive);

            Vector2 screenSize = ViewSize(S.Size.Value);
            // For the Medium screen of 640 by 480 the window is 656 wide and 8 + 28 + 6 + 480 + 8
            // = 530 high.
            Vector2 size = new Vector2(screenSize.x + 2 * Pad, Pad + HeaderHeight + Gap + screenSize.y + Pad);
            // During a drag the live drag position is used; otherwise a saved X of 0 or more is
            // used, and -1, set by a double click, lets PanelStack.Place choose.
            Rect position = _dragging || S.WindowX.Value >= 0
                ? new Rect(Clamp(_dragging ? _dragPos : new Vector2(S.WindowX.Value, S.WindowY.Value), size), size)
                : PanelStack.Place(PanelId, 100, size);

            // Panels are laid out for a screen 1080 high.
            float scale = Screen.height / 1080f;
            // For example, on a screen 1440 high the scale is 1.333, so a window at x 100 covers
            // real pixels from about 133.
            _screenRect = new Rect(
                position.x * scale, position.y * scale, position.width * scale, position.height * scale);
            // Update reads this stamp to tell whether the window is really on screen.
            _drawnFrame = Time.frameCount;

            GUI.Box(position, GUIContent.none, _boxStyle);
            float left = position.x + Pad;
            float top = position.y + Pad;

            // Right-aligned buttons, each as wide as its label needs.
            float rightEdge = position.xMax - Pad;
            rightEdge = HeaderButton(rightEdge, top, "X", Close);
            rightEdge = HeaderButton(rightEdge, top, SizeLabel(S.Size.Value),
                                     () => S.Size.Value = Next(S.Size.Value));
            rightEdge = HeaderButton(rightEdge, top, "?", () => { _help = !_help; _wadMenu = false; CloseVolume(); });
            // The speaker button's right edge, which the volume menu lines up under.
            float controlsRight = rightEdge;
            // A volume of 0 shows the crossed speaker, 1 to 49 the quiet one, and 50 or more the
            // loud one; for example 30 is quiet.
            Texture2D speaker = _volume == 0 ? _speakerOff : _volume < Maximum / 2 ? _speakerQuiet : _speakerLoud;
            rightEdge = IconButton(rightEdge, top, speaker, () =>
                {
                    if (_volumeMenu)
                    {
                        CloseVolume();
                    }
                    else
                    {
                        _volumeMenu = true;
                        _wadMenu = false;
                        _help = false;
                    }
                });
            // Falls back to "Game" when the running WAD is not in the current list.
            string gameName = _wads.FirstOrDefault(w => w.Path == _gamePath)?.Name ?? "Game";
            rightEdge = HeaderButton(rightEdge, top, gameName + (_wadMenu ? " ▴" : " ▾"),
                                     () =>
                                         {
                                             _wadMenu = !_wadMenu;
                                             _help = false;
                                             CloseVolume();
                                             if (_wadMenu)
                                             {
                                                 FindWads();
                                             }
                                         });

            // The drag strip runs from the window's left edge to the leftmost header button, so a
            // click on a button doesn't start a drag.
            HandleDrag(new Rect(position.x, position.y, rightEdge - position.x, 36), position, size);

            GUI.Label(new Rect(left, top, 140, HeaderHeight), "<b>DOOM TOGETHER</b>", _titleStyle);
            // No hint is shown when there is no game, for example when the error message is up.
            string hint = KeysToDoom
                ? "?: controls.  Click outside to get back to the game."
                : _game != null ? "Click the screen to play.  Drag this row to move the window." : "";
            GUI.Label(
                new Rect(left + 140, top, Mathf.Max(0, rightEdge - left - 140 - ButtonGap), HeaderHeight), hint, _hintStyle);

            Rect screen = new Rect(left, top + HeaderHeight + Gap, screenSize.x, screenSize.y);
            // Black fills the screen first, so it stays black when there is no picture.
            GUI.DrawTexture(screen, Texture2D.blackTexture);
            Texture2D picture = _game?.Texture;
            if (picture != null)
            {
                // The filter mode is only assigned when it differs from the setting.
                FilterMode mode = S.Smooth.Value ? FilterMode.Bilinear : FilterMode.Point;
                if (picture.filterMode != mode)
                {
                    picture.filterMode = mode;
                }
                DrawTurned(screen, picture);
            }

            // Only one overlay is drawn: an error first, then the controls card, then the shade
            // that asks for a click.
            if (_error != null)
            {
                GUI.Label(screen, _error, _centreStyle);
            }
            else if (_help)
            {
                DrawControls(screen);
            }
            else if (_game != null && !KeysToDoom && S.PauseWithoutKeys.Value)
            {
                GUI.DrawTexture(screen, _shade);
                GUI.Label(screen, "<b>Click to play</b>", _centreStyle);
            }

            // Both menus are drawn after the overlays, so they sit on top of them.
            if (_wadMenu)
            {
                DrawWadMenu(screen);
            }
            if (_volumeMenu)
            {
                DrawVolumeMenu(screen, controlsRight);
            }
        }

        /// <summary>Full volume, in percent.</summary>
        private const int Maximum = 100;

        /// <summary>
        /// A 250-wide panel whose right side lines up with the given edge, kept inside the screen
        /// with Pad to spare on each side.
        /// </summary>
        private void DrawVolumeMenu(Rect screen, float right)
        {
            float width = 250;
            // For example, on a screen from 8 to 648 with the speaker's right edge at 600, left is
            // 600 - 250 = 350.
            float left = Mathf.Max(screen.x + Pad, Mathf.Min(right, screen.xMax - Pad) - width);
            Rect panel = new Rect(left, screen.y + Pad, width, HeaderHeight - 2 + 2 * Pad);
            GUI.Box(panel, GUIContent.none, _boxStyle);
            Rect inner = new Rect(panel.x + Pad, panel.y + Pad, width - 2 * Pad, HeaderHeight - 2);
            GUI.Label(new Rect(inner.x, inner.y, 62, inner.height), "Volume", _titleStyle);
            int value = Mathf.RoundToInt(
                GUI.HorizontalSlider(
                    new Rect(inner.x + 62, inner.y + inner.height / 2 - 6, inner.width - 62 - 44 - Gap, 12),
                    _volume, 0, Maximum));
            Event e = Event.current;
            // The wheel moves to the next multiple of 5 instead of nudging the slider.
            if (e.type == EventType.ScrollWheel && panel.Contains(e.mousePosition))
            {
                int step = 5;
                if (e.delta.y < 0)
                {
                    // For example, 42 goes up to (8 + 1) × 5 = 45, and 40 goes up to 45.
                    value = (_volume / step + 1) * step; // the next level up
                }
                else if (e.delta.y > 0)
                {
                    // For example, 42 goes down to ((42 + 4) / 5 - 1) × 5 = 40, and 40 goes down
                    // to 35.
                    value = ((_volume + step - 1) / step - 1) * step; // the one below
                }
                // Used here so the wheel event doesn't also reach other controls.
                e.Use();
            }
            // Scrolling up from 100 gives 105, which is cut back to 100 here.
            _volume = Mathf.Clamp(value, 0, Maximum);
            GUI.Label(new Rect(inner.xMax - 44, inner.y, 44, inner.height), _volume + "%", _valueStyle);
        }

        /// <summary>Draws the picture a quarter turn round, stretched over the screen.</summary>
        private static void DrawTurned(Rect screen, Texture2D picture)
        {
            // The turn is about the screen's top-right corner; after it, the drawing's x axis runs
            // down the screen and its y axis runs left.
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved
                * Matrix4x4.TRS(
                    new Vector3(screen.xMax, screen.y, 0), Quaternion.Euler(0, 0, 90), Vector3.one);
            // Because of the turn, the rectangle is height by width, and it covers the screen
            // exactly.
            GUI.DrawTexture(
                new Rect(0, 0, screen.height, screen.width), picture, ScaleMode.StretchToFill, false);
            GUI.matrix = saved;
        }

        private void DrawControls(Rect screen)
        {
            // An invisible button over the whole screen closes the card through the click queue.
            if (GUI.Button(screen, GUIContent.none, GUIStyle.none))
            {
                _clicks.Add(() => _help = false);
            }
            GUI.DrawTexture(screen, _shade);

            // Everything in proportion to the screen, laid out for 640 by 480.
            // For example, the small screen is 300 high, so scale is 0.625 and 15 × 0.625 rounds
            // to 9. The floor lifts it to 10, making a row 15.
            float scale = screen.height / 480f;
            int size = Mathf.Max(10, Mathf.RoundToInt(15 * scale));
            float row = Mathf.Round(size * 1.5f);
            float pad = Mathf.Round(16 * scale);
            _helpKeyStyle.fontSize = size;
            _helpTextStyle.fontSize = size;
            _helpNoteStyle.fontSize = size;
            _helpHeadStyle.fontSize = Mathf.Max(11, Mathf.RoundToInt(17 * scale));

            // Two columns share the width, with one pad before, between and after them.
            float columnWidth = (screen.width - 3 * pad) / 2;
            float top = screen.y + pad;
            DrawKeyColumn(new Rect(screen.x + pad, top, columnWidth, screen.height), row, "Playing", PlayKeys);
            DrawKeyColumn(
                new Rect(screen.x + 2 * pad + columnWidth, top, columnWidth, screen.height), row, "Menus and more",
                MenuKeys);

            // The note is pinned to the bottom, 2.4 rows high, so its wrapped text fits above the
            // bottom pad.
            GUI.Label(
                new Rect(
                    screen.x + pad, screen.yMax - pad - 2.4f * row, screen.width - 2 * pad, 2.4f * row),
                "Press any key or click to close. The mouse doesn't aim, and the F keys are left to your other mods.",
                _helpNoteStyle);
        }

        /// <summary>
        /// Draws a bold title and then one row per entry, with the key labels in a column as wide
        /// as the widest one.
        /// </summary>
        private void DrawKeyColumn(Rect area, float row, string title, string[,] keys)
        {
            float y = area.y;
            GUI.Label(new Rect(area.x, y, area.width, row * 1.2f), $"<b>{title}</b>", _helpHeadStyle);
            y += row * 1.4f;
            float keyWidth = 0;
            for (int i = 0; i < keys.GetLength(0); i++)
            {
                keyWidth = Mathf.Max(keyWidth, _helpKeyStyle.CalcSize(new GUIContent(keys[i, 0])).x);
            }
            // Widest key label plus 10, but never more than half the column; for example, 130 wide
            // in a 300-wide column gives 140.
            keyWidth = Mathf.Min(Mathf.Round(keyWidth + 10), Mathf.Round(area.width * 0.5f));
            for (int i = 0; i < keys.GetLength(0); i++)
            {
                GUI.Label(new Rect(area.x, y, keyWidth - 4, row), keys[i, 0], _helpKeyStyle);
                GUI.Label(new Rect(area.x + keyWidth, y, area.width - keyWidth, row), keys[i, 1], _helpTextStyle);
                y += row;
            }
        }

        private void DrawWadMenu(Rect screen)
        {
            // One row for each WAD plus one for the folder button; for example, 3 WADs make 4 rows
            // and a panel 16 + 120 + 34 = 170 high.
            int rows = _wads.Count + 1;
            Rect panel = new Rect(
                screen.xMax - 240 - Pad, screen.y + Pad, 240, 2 * Pad + rows * 30 + 34);
            GUI.Box(panel, GUIContent.none, _boxStyle);
            float y = panel.y + Pad;
            foreach (Wad wad in _wads)
            {
                bool current = wad.Path == _gamePath;
                string label = current ? "▸ " + wad.Name : wad.Name;
                // The running WAD is marked with an arrow, and clicking it does nothing.
                if (GUI.Button(new Rect(panel.x + Pad, y, 240 - 2 * Pad, 26), label, _buttonStyle) && !current)
                {
                    string path = wad.Path;
                    _clicks.Add(
                        () =>
                            {
                                _wadMenu = false;
                                // Starting another WAD replaces the running game, so unsaved
                                // progress is lost, as the hint below says.
                                StartGame(path);
                            });
                }

                y += 30;
            }
            if (GUI.Button(new Rect(panel.x + Pad, y, 240 - 2 * Pad, 26), "Open WAD folder", _buttonStyle))
            {
                _clicks.Add(OpenFolder);
            }
            y += 30;
            GUI.Label(
                new Rect(panel.x + Pad, y, 240 - 2 * Pad, 34),
                "Picking a game starts it over.\nSave first in DOOM's menu.",
                _hintStyle);
        }

        /// <summary>Drags the window by its header; a double click puts it back in its own place.</summary>
        private void HandleDrag(Rect area, Rect panel, Vector2 size)
        {
            // Reading events for the drag control lets it still receive drag and release events
            // outside the strip once it holds the mouse.
            Event e = Event.current;
            switch (e.GetTypeForControl(_dragControl))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && area.Contains(e.mousePosition))
                    {
                        // A double click clears the saved position to -1, so DrawWindow goes back
                        // to PanelStack.Place.
                        if (e.clickCount == 2)
                        {
                            _dragging = false;
                            S.WindowX.Value = -1;
                            S.WindowY.Value = -1;
                        }
                        else
                        {
                            GUIUtility.hotControl = _dragControl;
                            _dragging = true;
                            // Keeps the point where the header was grabbed, so the window doesn't
                            // jump under the mouse.
                            _dragOffset = e.mousePosition - panel.position;
                            _dragPos = panel.position;
                        }
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == _dragControl)
                    {
                        // Kept inside the panel area while moving.
                        _dragPos = Clamp(e.mousePosition - _dragOffset, size);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == _dragControl)
                    {
                        GUIUtility.hotControl = 0;
                        _dragging = false;
                        // Saved rounded to whole panel units when the mouse is released; the
                        // settings are not written during the drag.
                        Vector2 position = Clamp(_dragPos, size);
                        S.WindowX.Value = Mathf.Round(position.x);
                        S.WindowY.Value = Mathf.Round(position.y);
                        e.Use();
                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps the window inside a panel area PanelStack.Width wide and 1080 high; a window
        /// larger than that area is pinned at 0.
        /// </summary>
        private static Vector2 Clamp(Vector2 position, Vector2 size)
        {
            return new Vector2(
                Mathf.Clamp(
                    position.x, 0, Mathf.Max(0, PanelStack.Width - size.x)),
                Mathf.Clamp(position.y, 0, Mathf.Max(0, 1080f - size.y)));
        }

        /// <summary>
        /// Fits the button to its label plus 12, but at least HeaderHeight wide, so "X" and "?"
        /// come out square.
        /// </summary>
        private float HeaderButton(float right, float y, string label, Action action)
        {
            float width = Mathf.Max(HeaderHeight, _buttonStyle.CalcSize(new GUIContent(label)).x + 12);
            Rect rect = new Rect(right - width, y + 2, width, HeaderHeight - 4);
            if (GUI.Button(rect, label, _buttonStyle))
            {
                _clicks.Add(action);
            }
            return rect.x - ButtonGap;
        }

        /// <summary>
        /// A fixed 36-wide button with the icon drawn on top of it.
        /// </summary>
        private float IconButton(float right, float y, Texture2D icon, Action action)
        {
            Rect rect = new Rect(right - 36, y + 2, 36, HeaderHeight - 4);
            if (GUI.Button(rect, GUIContent.none, _buttonStyle))
            {
                _clicks.Add(action);
            }
            if (icon != null)
            {
                // Twice the picture's size, on whole pixels.
                float width = icon.width * 2;
                float height = icon.height * 2;
                GUI.DrawTexture(
                    new Rect(
                        Mathf.Round(rect.center.x - width / 2), Mathf.Round(rect.center.y - height / 2), width, height),
                    icon);
            }
            return rect.x - ButtonGap;
        }

        /// <summary>A picture in pixels: text lines, '.' for transparent and anything else lit.</summary>
        private static Texture2D PixelPicture(string[] rows)
        {
            int height = rows.Length;
            int width = rows[0].Length;
            Texture2D picture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            picture.filterMode = FilterMode.Point;
            picture.wrapMode = TextureWrapMode.Clamp;
            picture.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // For example, in 9 rows, row 0 of the text lands in texture row 8.
                    pixels[(height - 1 - y) * width + x] = rows[y][x] == '.'
                                                               ? new Color32(255, 255, 255, 0)
                                                               : new Color32(255, 255, 255, 255);
                }
            }
            picture.SetPixels32(pixels);
            picture.Apply();
            return picture;
        }

        /// <summary>
        /// All three sizes are 4:3; any value that isn't Small or Large gets Medium.
        /// </summary>
        private static Vector2 ViewSize(ScreenSize size)
        {
            switch (size)
            {
                case ScreenSize.Small: return new Vector2(400, 300);
                case ScreenSize.Large: return new Vector2(880, 660);
                default: return new Vector2(640, 480);
            }
        }

        private static string SizeLabel(ScreenSize size)
        {
            switch (size)
            {
                case ScreenSize.Small: return "S";
                case ScreenSize.Large: return "L";
                default: return "M";
            }
        }

        /// <summary>
        /// Cycles Small, Medium, Large and back to Small; any unknown value goes to Small.
        /// </summary>
        private static ScreenSize Next(ScreenSize size)
        {
            switch (size)
            {
                case ScreenSize.Medium: return ScreenSize.Large;
                case ScreenSize.Small: return ScreenSize.Medium;
                default: return ScreenSize.Small;
            }
        }

        /// <summary>
        /// Copies the game's own GUI.skin styles and changes only size, alignment and colour. It
        /// also makes the shade and speaker textures that OnDestroy frees.
        /// </summary>
        private void MakeStyles()
        {
            _boxStyle = new GUIStyle(GUI.skin.box);
            _titleStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    richText = true,
                    alignment = TextAnchor.MiddleLeft
                };
            _titleStyle.normal.textColor = Color.white;
            _hintStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
            _hintStyle.normal.textColor = Dim;
            _buttonStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 14
                };
            _centreStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    richText = true,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                };
            _centreStyle.normal.textColor = Color.white;
            _helpHeadStyle = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false
                };
            _helpHeadStyle.normal.textColor = new Color32(255, 122, 92, 255);
            _helpKeyStyle = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
            _helpKeyStyle.normal.textColor = new Color32(255, 217, 102, 255);
            _helpTextStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip
                };
            _helpTextStyle.normal.textColor = Color.white;
            _helpNoteStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.LowerLeft,
                    wordWrap = true
                };
            _helpNoteStyle.normal.textColor = Dim;
            _valueStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    alignment = TextAnchor.MiddleRight,
                    wordWrap = false
                };
            _valueStyle.normal.textColor = Color.white;
            // One pixel that GUI.DrawTexture stretches over the whole screen.
            _shade = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _shade.SetPixel(0, 0, Shade);
            _shade.Apply();
            _speakerLoud = PixelPicture(SpeakerLoud);
            _speakerQuiet = PixelPicture(SpeakerQuiet);
            _speakerOff = PixelPicture(SpeakerOff);
        }

        /// <summary>
        /// A WAD found on disk: its full path and the name shown in the menu.
        /// </summary>
        private sealed class Wad
        {
            public string Path;
            public string Name;
        }
    }
}
