/*
 * Gathers icon buttons from all mods loaded in the process into one row at the bottom right of the
 * world scene, with a tray button that opens a panel of tucked-away icons. Each mod calls Draw
 * every frame, which writes its entry into a Hashtable kept in AppDomain data and returns any
 * click waiting there. One host object, made by EnsureHost and driven through HostGUI, turns the
 * live entries into Items (Prepare: Gather, Arrange, Layout, Publish), then routes mouse events
 * and paints. In arranging mode icons are dragged between row and tray, and that order is saved as
 * JSON in the BepInEx config folder. A transparent canvas and Harmony patches keep the game from
 * reacting to clicks over the row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace OnTogetherMods.Shared
{
    // One row of small icon buttons at the bottom right of the screen that every mod shares.
    // A mod that wants a button calls Draw each frame. The entries are published in the app
    // domain, so whichever copy of this file owns the host object lays out and paints the
    // whole row. Icons can be tucked into a tray and rearranged, and that order is saved.
    internal static partial class IconBar
    {
        // Where each mod's button goes from the left edge of the strip - this decides the order
        // buttons appear in.
        public const int PhotoModeOrder = 0;
        /// <summary>
        /// Orders are compared as doubles in ByOrder, and equal orders fall back to an ordinal id
        /// comparison, so two mods sharing a value still sort the same way every frame.
        /// </summary>
        public const int EmoteSyncOrder = 10;
        public const int TeleportSpotsOrder = 20;
        public const int NameDesignerOrder = 30;
        public const int CardDesignerOrder = 32;
        public const int OutfitSlotsOrder = 35;
        public const int DeskSnapOrder = 40;
        public const int DeskSwarmOrder = 45;
        public const int BuddyUpOrder = 47;
        public const int FocusAnywhereOrder = 50;
        public const int SongPlayerOrder = 60;
        public const int TraceOverlayOrder = 70;
        public const int ChatRangeOrder = 80;
        public const int DoomTogetherOrder = 85;
        public const int CardTableOrder = 87;
        public const int QuickHideOrder = 90;
        public const int SessionManagerOrder = 95;

        // Shared through the app domain, so every mod's copy of this file finds the same row.
        // The host entry carries HostVersion, so a host built by an older copy is replaced.
        private static bool _hostFailed;
        /// <summary>
        /// Frame of this copy's last EnsureHost check. It starts at -1 so a call in frame 0 still
        /// checks. _hostFailed stops further attempts once creating the host has thrown.
        /// </summary>
        private static int _hostChecked = -1;
        /// <summary>
        /// Stored as the first element of the host entry. EnsureHost keeps a live host whose
        /// version is at least this and destroys one below it.
        /// </summary>
        private const int HostVersion = 2;
        /// <summary>
        /// These keys name AppDomain data slots that every copy of this class in the process reads
        /// and writes, so changing one string splits the copies apart.
        /// </summary>
        private const string RectKey = "OnTogetherMods.IconBar.Rect";
        private const string TableKey = "OnTogetherMods.IconBar.Icons";
        private const string HiddenKey = "OnTogetherMods.IconBar.HiddenUntil";
        private const string EntriesKey = "OnTogetherMods.IconBar.Entries";
        private const string HostKey = "OnTogetherMods.IconBar.Host";
        private const string AreasKey = "OnTogetherMods.IconBar.Areas";
        /// <summary>
        /// Set by Patch before it patches anything, so the Harmony patches are applied at most once
        /// per process, whichever copy gets there first.
        /// </summary>
        private const string PatchedKey = "OnTogetherMods.IconBar.Patched2";

        // Each entry is object[4]: the numbers, the pixels, the name and the hint. The numbers
        // are double[5]: order, state, keyCode, frame, and the click waiting to be read (0 none,
        // 1 left, 2 right).
        private const int EntryNumbers = 0;
        private const int EntryPixels = 1;
        private const int EntryName = 2;
        private const int EntryHint = 3;
        /// <summary>
        /// EntrySize is the array length Entry creates, and also the shortest existing entry that
        /// Entry and Gather accept.
        /// </summary>
        private const int EntrySize = 4;
        /// <summary>
        /// Indexes into an entry's double[] numbers. NumSize is the length Entry allocates and the
        /// minimum length Gather accepts.
        /// </summary>
        private const int NumOrder = 0;
        private const int NumState = 1;
        private const int NumKey = 2;
        private const int NumFrame = 3;
        private const int NumClick = 4;
        private const int NumSize = 5;

        /// <summary>
        /// Published in the slot table at TrayOrder so other copies can see the tray button's
        /// place. Publish never removes it as stale.
        /// </summary>
        private const string TrayId = "~IconTray";
        private const double TrayOrder = 1000d;
        /// <summary>
        /// Combined with BepInEx's config folder in SavePath.
        /// </summary>
        private const string SaveFile = "IconRow.json";
        /// <summary>
        /// Build index of the active scene in which Prepare shows the row. In any other scene the
        /// row is closed and the click blocker is switched off.
        /// </summary>
        private const int WorldScene = 2;
        /// <summary>
        /// GUI.depth for the host's GUI pass. Lower depth values are drawn above GUI from scripts
        /// with higher depth.
        /// </summary>
        private const int HostDepth = -150;
        /// <summary>
        /// Widest the tray grid gets. While arranging, the tray always uses exactly this many
        /// columns.
        /// </summary>
        private const int TrayColumns = 5;

        private static bool _loaded;
        /// <summary>
        /// _dirty makes Prepare rebuild the layout. It is set at the start of each frame and by any
        /// input that changes state, so a frame can rebuild more than once.
        /// </summary>
        private static bool _dirty;
        private static bool _inWorld;
        private static bool _shown;
        /// <summary>
        /// Metrics from Measure, recomputed on every rebuild so sizes follow the current screen
        /// height.
        /// </summary>
        private static Metrics _m;
        private static Rect _rowRect;
        private static Rect _rowBox;
        private static Rect _trayButton;
        private static bool _trayShown;
        private static TrayLayout _tray;
        private static Rect _emptyRect;
        private static Rect _hintRect;
        private static Rect _arrangeButton;
        private static Rect _resetButton;
        private static Rect _doneButton;
        private static bool _trayOpen;
        private static bool _arranging;
        /// <summary>
        /// _pressed, _pressedItem and _pressedButton record a press that MouseUp confirms only if
        /// the release lands on the same target and item with the same button. Dragging off a
        /// button therefore cancels its click.
        /// </summary>
        private static Target _pressed;
        private static Item _pressedItem;
        private static int _pressedButton;
        /// <summary>
        /// _held is the icon picked up with a left press while arranging. It becomes a drag only
        /// once the mouse moves past a threshold. _grab is the offset from the icon's corner to the
        /// mouse, so the dragged copy stays under the cursor where it was grabbed.
        /// </summary>
        private static Item _held;
        private static bool _dragging;
        private static Vector2 _pressedAt;
        private static Vector2 _grab;
        /// <summary>
        /// Current drop target while dragging. When _dropIndex is -1 the mouse is over neither the
        /// row nor the tray, and releasing there moves nothing.
        /// </summary>
        private static bool _dropInTray;
        /// <summary>
        /// Where the row would start and how many icons it would hold, and how the tray would be
        /// laid out, if the held icon were dropped into each. FindDrop works from these so drop
        /// positions match where icons will end up.
        /// </summary>
        private static float _rowLeftWith;
        private static int _rowCountWith;
        private static TrayLayout _trayWith;
        private static int _trayCountWithout;
        /// <summary>
        /// The blocker canvas and its two invisible areas, which cover the row and the tray.
        /// UpdateBlocker creates them the first time they are needed.
        /// </summary>
        private static GameObject _blocker;
        private static RectTransform _rowArea;
        private static RectTransform _trayArea;
        /// <summary>
        /// Rounded backgrounds built by BuildStyles for the current screen height. They are
        /// destroyed and rebuilt when that height changes.
        /// </summary>
        private static Texture2D _buttonTexture;
        private static Texture2D _hoverTexture;
        private static Texture2D _openTexture;
        private static Texture2D _panelTexture;
        private static Texture2D _slotTexture;
        private static Texture2D _dotTexture;
        private static GUIStyle _buttonStyle;
        private static GUIStyle _textButtonStyle;
        private static GUIStyle _labelStyle;
        private static GUIStyle _tipStyle;
        /// <summary>
        /// Screen height the styles and textures were last built for. A different height makes
        /// BuildStyles rebuild everything.
        /// </summary>
        private static int _builtFor;
        /// <summary>
        /// Last frame Prepare saw. Starting at -1 makes the first Prepare always run its per-frame
        /// checks.
        /// </summary>
        private static int _frame = -1;
        private static int _dropIndex = -1;
        /// <summary>
        /// Row and tray order as loaded from and saved to the file. These lists can hold ids of
        /// mods that aren't running now, and KeepMissing keeps those ids in place.
        /// </summary>
        private static List<string> _savedRow = new List<string>();
        private static List<string> _savedTray = new List<string>();

        /// <summary>
        /// One Item per id ever seen, reused across frames so Slot, Tucked and Rect carry over
        /// between rebuilds. Nothing here removes an item.
        /// </summary>
        private static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        /// <summary>
        /// Items whose entries were drawn within the last two frames, filled by Gather.
        /// </summary>
        private static readonly List<Item> Live = new List<Item>();
        /// <summary>
        /// Slots published by other copies of this class that aren't live here. They have no entry,
        /// so they are neither painted nor clickable in this copy.
        /// </summary>
        private static readonly List<Item> Older = new List<Item>();
        private static readonly List<Item> Unlisted = new List<Item>();
        /// <summary>
        /// Live row icons and Older slots together, sorted by Slot. This is the order Layout places
        /// buttons in.
        /// </summary>
        private static readonly List<Item> Row = new List<Item>();
        private static readonly List<Item> Tray = new List<Item>();
        /// <summary>
        /// The saved order cut down to live ids. Unlisted live icons are added to RowIds by
        /// ByOrder.
        /// </summary>
        private static readonly List<string> RowIds = new List<string>();
        private static readonly List<string> TrayIds = new List<string>();
        /// <summary>
        /// Copies of RowIds and TrayIds with the held icon moved to its drop position. The preview
        /// shows while dragging without touching the committed order.
        /// </summary>
        private static readonly List<string> ShownRow = new List<string>();
        private static readonly List<string> ShownTray = new List<string>();
        /// <summary>
        /// Reused scratch lists: Slots holds sorted slot values in Arrange, and Stale holds keys
        /// collected in Publish for removal.
        /// </summary>
        private static readonly List<double> Slots = new List<double>();
        private static readonly List<object> Stale = new List<object>();
        /// <summary>
        /// Frame number followed by x, y, width and height for each area that takes clicks,
        /// published under AreasKey.
        /// </summary>
        private static readonly List<double> Areas = new List<double>();
        /// <summary>
        /// Keyed by the array object itself, since string[] compares by reference. Only the same
        /// array instance finds its cached textures.
        /// </summary>
        private static readonly Dictionary<string[], Texture2D[]> Icons = new Dictionary<string[], Texture2D[]>();

        /// <summary>
        /// Order first, then ordinal id, giving a total order for sorting new icons into place.
        /// </summary>
        private static readonly Comparison<Item> ByOrder = (a, b) =>
            a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Id, b.Id);
        /// <summary>
        /// Same tie rule as ByOrder, applied to the slot each item takes in the merged row.
        /// </summary>
        private static readonly Comparison<Item> BySlot = (a, b) =>
            a.Slot != b.Slot ? a.Slot.CompareTo(b.Slot) : string.CompareOrdinal(a.Id, b.Id);

        /// <summary>
        /// Art for the tray button, in the same 16 by 16 palette-letter form that mods pass to
        /// Draw.
        /// </summary>
        private static readonly string[] TrayPixels = new string[]
        {
            "......KKKK......",
            "..KK.KWWWGK.KK..",
            ".KWGKKWGGGKKWgK.",
            ".KGGGGGGGGGGGgK.",
            "..KWGGGGGGGGgK..",
            ".KKWGGGGGGGGgKK.",
            "KWWGGGGKKGGGGGgK",
            "KWGGGGK..KGGGGgK",
            "KWGGGGK..KGGGGgK",
            "KGGGGGGKKGGGGggK",
            ".KKGGGGGGGGGgKK.",
            "..KGGGGGGGGGgK..",
            ".KGGGGGGGGGGggK.",
            ".KGgKKGGGgKKggK.",
            "..KK.KggggK.KK..",
            "......KKKK......",
        };

        /// <summary>
        /// Shared GUIContent objects, so CalcSize during layout and Draw during painting work on
        /// the same text.
        /// </summary>
        private static readonly GUIContent ArrangeText = new GUIContent("Arrange icons");
        private static readonly GUIContent ResetText = new GUIContent("Reset");
        private static readonly GUIContent DoneText = new GUIContent("Done");
        private static readonly GUIContent EmptyText = new GUIContent("Nothing tucked away yet");
        private static readonly GUIContent DropText = new GUIContent("Drop icons here to tuck them away");
        private static readonly GUIContent HintText = new GUIContent("Drag icons to move them.\nClick one to tuck it away or put it back.");

        /// <summary>
        /// Letters used in icon art, each mapped to a colour. Any other character, including '.',
        /// becomes a fully transparent pixel in IconTextures.
        /// </summary>
        private static readonly Dictionary<char, Color32> Palette = new Dictionary<char, Color32>
        {
            { 'K', new Color32(42, 36, 51, 255) },
            { 'W', new Color32(247, 243, 234, 255) },
            { 'G', new Color32(201, 198, 207, 255) },
            { 'g', new Color32(143, 138, 153, 255) },
            { 'D', new Color32(87, 82, 95, 255) },
            { 'B', new Color32(168, 107, 60, 255) },
            { 'b', new Color32(217, 160, 102, 255) },
            { 'd', new Color32(110, 67, 37, 255) },
            { 'R', new Color32(224, 90, 90, 255) },
            { 'r', new Color32(168, 58, 70, 255) },
            { 'p', new Color32(246, 165, 165, 255) },
            { 'Y', new Color32(245, 208, 97, 255) },
            { 'y', new Color32(201, 150, 50, 255) },
            { 'O', new Color32(232, 146, 74, 255) },
            { 'L', new Color32(159, 214, 245, 255) },
            { 'U', new Color32(74, 143, 217, 255) },
            { 'u', new Color32(47, 90, 158, 255) },
            { 'N', new Color32(116, 192, 105, 255) },
            { 'n', new Color32(63, 138, 74, 255) },
            { 'P', new Color32(246, 207, 174, 255) },
            { 'V', new Color32(154, 114, 214, 255) },
            { 'v', new Color32(105, 72, 160, 255) },
            { 'S', new Color32(233, 139, 181, 255) },
            { 'H', new Color32(60, 48, 56, 255) },
        };

        /// <summary>
        /// Fill and edge colours for RoundedBox textures: normal, hovered and open or pressed
        /// buttons, the tray panel, the slot outline used while arranging and dragging, and the
        /// On-state dot.
        /// </summary>
        private static readonly Color32 ButtonFill = new Color32(28, 26, 34, 200);
        private static readonly Color32 ButtonEdge = new Color32(255, 255, 255, 30);
        private static readonly Color32 HoverFill = new Color32(48, 45, 58, 225);
        private static readonly Color32 HoverEdge = new Color32(255, 255, 255, 80);
        private static readonly Color32 OpenFill = new Color32(70, 64, 88, 235);
        private static readonly Color32 OpenEdge = new Color32(255, 255, 255, 150);
        private static readonly Color32 PanelFill = new Color32(36, 34, 45, 235);
        private static readonly Color32 PanelEdge = new Color32(255, 255, 255, 60);
        private static readonly Color32 SlotFill = new Color32(255, 255, 255, 16);
        private static readonly Color32 SlotEdge = new Color32(255, 255, 255, 110);
        private static readonly Color32 DotFill = new Color32(140, 220, 120, 255);
        private static readonly Color32 DotEdge = new Color32(20, 40, 20, 255);

        /// <summary>
        /// Must be called every frame to keep the icon on the row, because Gather leaves out
        /// entries stamped more than two frames ago and drops their clicks. It writes the mod's
        /// current data into its shared entry, then hands back and clears the waiting click, so
        /// each click is returned once. Example: after a right click the host stores 2, this call
        /// returns Click.Right and resets it to 0, and the next call returns Click.None.
        /// </summary>
        public static Click Draw(string id, int order, string[] pixels, State state, string name, KeyCode key, string hint = null)
        {
            // Called before the entry is touched, so the first mod to draw also creates the host
            // if none exists.
            EnsureHost();
            object[] entry = Entry(id);
            double[] numbers = (double[])entry[EntryNumbers];
            numbers[NumOrder] = order;
            numbers[NumState] = (int)state;
            numbers[NumKey] = (int)key;
            // This frame stamp is what Gather and its two-frame window check for liveness.
            numbers[NumFrame] = Time.frameCount;
            entry[EntryPixels] = pixels;
            entry[EntryName] = name;
            entry[EntryHint] = hint;
            // Reads the click before this call clears it. Only the host's MouseUp writes 1 or 2
            // here.
            double click = numbers[NumClick];
            if (click == 0d)
            {
                return Click.None;
            }
            numbers[NumClick] = 0d;
            return click == 1d ? Click.Left : Click.Right;
        }

        public static void HideRow()
        {
            // The stored frame is the next one, so the row stays hidden for this frame and the
            // next. Callers must repeat the call to keep it hidden.
            AppDomain.CurrentDomain.SetData(HiddenKey, Time.frameCount + 1);
        }

        private static bool RowHidden
        {
            get
            {
                object hiddenUntil = AppDomain.CurrentDomain.GetData(HiddenKey);
                // The pattern match fails when the slot is empty or holds anything but an int, so
                // by default the row shows.
                return hiddenUntil is int until && Time.frameCount <= until;
            }
        }

        /// <summary>
        /// Example: KeyCode.F5 gives " (F5)", and KeyCode.None gives an empty string, for appending
        /// to a name.
        /// </summary>
        public static string KeyText(KeyCode key)
        {
            return key != KeyCode.None ? string.Format(" ({0})", key) : "";
        }

        /// <summary>
        /// Answers from the data the host last published rather than from this copy's fields, so
        /// any copy can ask about the live row. The row rectangle counts only if its shown flag at
        /// index 5 is set and its frame at index 4 is within two frames. The areas array counts
        /// when its frame at index 0 is that recent, and each following group of four values is
        /// then tested as a rectangle.
        /// </summary>
        public static bool MouseOver
        {
            get
            {
                Vector3 position = Input.mousePosition;
                // Input.mousePosition has its origin at the bottom left. Flipping y matches the
                // top-left GUI coordinates the rectangles were published in.
                Vector2 mouse = new Vector2(position.x, Screen.height - position.y);
                AppDomain domain = AppDomain.CurrentDomain;
                int frame = Time.frameCount;
                double[] rect = domain.GetData(RectKey) as double[];
                if (rect != null && rect.Length >= 6 && rect[5] >= 0.5 && frame - rect[4] <= 2d && Inside(rect, 0, mouse))
                {
                    return true;
                }
                double[] areas = domain.GetData(AreasKey) as double[];
                if (areas != null && areas.Length >= 1 && frame - areas[0] <= 2d)
                {
                    // The i + 3 bound skips a trailing group of fewer than four values.
                    for (int i = 1; i + 3 < areas.Length; i += 4)
                    {
                        if (Inside(areas, i, mouse))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Half-open test: the left and top edges are inside, the right and bottom edges are not.
        /// r[i..i+3] is x, y, width and height.
        /// </summary>
        private static bool Inside(double[] r, int i, Vector2 point)
        {
            return point.x >= r[i] && point.x < r[i] + r[i + 2] && point.y >= r[i + 1] && point.y < r[i + 1] + r[i + 3];
        }

        /// <summary>
        /// Returns this id's entry from the shared table, replacing one that is missing or too
        /// short with a fresh entry. A fresh entry's numbers are all zero, meaning no waiting click
        /// and frame 0.
        /// </summary>
        private static object[] Entry(string id)
        {
            Hashtable table = Table(EntriesKey);
            object[] entry = table[id] as object[];
            if (entry != null && entry.Length >= EntrySize)
            {
                double[] numbers = entry[EntryNumbers] as double[];
                if (numbers != null && numbers.Length >= NumSize)
                {
                    return entry;
                }
            }
            entry = new object[EntrySize];
            entry[EntryNumbers] = new double[NumSize];
            table[id] = entry;
            return entry;
        }

        /// <summary>
        /// Returns the Hashtable stored under key, creating and storing an empty one the first
        /// time. Only framework types such as Hashtable, object[] and double[] are stored in
        /// AppDomain data, and every copy can cast those whichever assembly it lives in.
        /// </summary>
        internal static Hashtable Table(string key)
        {
            Hashtable table = AppDomain.CurrentDomain.GetData(key) as Hashtable;
            if (table == null)
            {
                table = new Hashtable();
                AppDomain.CurrentDomain.SetData(key, table);
            }
            return table;
        }

        /// <summary>
        /// Runs at most once per frame in each copy. A host whose GameObject is alive and whose
        /// version is at least HostVersion is kept. Otherwise any old object is destroyed and a new
        /// persistent one with IconBarHost is made, recorded as [HostVersion, object] under
        /// HostKey. A destroyed host compares equal to null, so it is replaced without another
        /// Destroy call.
        /// </summary>
        private static void EnsureHost()
        {
            int frame = Time.frameCount;
            if (_hostChecked == frame || _hostFailed)
            {
                return;
            }
            _hostChecked = frame;
            AppDomain domain = AppDomain.CurrentDomain;
            // A host built by an older copy of this file is replaced rather than left to draw
            // beside this one.
            object[] host = domain.GetData(HostKey) as object[];
            if (host != null && host.Length >= 2)
            {
                GameObject old = host[1] as GameObject;
                if (old != null)
                {
                    // An equal or newer version wins, so copies built with an older HostVersion
                    // defer to the newer host rather than fighting over it.
                    if (host[0] is int version && version >= HostVersion)
                    {
                        return;
                    }
                    UnityEngine.Object.Destroy(old);
                }
            }
            GameObject created = null;
            try
            {
                created = new GameObject("OnTogetherMods IconBar");
                // Keeps the host across scene loads, so the row comes back when the world scene is
                // entered again.
                UnityEngine.Object.DontDestroyOnLoad(created);
                created.AddComponent<IconBarHost>();
                domain.SetData(HostKey, new object[] { HostVersion, created });
            }
            catch (Exception e)
            {
                // After a failure this copy never retries for the rest of the session.
                _hostFailed = true;
                if (created != null)
                {
                    UnityEngine.Object.Destroy(created);
                }
                UnityEngine.Debug.LogError(string.Format("[OnTogetherMods] Couldn't set up the icon row: {0}", e));
            }
        }

        /// <summary>
        /// Entry point from the host component for every GUI event. A host object that is no longer
        /// the one recorded under HostKey destroys itself, so only the current host draws. The
        /// method takes a passive control id to own mouse presses through hotControl, refreshes
        /// state through Prepare, and then routes the event.
        /// </summary>
        internal static void HostGUI(GameObject self)
        {
            object[] host = AppDomain.CurrentDomain.GetData(HostKey) as object[];
            if (host == null || host.Length < 2 || host[1] != (object)self)
            {
                UnityEngine.Object.Destroy(self);
                return;
            }
            GUI.depth = HostDepth;
            // Requested on every event before any branching, so the id stays the same between the
            // press, drag and release events.
            int control = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            Matrix4x4 matrix = GUI.matrix;
            // Draws in plain screen pixels whatever scaling other scripts left in GUI.matrix. The
            // finally block restores it.
            GUI.matrix = Matrix4x4.identity;
            try
            {
                Prepare();
                if (!_shown)
                {
                    // Releases a press this control still holds when the row disappears, so the
                    // mouse isn't left captured.
                    if (GUIUtility.hotControl == control)
                    {
                        GUIUtility.hotControl = 0;
                    }
                    return;
                }
                switch (e.GetTypeForControl(control))
                {
                    case EventType.MouseDown:
                        MouseDown(control, e);
                        break;
                    case EventType.MouseDrag:
                        // Drag and release are handled only while this control holds the press
                        // that MouseDown captured.
                        if (GUIUtility.hotControl == control)
                        {
                            Drag(e.mousePosition);
                            e.Use();
                        }
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == control)
                        {
                            // The press is released and the event used before MouseUp acts, so the
                            // release reaches no other control.
                            GUIUtility.hotControl = 0;
                            e.Use();
                            MouseUp(e);
                        }
                        break;
                    case EventType.Repaint:
                        Paint(control, e.mousePosition);
                        break;
                }
            }
            finally
            {
                GUI.matrix = matrix;
            }
        }

        /// <summary>
        /// Clears any open tray, arranging mode, drag or press when the host object goes away.
        /// </summary>
        internal static void HostDestroyed()
        {
            Close();
        }

        /// <summary>
        /// Once per frame it works out whether the row shows: only in WorldScene, with
        /// PanelStack.Hidden false, not hidden by HideRow, and with TaskManager's lock state None
        /// or Sitting. Whenever _dirty is set it then rebuilds in order: load once, measure,
        /// styles, gather, arrange, layout, publish, blocker. Arrange needs Live from Gather,
        /// Layout needs Row and Tray, and Publish and the blocker need Layout's rectangles.
        /// </summary>
        private static void Prepare()
        {
            int frame = Time.frameCount;
            if (_frame != frame)
            {
                _frame = frame;
                _dirty = true;
                _inWorld = SceneManager.GetActiveScene().buildIndex == WorldScene;
                _shown = false;
                if (_inWorld && !PanelStack.Hidden && !RowHidden)
                {
                    TaskManager tasks = MonoSingleton<TaskManager>.I;
                    _shown = tasks != null && (tasks.LockState == LockState.None || tasks.LockState == LockState.Sitting);
                }
            }
            if (!_dirty)
            {
                return;
            }
            _dirty = false;
            // Outside the world scene nothing is gathered or published, so MouseOver turns false
            // once the last published data is more than two frames old.
            if (!_inWorld)
            {
                Close();
                UpdateBlocker(false);
                return;
            }
            if (!_loaded)
            {
                Load();
            }
            _m = Measure();
            BuildStyles(_m);
            Gather(frame);
            // With no live icons the row is hidden, since otherwise the tray button would still
            // draw alone.
            if (Live.Count == 0)
            {
                _shown = false;
            }
            if (!_shown)
            {
                Close();
            }
            Arrange();
            Layout();
            // Publish is skipped with no live icons, so the published rectangle and areas age out
            // within two frames.
            if (Live.Count > 0)
            {
                Publish(frame);
            }
            UpdateBlocker(_shown);
        }

        /// <summary>
        /// Clears only temporary UI state. The saved order is untouched.
        /// </summary>
        private static void Close()
        {
            _trayOpen = false;
            _arranging = false;
            _held = null;
            _dragging = false;
            _dropIndex = -1;
            _pressed = Target.None;
            _pressedItem = null;
        }

        // Entries drawn in the last couple of frames are live; a click left on a stale one is
        // dropped. Slots published by older copies of this file keep their place in the row.
        private static void Gather(int frame)
        {
            Live.Clear();
            Older.Clear();
            // Entries with a non-string key, a wrong type or a short array are skipped. Entry
            // replaces them the next time their mod draws.
            foreach (DictionaryEntry pair in Table(EntriesKey))
            {
                string id = pair.Key as string;
                if (id == null)
                {
                    continue;
                }
                object[] entry = pair.Value as object[];
                if (entry == null || entry.Length < EntrySize)
                {
                    continue;
                }
                double[] numbers = entry[EntryNumbers] as double[];
                if (numbers == null || numbers.Length < NumSize)
                {
                    continue;
                }
                // Example: in frame 100, an entry stamped 98 is live and one stamped 97 is not. A
                // click waiting on the stale one is cleared so it doesn't fire when that mod draws
                // again.
                if (frame - numbers[NumFrame] > 2d)
                {
                    numbers[NumClick] = 0d;
                }
                else
                {
                    Item item = ItemFor(id);
                    item.Entry = entry;
                    item.Numbers = numbers;
                    item.Order = numbers[NumOrder];
                    Live.Add(item);
                }
            }
            // Reads other copies' slots: arrays exactly two long, fresh within two frames, for ids
            // not already live here. Put writes three values, so this copy's own slots never pass
            // the length test.
            foreach (DictionaryEntry pair in Table(TableKey))
            {
                string id = pair.Key as string;
                if (id == null)
                {
                    continue;
                }
                double[] slot = pair.Value as double[];
                if (slot != null && slot.Length == 2 && frame - slot[1] <= 2d && Find(Live, id) == null)
                {
                    Item item = ItemFor(id);
                    item.Entry = null;
                    item.Numbers = null;
                    item.Order = slot[0];
                    // For these the slot equals the published value and the item is never tucked,
                    // so it keeps the place its own copy gave it.
                    item.Slot = slot[0];
                    item.Tucked = false;
                    Older.Add(item);
                }
            }
        }

        /// <summary>
        /// Creates and registers an Item the first time an id is seen, otherwise returns the
        /// existing one.
        /// </summary>
        private static Item ItemFor(string id)
        {
            Item item;
            if (!Items.TryGetValue(id, out item))
            {
                item = new Item { Id = id };
                Items[id] = item;
            }
            return item;
        }

        /// <summary>
        /// Linear search by id that returns null when the id is absent. Arrange also uses the null
        /// result to test whether an id is live.
        /// </summary>
        private static Item Find(List<Item> items, string id)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Id == id)
                {
                    return items[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds TrayIds and then RowIds from the saved order, keeping only live ids and dropping
        /// duplicates. When an id is in both saved lists, the tray wins. Live icons in neither list
        /// are inserted into the row by ByOrder. Example: saved row [B, D] with live A (order 5), B
        /// (10), C (15) and D (20) gives [A, B, C, D], because A sorts before B and C before D.
        /// </summary>
        private static void Arrange()
        {
            TrayIds.Clear();
            RowIds.Clear();
            foreach (string id in _savedTray)
            {
                if (Find(Live, id) != null && !TrayIds.Contains(id))
                {
                    TrayIds.Add(id);
                }
            }
            foreach (string id in _savedRow)
            {
                if (Find(Live, id) != null && !TrayIds.Contains(id) && !RowIds.Contains(id))
                {
                    RowIds.Add(id);
                }
            }
            Unlisted.Clear();
            foreach (Item item in Live)
            {
                if (!RowIds.Contains(item.Id) && !TrayIds.Contains(item.Id))
                {
                    Unlisted.Add(item);
                }
            }
            Unlisted.Sort(ByOrder);
            foreach (Item item in Unlisted)
            {
                InsertInPlace(RowIds, item);
            }
            ShownRow.Clear();
            ShownRow.AddRange(RowIds);
            ShownTray.Clear();
            ShownTray.AddRange(TrayIds);
            // While dragging to a valid drop, only the shown lists change. RowIds and TrayIds keep
            // the committed order that Move and Toggle start from.
            if (_held != null && _dragging && _dropIndex >= 0 && Find(Live, _held.Id) != null)
            {
                ShownRow.Remove(_held.Id);
                ShownTray.Remove(_held.Id);
                List<string> target = _dropInTray ? ShownTray : ShownRow;
                target.Insert(Mathf.Clamp(_dropIndex, 0, target.Count), _held.Id);
            }
            // The row's icons take the row's own slots in their shown order, so they sort
            // among the older copies' icons without moving those.
            Slots.Clear();
            // Example: shown row [C, A] with orders 15 and 5 gets the sorted slots [5, 15], so C
            // takes 5 and A takes 15. A slot not above the previous one is raised to the previous
            // one plus 0.001, keeping slots strictly increasing when orders are equal.
            foreach (string id in ShownRow)
            {
                Slots.Add(Find(Live, id).Order);
            }
            Slots.Sort();
            Row.Clear();
            for (int i = 0; i < ShownRow.Count; i++)
            {
                Item item = Find(Live, ShownRow[i]);
                double slot = Slots[i];
                if (i > 0 && slot <= Row[i - 1].Slot)
                {
                    slot = Row[i - 1].Slot + 0.001;
                }
                item.Slot = slot;
                item.Tucked = false;
                Row.Add(item);
            }
            // Other copies' slots join the row, and the sort by Slot interleaves them. Equal slots
            // fall back to id.
            Row.AddRange(Older);
            Row.Sort(BySlot);
            Tray.Clear();
            foreach (string id in ShownTray)
            {
                // The tray keeps the shown order exactly. Tray icons have no slots and aren't
                // published.
                Item item = Find(Live, id);
                item.Tucked = true;
                Tray.Add(item);
            }
        }

        /// <summary>
        /// Inserts before the first listed icon that sorts after the item, or appends when none
        /// does. Ids that aren't live are skipped in the comparison.
        /// </summary>
        private static void InsertInPlace(List<string> ids, Item item)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                Item other = Find(Live, ids[i]);
                if (other != null && ByOrder(item, other) < 0)
                {
                    ids.Insert(i, item.Id);
                    return;
                }
            }
            ids.Add(item.Id);
        }

        /// <summary>
        /// Places the row leftward from the bottom-right margin with the tray button in the last
        /// slot, so the row grows to the left as icons are added. Example at 1080 pixels high:
        /// Button 40, Gap 6 and Margin 20. Three icons make four buttons, 4*40 + 3*6 = 178 wide, so
        /// the row starts at Screen.width - 198.
        /// </summary>
        private static void Layout()
        {
            Metrics m = _m;
            int buttons = Row.Count + 1;
            int width = buttons * m.Button + (buttons - 1) * m.Gap;
            float left = Screen.width - m.Margin - width;
            float top = Screen.height - m.Margin - m.Button;
            _rowRect = new Rect(left, top, width, m.Button);
            for (int i = 0; i < Row.Count; i++)
            {
                Row[i].Rect = new Rect(left + i * (m.Button + m.Gap), top, m.Button, m.Button);
            }
            _trayButton = new Rect(left + Row.Count * (m.Button + m.Gap), top, m.Button, m.Button);
            // Padding for _rowBox, the outline painted and clickable while arranging: half a gap,
            // but at least 2 pixels. A gap of 6 gives 3.
            float pad = Mathf.Max(2, Mathf.RoundToInt(m.Gap / 2f));
            _rowBox = new Rect(_rowRect.x - pad, _rowRect.y - pad, _rowRect.width + 2f * pad, _rowRect.height + 2f * pad);
            _trayShown = _shown && (_trayOpen || _arranging);
            if (_trayShown)
            {
                _tray = LayoutTray(Tray.Count);
                for (int i = 0; i < Tray.Count; i++)
                {
                    // Fills left to right, then top to bottom. With 5 columns the seventh icon
                    // (index 6) sits at column 1 of row 1.
                    Tray[i].Rect = new Rect(
                        _tray.Grid.x + i % _tray.Columns * (m.Button + m.Gap),
                        _tray.Grid.y + i / _tray.Columns * (m.Button + m.Gap),
                        m.Button, m.Button);
                }
                LayoutTrayText();
            }
            if (_held != null)
            {
                // Where the row and tray would sit with the held icon dropped into them.
                bool inRow = !_held.Tucked;
                // The held icon is taken out of whichever side it is on and added to the side
                // being tested. Dragging a row icon keeps the row count, and dragging a tray icon
                // adds one to it.
                _rowCountWith = Row.Count - (inRow ? 1 : 0) + 1;
                int buttonsWith = _rowCountWith + 1;
                _rowLeftWith = Screen.width - m.Margin - (buttonsWith * m.Button + (buttonsWith - 1) * m.Gap);
                _trayCountWithout = Tray.Count - (inRow ? 0 : 1);
                _trayWith = LayoutTray(_trayCountWithout + 1);
            }
        }

        /// <summary>
        /// Sizes the panel for a given number of icons and lines its right edge up with the tray
        /// button's right edge, one gap above the row. Outside arranging the grid is as wide as the
        /// icons, up to five, and an empty tray has no grid rows. While arranging it always has
        /// five columns and at least one row to drop into. Example: 7 icons outside arranging give
        /// 5 columns and (7 + 4) / 5 = 2 rows.
        /// </summary>
        private static TrayLayout LayoutTray(int icons)
        {
            Metrics m = _m;
            int columns = _arranging ? TrayColumns : Mathf.Clamp(icons, 1, TrayColumns);
            int rows = (icons + columns - 1) / columns;
            if (_arranging)
            {
                rows = Mathf.Max(1, rows);
            }
            float gridWidth = columns * m.Button + (columns - 1) * m.Gap;
            float gridHeight = rows > 0 ? rows * m.Button + (rows - 1) * m.Gap : 0;
            Vector2 text = TrayTextSize(icons);
            float inner = Mathf.Ceil(Mathf.Max(gridWidth, text.x));
            float width = inner + 2 * m.Gap;
            // The gap between grid and text is added only when the grid has height.
            float height = Mathf.Ceil(gridHeight + (gridHeight > 0f ? m.Gap : 0) + text.y + 2 * m.Gap);
            Rect box = new Rect(_trayButton.xMax - width, _rowRect.y - m.Gap - height, width, height);
            return new TrayLayout
            {
                Box = box,
                Grid = new Vector2(box.x + m.Gap + Mathf.Floor((inner - gridWidth) / 2f), box.y + m.Gap),
                Columns = columns,
                GridHeight = gridHeight,
            };
        }

        /// <summary>
        /// Size of the text block under the grid. While arranging it is the hint above Reset and
        /// Done, with three gaps between the buttons, widened to fit the drop message when the tray
        /// is empty. Otherwise it is the Arrange button, with the empty message above it when there
        /// are no icons. It uses the GUIStyles, so BuildStyles must already have run.
        /// </summary>
        private static Vector2 TrayTextSize(int icons)
        {
            Metrics m = _m;
            if (_arranging)
            {
                Vector2 hint = _labelStyle.CalcSize(HintText);
                Vector2 reset = _textButtonStyle.CalcSize(ResetText);
                Vector2 done = _textButtonStyle.CalcSize(DoneText);
                float buttonHeight = Mathf.Max(reset.y, done.y);
                float drop = icons == 0 ? _labelStyle.CalcSize(DropText).x : 0f;
                return new Vector2(Mathf.Max(hint.x, reset.x + 3 * m.Gap + done.x, drop), hint.y + m.Gap + buttonHeight);
            }
            Vector2 arrange = _textButtonStyle.CalcSize(ArrangeText);
            if (icons == 0)
            {
                Vector2 empty = _labelStyle.CalcSize(EmptyText);
                return new Vector2(Mathf.Max(arrange.x, empty.x), empty.y + m.Gap + arrange.y);
            }
            return arrange;
        }

        /// <summary>
        /// Places the text rectangles that TrayTextSize measured. All of them are zeroed first, so
        /// HitTest and Paint ignore the ones the current mode doesn't use.
        /// </summary>
        private static void LayoutTrayText()
        {
            Metrics m = _m;
            Rect box = _tray.Box;
            float left = box.x + m.Gap;
            float width = box.width - 2 * m.Gap;
            float top = _tray.Grid.y + (_tray.GridHeight > 0f ? _tray.GridHeight + m.Gap : 0f);
            _emptyRect = default(Rect);
            _hintRect = default(Rect);
            _arrangeButton = default(Rect);
            _resetButton = default(Rect);
            _doneButton = default(Rect);
            if (_arranging)
            {
                if (Tray.Count == 0)
                {
                    // While arranging an empty tray, the drop message fills the single empty grid
                    // row.
                    _emptyRect = new Rect(left, _tray.Grid.y, width, _tray.GridHeight);
                }
                Vector2 hint = _labelStyle.CalcSize(HintText);
                _hintRect = new Rect(left, top, width, hint.y);
                top += hint.y + m.Gap;
                Vector2 reset = _textButtonStyle.CalcSize(ResetText);
                Vector2 done = _textButtonStyle.CalcSize(DoneText);
                _resetButton = new Rect(left, top, reset.x, reset.y);
                // Reset sits at the left and Done at the right edge, matching the three-gap
                // spacing TrayTextSize reserves.
                _doneButton = new Rect(box.xMax - m.Gap - done.x, top, done.x, done.y);
                return;
            }
            if (Tray.Count == 0)
            {
                Vector2 empty = _labelStyle.CalcSize(EmptyText);
                _emptyRect = new Rect(left, top, width, empty.y);
                top += empty.y + m.Gap;
            }
            Vector2 arrange = _textButtonStyle.CalcSize(ArrangeText);
            // Right-aligned under the grid or under the empty message.
            _arrangeButton = new Rect(box.xMax - m.Gap - arrange.x, top, arrange.x, arrange.y);
        }

        // Publishes this row's slots, its rectangle and the areas that take clicks, for
        // MouseOver and for other copies of this file.
        private static void Publish(int frame)
        {
            // Runs only on rebuilds, but each frame has at least one because Prepare sets _dirty
            // at every frame start. The published frame stamps therefore stay inside the two-frame
            // window.
            AppDomain domain = AppDomain.CurrentDomain;
            Hashtable table = Table(TableKey);
            foreach (Item item in Row)
            {
                if (item.Entry != null)
                {
                    // Only this copy's own icons in the row are published. Tucked icons and other
                    // copies' slots are not.
                    Put(table, item.Id, item.Slot, frame);
                }
            }
            Put(table, TrayId, TrayOrder, frame);
            Stale.Clear();
            // Removes this copy's slot rows (three or more values) whose id isn't an icon of its
            // own in the row, for example one now tucked in the tray. Two-value rows from other
            // copies are left alone. Keys are collected first because a Hashtable can't change
            // while it is enumerated.
            foreach (DictionaryEntry pair in table)
            {
                double[] slot = pair.Value as double[];
                if (slot == null || slot.Length < 3)
                {
                    continue;
                }
                string id = pair.Key as string;
                if (id != null && id != TrayId)
                {
                    Item item = Find(Row, id);
                    if (item == null || item.Entry == null)
                    {
                        Stale.Add(pair.Key);
                    }
                }
            }
            foreach (object key in Stale)
            {
                table.Remove(key);
            }
            // Published as [x, y, width, height, frame, shown] in GUI coordinates, which is the
            // layout MouseOver reads.
            domain.SetData(RectKey, new double[] { _rowRect.x, _rowRect.y, _rowRect.width, _rowRect.height, frame, _shown ? 1 : 0 });
            Areas.Clear();
            // The frame comes first so MouseOver can ignore the whole list once it is old.
            Areas.Add(frame);
            if (_trayShown)
            {
                AddArea(_tray.Box);
            }
            // While arranging, the padded row box also takes clicks, including the gaps between
            // icons.
            if (_shown && _arranging)
            {
                AddArea(_rowBox);
            }
            domain.SetData(AreasKey, Areas.ToArray());
        }

        /// <summary>
        /// Updates an existing row in place, or adds a new one three values long. The length is how
        /// Gather and Publish tell this copy's rows from other copies' two-value rows, and the
        /// third value isn't read here.
        /// </summary>
        private static void Put(Hashtable table, string id, double slot, int frame)
        {
            double[] numbers = table[id] as double[];
            if (numbers != null && numbers.Length >= 3)
            {
                numbers[0] = slot;
                numbers[1] = frame;
                return;
            }
            table[id] = new double[] { slot, frame, 1d };
        }

        /// <summary>
        /// Appends x, y, width and height, the group of four that MouseOver reads.
        /// </summary>
        private static void AddArea(Rect rect)
        {
            Areas.Add(rect.x);
            Areas.Add(rect.y);
            Areas.Add(rect.width);
            Areas.Add(rect.height);
        }

        /// <summary>
        /// Only the left and right buttons count. A press on nothing closes the tray and arranging
        /// and isn't used. A hit takes hotControl so the drag and release events come here. While
        /// arranging, a left press on an icon picks it up and a right press on an icon does
        /// nothing. Any other hit is recorded for MouseUp to confirm.
        /// </summary>
        private static void MouseDown(int control, Event e)
        {
            if (e.button != 0 && e.button != 1)
            {
                return;
            }
            Vector2 mouse = e.mousePosition;
            Item item;
            Target target = HitTest(mouse, out item);
            if (target == Target.None)
            {
                if (_trayOpen || _arranging)
                {
                    _trayOpen = false;
                    _arranging = false;
                    _dirty = true;
                }
                return;
            }
            GUIUtility.hotControl = control;
            e.Use();
            _pressed = Target.None;
            _pressedItem = null;
            if (_arranging && target == Target.Icon)
            {
                if (e.button == 0)
                {
                    _held = item;
                    _dragging = false;
                    _dropIndex = -1;
                    _pressedAt = mouse;
                    // Offset of the press inside the icon, which Paint uses to draw the dragged
                    // copy under the cursor.
                    _grab = mouse - item.Rect.position;
                }
                return;
            }
            _pressed = target;
            _pressedItem = item;
            _pressedButton = e.button;
        }

        /// <summary>
        /// A drag starts once the mouse moves 4 scaled pixels from the press, never less than 3.
        /// Below that the release counts as a click and toggles the icon. At 1080 pixels high the
        /// threshold is 4, so a 3-pixel move stays a click. The layout is rebuilt only when the
        /// drop target changes.
        /// </summary>
        private static void Drag(Vector2 mouse)
        {
            if (_held == null)
            {
                return;
            }
            if (!_dragging)
            {
                float threshold = Mathf.Max(3f, 4f * _m.Unit);
                if ((mouse - _pressedAt).sqrMagnitude < threshold * threshold)
                {
                    return;
                }
                _dragging = true;
                _dirty = true;
            }
            bool inTray;
            int index;
            FindDrop(mouse, out inTray, out index);
            if (inTray != _dropInTray || index != _dropIndex)
            {
                _dropInTray = inTray;
                _dropIndex = index;
                _dirty = true;
            }
        }

        /// <summary>
        /// Tests the tray first, with its box grown by a gap on every side, then the row band. In
        /// the tray the index is the grid cell under the mouse, capped at the count of other tray
        /// icons so it can append. In the row the mouse must be no higher than half a button above
        /// it and no further left than one button before where the row would start. MovableBefore
        /// turns the place into an index. Anywhere else gives -1.
        /// </summary>
        private static void FindDrop(Vector2 mouse, out bool inTray, out int index)
        {
            Metrics m = _m;
            float step = m.Button + m.Gap;
            Rect box = _trayWith.Box;
            box = new Rect(box.x - m.Gap, box.y - m.Gap, box.width + 2 * m.Gap, box.height + 2 * m.Gap);
            if (box.Contains(mouse))
            {
                inTray = true;
                // Adding half a gap centres each cell's catch area on the icon. With Button 40 and
                // Gap 6 the step is 46, so a mouse 50 pixels right of the grid's left edge gives
                // floor(53 / 46) = 1, the second column.
                int column = Mathf.Clamp(Mathf.FloorToInt((mouse.x - _trayWith.Grid.x + m.Gap / 2f) / step), 0, _trayWith.Columns - 1);
                int row = Mathf.Max(0, Mathf.FloorToInt((mouse.y - _trayWith.Grid.y + m.Gap / 2f) / step));
                index = Mathf.Clamp(row * _trayWith.Columns + column, 0, _trayCountWithout);
                return;
            }
            inTray = false;
            if (mouse.y >= _rowRect.y - m.Button / 2f && mouse.x >= _rowLeftWith - m.Button)
            {
                // Place counted from where the row would start with the held icon in it, clamped
                // to the icon slots and never the tray button.
                int place = Mathf.Clamp(Mathf.FloorToInt((mouse.x - _rowLeftWith + m.Gap / 2f) / step), 0, _rowCountWith - 1);
                index = MovableBefore(place);
                return;
            }
            index = -1;
        }

        // Counts this copy's own icons in front of a place in the row, leaving out the held one.
        private static int MovableBefore(int place)
        {
            int movable = 0;
            int seen = 0;
            foreach (Item item in Row)
            {
                if (item == _held)
                {
                    continue;
                }
                // seen counts items before the place other than the held one. Other copies' slots
                // take up places but aren't counted, because RowIds holds only this copy's ids.
                // Example: row [own A, other X, own B] and place 2 give 1, so the held icon goes
                // between A and B.
                if (seen++ >= place)
                {
                    break;
                }
                if (item.Entry != null)
                {
                    movable++;
                }
            }
            return movable;
        }

        /// <summary>
        /// A held icon is handled first. After a drag it moves to the drop target if there is one.
        /// Without a drag, a left release still over the icon toggles it between row and tray.
        /// Otherwise a press counts only when the release uses the same button over the same target
        /// and item. State is cleared before anything acts, so each press is handled once.
        /// </summary>
        private static void MouseUp(Event e)
        {
            Vector2 mouse = e.mousePosition;
            if (_held != null)
            {
                Item held = _held;
                bool dragging = _dragging;
                bool inTray = _dropInTray;
                int index = _dropIndex;
                _held = null;
                _dragging = false;
                _dropIndex = -1;
                _dirty = true;
                if (dragging)
                {
                    if (index >= 0)
                    {
                        Move(held, inTray, index);
                    }
                }
                else if (e.button == 0 && held.Rect.Contains(mouse))
                {
                    Toggle(held);
                }
                return;
            }
            Target pressed = _pressed;
            Item pressedItem = _pressedItem;
            int button = _pressedButton;
            _pressed = Target.None;
            _pressedItem = null;
            Item item;
            if (pressed == Target.None || e.button != button || HitTest(mouse, out item) != pressed || item != pressedItem)
            {
                return;
            }
            switch (pressed)
            {
                case Target.Icon:
                    // Left is stored as 1 and right as 2 for the owning mod's next Draw. Clicking
                    // a tucked icon also closes the tray.
                    pressedItem.Numbers[NumClick] = button == 0 ? 1 : 2;
                    if (pressedItem.Tucked)
                    {
                        _trayOpen = false;
                    }
                    break;
                // While arranging, any click on the tray button ends arranging and closes the
                // tray. Otherwise a right click starts arranging with the tray open, and a left
                // click opens or closes the tray.
                case Target.TrayButton:
                    if (_arranging)
                    {
                        _arranging = false;
                        _trayOpen = false;
                    }
                    else if (button == 1)
                    {
                        _arranging = true;
                        _trayOpen = true;
                    }
                    else
                    {
                        _trayOpen = !_trayOpen;
                    }
                    break;
                case Target.Arrange:
                    _arranging = true;
                    _trayOpen = true;
                    break;
                case Target.Done:
                    _arranging = false;
                    break;
                case Target.Reset:
                    Reset();
                    break;
            }
            _dirty = true;
        }

        /// <summary>
        /// Checks from the top of the drawing down: the open tray panel (its buttons, then its
        /// icons, otherwise its background), then the tray button, row icons, and the row box while
        /// arranging. The held icon is skipped so whatever lies under it can be found. Another
        /// copy's slot gives None outside arranging, so this control doesn't take the press. While
        /// arranging it gives Background, which takes the press without doing anything.
        /// </summary>
        private static Target HitTest(Vector2 mouse, out Item item)
        {
            item = null;
            if (_trayShown && _tray.Box.Contains(mouse))
            {
                if (_arranging)
                {
                    if (_resetButton.Contains(mouse))
                    {
                        return Target.Reset;
                    }
                    if (_doneButton.Contains(mouse))
                    {
                        return Target.Done;
                    }
                }
                else if (_arrangeButton.Contains(mouse))
                {
                    return Target.Arrange;
                }
                foreach (Item tucked in Tray)
                {
                    if (tucked != _held && tucked.Rect.Contains(mouse))
                    {
                        item = tucked;
                        return Target.Icon;
                    }
                }
                return Target.Background;
            }
            if (_trayButton.Contains(mouse))
            {
                return Target.TrayButton;
            }
            foreach (Item shown in Row)
            {
                if (shown != _held && shown.Rect.Contains(mouse))
                {
                    if (shown.Entry == null)
                    {
                        return _arranging ? Target.Background : Target.None;
                    }
                    item = shown;
                    return Target.Icon;
                }
            }
            if (_arranging && _rowBox.Contains(mouse))
            {
                return Target.Background;
            }
            return Target.None;
        }

        /// <summary>
        /// Works on copies of the committed lists: removes the id from both, inserts it at the
        /// clamped index on the target side, and commits. Arrange rebuilds RowIds and TrayIds from
        /// the saved lists afterwards.
        /// </summary>
        private static void Move(Item item, bool intoTray, int index)
        {
            List<string> row = new List<string>(RowIds);
            List<string> tray = new List<string>(TrayIds);
            row.Remove(item.Id);
            tray.Remove(item.Id);
            List<string> target = intoTray ? tray : row;
            target.Insert(Mathf.Clamp(index, 0, target.Count), item.Id);
            Commit(row, tray);
        }

        /// <summary>
        /// A tucked icon goes back to its ByOrder place in the row. A row icon goes to the end of
        /// the tray.
        /// </summary>
        private static void Toggle(Item item)
        {
            List<string> row = new List<string>(RowIds);
            List<string> tray = new List<string>(TrayIds);
            if (tray.Remove(item.Id))
            {
                InsertInPlace(row, item);
            }
            else
            {
                row.Remove(item.Id);
                tray.Add(item.Id);
            }
            Commit(row, tray);
        }

        /// <summary>
        /// Merges each new list with saved ids of mods that aren't running, using the other new
        /// list to drop ids that changed sides, then writes the file and forces a rebuild in which
        /// Arrange reads the new saved lists.
        /// </summary>
        private static void Commit(List<string> row, List<string> tray)
        {
            _savedRow = KeepMissing(row, _savedRow, tray);
            _savedTray = KeepMissing(tray, _savedTray, row);
            Save();
            _dirty = true;
        }

        // Keeps the saved place of icons whose mods aren't running right now, after the
        // nearest saved icon in front of them.
        private static List<string> KeepMissing(List<string> shown, List<string> saved, List<string> other)
        {
            List<string> result = new List<string>(shown);
            // Example: saved [A, X, B] with X's mod not running and shown [B, A] gives [B, A, X].
            // X goes right after A, the nearest earlier saved id found in the result. With no
            // earlier saved id in the result, it goes to the front.
            for (int i = 0; i < saved.Count; i++)
            {
                string id = saved[i];
                // Skips ids already placed, ids now on the other side, and live ids, which the
                // caller has already placed where they belong.
                if (result.Contains(id) || other.Contains(id) || Find(Live, id) != null)
                {
                    continue;
                }
                int at = 0;
                for (int j = i - 1; j >= 0; j--)
                {
                    int found = result.IndexOf(saved[j]);
                    if (found >= 0)
                    {
                        at = found + 1;
                        break;
                    }
                }
                result.Insert(at, id);
            }
            return result;
        }

        /// <summary>
        /// Clears both saved lists and deletes the file. The rebuild then orders every icon in the
        /// row by ByOrder, with none tucked. Arranging mode stays on.
        /// </summary>
        private static void Reset()
        {
            _savedRow = new List<string>();
            _savedTray = new List<string>();
            string path = SavePath;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[OnTogetherMods] Couldn't delete " + path + ": " + e.Message);
            }
            _dirty = true;
        }

        private static string SavePath
        {
            // Paths.ConfigPath is BepInEx's config folder.
            get { return System.IO.Path.Combine(Paths.ConfigPath, SaveFile); }
        }

        /// <summary>
        /// Runs once per copy at its first rebuild in the world scene. _loaded is set first so a
        /// failed read isn't retried every frame. A missing or unreadable file leaves both lists
        /// empty, and Arrange then falls back to ByOrder.
        /// </summary>
        private static void Load()
        {
            _loaded = true;
            _savedRow = new List<string>();
            _savedTray = new List<string>();
            string path = SavePath;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return;
                }
                JObject file = JObject.Parse(System.IO.File.ReadAllText(path));
                ReadIds(file["Row"], _savedRow);
                ReadIds(file["Tray"], _savedTray);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[OnTogetherMods] Couldn't read " + path + ", so the icons are in their usual order: " + e.Message);
            }
        }

        /// <summary>
        /// Keeps string values in their saved order and skips duplicates. A token that isn't an
        /// array leaves the list unchanged.
        /// </summary>
        private static void ReadIds(JToken token, List<string> into)
        {
            if (!(token is JArray array))
            {
                return;
            }
            foreach (JToken t in array)
            {
                if (t.Type == JTokenType.String && !into.Contains((string)t))
                {
                    into.Add((string)t);
                }
            }
        }

        /// <summary>
        /// Writes a temporary file, then deletes the old file and moves the new one into place, so
        /// a failed write leaves the existing file untouched. Errors are only logged, and the
        /// in-memory order stays as committed.
        /// </summary>
        private static void Save()
        {
            string path = SavePath;
            try
            {
                JObject file = new JObject
                {
                    ["Version"] = 1,
                    ["Row"] = new JArray(_savedRow.ToArray()),
                    ["Tray"] = new JArray(_savedTray.ToArray()),
                };
                string temp = path + ".tmp";
                System.IO.File.WriteAllText(temp, file.ToString(Formatting.Indented));
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                System.IO.File.Move(temp, path);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[OnTogetherMods] Couldn't save " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Draws back to front: the arranging outline, then row icons that have an entry, the tray
        /// button, the tray panel with its icons and text, and finally the dragged icon or a
        /// tooltip. idle means no control holds the mouse, and mine means this control does. Hover
        /// effects show when idle or on the control's own pressed item.
        /// </summary>
        private static void Paint(int control, Vector2 mouse)
        {
            Metrics m = _m;
            bool idle = GUIUtility.hotControl == 0;
            bool mine = GUIUtility.hotControl == control;
            if (_arranging)
            {
                PaintBox(_rowBox, _slotTexture);
            }
            foreach (Item item in Row)
            {
                if (item.Entry != null)
                {
                    PaintItem(item, mouse, idle, mine, m);
                }
            }
            PaintTrayButton(mouse, idle, mine, m);
            if (_trayShown)
            {
                PaintBox(_tray.Box, _panelTexture);
                foreach (Item item in Tray)
                {
                    PaintItem(item, mouse, idle, mine, m);
                }
                if (_emptyRect.width > 0f)
                {
                    _labelStyle.Draw(_emptyRect, _arranging ? DropText : EmptyText, false, false, false, false);
                }
                if (_arranging)
                {
                    _labelStyle.Draw(_hintRect, HintText, false, false, false, false);
                    PaintTextButton(_resetButton, ResetText, Target.Reset, mouse, idle, mine);
                    PaintTextButton(_doneButton, DoneText, Target.Done, mouse, idle, mine);
                }
                else
                {
                    PaintTextButton(_arrangeButton, ArrangeText, Target.Arrange, mouse, idle, mine);
                }
            }
            if (_held != null && _dragging)
            {
                // The dragged copy follows the cursor at its grab offset on the open background,
                // and no tooltip is drawn while it moves.
                PaintIcon(new Rect(mouse.x - _grab.x, mouse.y - _grab.y, m.Button, m.Button), Pixels(_held), StateOf(_held), _openTexture, m);
                return;
            }
            Item hovered;
            Target target = HitTest(mouse, out hovered);
            // Tooltips show only when idle or for the item being pressed or held, not while
            // another control owns the mouse.
            if (target == Target.Icon && (idle || _pressedItem == hovered || _held == hovered))
            {
                DrawTooltip(hovered.Rect, m, ItemTooltip(hovered));
                return;
            }
            if (target == Target.TrayButton && (idle || _pressed == Target.TrayButton))
            {
                DrawTooltip(_trayButton, m, TrayTooltip());
            }
        }

        /// <summary>
        /// During a drag the held icon's own place shows an empty slot outline. Open state, or a
        /// press still under the mouse, uses the open background, and hover uses the hover
        /// background.
        /// </summary>
        private static void PaintItem(Item item, Vector2 mouse, bool idle, bool mine, Metrics m)
        {
            if (item == _held && _dragging)
            {
                PaintBox(item.Rect, _slotTexture);
                return;
            }
            State state = StateOf(item);
            bool pressed = mine && (_pressedItem == item || _held == item);
            bool hover = item.Rect.Contains(mouse) && (idle || pressed);
            Texture2D back = state == State.Open || (pressed && hover) ? _openTexture : hover ? _hoverTexture : _buttonTexture;
            PaintIcon(item.Rect, Pixels(item), state, back, m);
        }

        /// <summary>
        /// Shows the On dot when any tucked icon is On, so that state is visible on the tray button
        /// while the tray is closed.
        /// </summary>
        private static void PaintTrayButton(Vector2 mouse, bool idle, bool mine, Metrics m)
        {
            bool pressed = mine && _pressed == Target.TrayButton;
            bool hover = _trayButton.Contains(mouse) && (idle || pressed);
            Texture2D back = _trayShown || (pressed && hover) ? _openTexture : hover ? _hoverTexture : _buttonTexture;
            State state = State.Plain;
            foreach (Item item in Tray)
            {
                if (StateOf(item) == State.On)
                {
                    state = State.On;
                }
            }
            PaintIcon(_trayButton, TrayPixels, state, back, m);
        }

        /// <summary>
        /// Reuses _buttonStyle with a swapped background. Its border keeps the rounded corners at
        /// their own size when the box is stretched.
        /// </summary>
        private static void PaintBox(Rect rect, Texture2D texture)
        {
            _buttonStyle.normal.background = texture;
            _buttonStyle.Draw(rect, false, false, false, false);
        }

        /// <summary>
        /// The art is centred at Art size, and Off state uses the grey texture. On state adds the
        /// dot in the bottom-right corner, inset by about 2 scaled pixels and never less than 1.
        /// </summary>
        private static void PaintIcon(Rect rect, string[] pixels, State state, Texture2D back, Metrics m)
        {
            PaintBox(rect, back);
            if (pixels != null)
            {
                Texture2D[] textures = IconTextures(pixels);
                GUI.DrawTexture(
                    new Rect(rect.x + (rect.width - m.Art) / 2f, rect.y + (rect.height - m.Art) / 2f, m.Art, m.Art),
                    state == State.Off ? textures[1] : textures[0]);
            }
            if (state == State.On)
            {
                float inset = Mathf.Max(1, Mathf.RoundToInt(2f * m.Unit));
                float size = _dotTexture.width;
                GUI.DrawTexture(new Rect(rect.xMax - inset - size, rect.yMax - inset - size, size, size), _dotTexture);
            }
        }

        private static void PaintTextButton(Rect rect, GUIContent text, Target target, Vector2 mouse, bool idle, bool mine)
        {
            bool pressed = mine && _pressed == target;
            bool hover = rect.Contains(mouse) && (idle || pressed);
            // Same background rules as icons: open when pressed and still under the mouse, hover
            // when merely hovered.
            _textButtonStyle.normal.background = pressed && hover ? _openTexture : hover ? _hoverTexture : _buttonTexture;
            _textButtonStyle.Draw(rect, text, false, false, false, false);
        }

        private static string[] Pixels(Item item)
        {
            // Null for other copies' slots, which have no entry. PaintIcon then draws just the
            // background.
            return item.Entry?[EntryPixels] as string[];
        }

        private static State StateOf(Item item)
        {
            if (item.Numbers == null)
            {
                return State.Plain;
            }
            // Reads the state number the mod last passed to Draw. Other copies' slots count as
            // Plain.
            return (State)(int)item.Numbers[NumState];
        }

        private static string ItemTooltip(Item item)
        {
            // Only called for items with an entry, because HitTest returns Icon only for those.
            // The id stands in when the name isn't a string.
            string name = item.Entry[EntryName] as string ?? item.Id;
            if (_arranging)
            {
                return name + (item.Tucked ? "\nClick to put it back in the row, or drag it" : "\nClick to tuck it away, or drag it");
            }
            return Tooltip(StateOf(item), name, (KeyCode)(int)item.Numbers[NumKey], item.Entry[EntryHint] as string);
        }

        private static string TrayTooltip()
        {
            if (_arranging)
            {
                return "Icon tray\nClick: done arranging";
            }
            string count = Tray.Count > 0 ? string.Format(": {0} tucked away", Tray.Count) : "";
            return "Icon tray" + count + "\nRight-click: arrange the icons";
        }

        /// <summary>
        /// Example: name "Name", key F5, state On and no hint give "Name (F5): on". A hint goes on
        /// a second line.
        /// </summary>
        private static string Tooltip(State state, string name, KeyCode key, string hint)
        {
            string text = name + KeyText(key);
            if (state == State.On)
            {
                text += ": on";
            }
            else if (state == State.Off)
            {
                text += ": off";
            }
            return hint == null ? text : text + "\n" + hint;
        }

        private static void DrawTooltip(Rect icon, Metrics m, string text)
        {
            GUIContent content = new GUIContent(text);
            Vector2 size = _tipStyle.CalcSize(content);
            // Centred over the icon but kept at least Margin from the left and right screen edges.
            // A tip wider than the screen is pinned to the left margin.
            float x = Mathf.Clamp(icon.center.x - size.x / 2f, m.Margin, Mathf.Max(m.Margin, Screen.width - m.Margin - size.x));
            // Placed a gap above the icon, but never above the top of the screen.
            float y = Mathf.Max(0f, icon.y - m.Gap - size.y);
            _tipStyle.Draw(new Rect(Mathf.Round(x), Mathf.Round(y), size.x, size.y), content, false, false, false, false);
        }

        // Sizes follow the screen height, measured against 1080 pixels.
        private static Metrics Measure()
        {
            // Example at 720 pixels high: unit 0.667, scale 1 and pad 3 give Art 16, Button 22,
            // Gap 4 and Margin 13. The scale is a whole number, so point-filtered art maps each
            // letter to a square block of pixels.
            float unit = Screen.height / 1080f;
            int scale = Mathf.Max(1, Mathf.RoundToInt(2f * unit));
            int pad = Mathf.Max(2, Mathf.RoundToInt(4f * unit));
            return new Metrics
            {
                Unit = unit,
                Art = 16 * scale,
                Button = 16 * scale + 2 * pad,
                Gap = Mathf.Max(2, Mathf.RoundToInt(6f * unit)),
                Margin = Mathf.RoundToInt(20f * unit),
            };
        }

        // A transparent UI canvas over the row and the tray, so the game's own UI doesn't take
        // clicks meant for them.
        private static void UpdateBlocker(bool shown)
        {
            // Created under the host object the first time the row shows, so it goes away with the
            // host. If no host is recorded, nothing is made.
            if (_blocker == null)
            {
                if (!shown)
                {
                    return;
                }
                object[] host = AppDomain.CurrentDomain.GetData(HostKey) as object[];
                GameObject hostObject = host != null && host.Length >= 2 ? host[1] as GameObject : null;
                if (hostObject == null)
                {
                    return;
                }
                _blocker = CreateBlocker(hostObject.transform);
            }
            if (shown)
            {
                // While arranging, the whole padded row box blocks clicks. Otherwise only the row
                // itself does.
                PlaceArea(_rowArea, _arranging ? _rowBox : _rowRect, true);
                PlaceArea(_trayArea, _tray.Box, _trayShown);
            }
            if (_blocker.activeSelf != shown)
            {
                _blocker.SetActive(shown);
            }
        }

        private static void PlaceArea(RectTransform area, Rect rect, bool on)
        {
            if (area.gameObject.activeSelf != on)
            {
                area.gameObject.SetActive(on);
            }
            if (!on)
            {
                return;
            }
            // Converts from GUI coordinates (origin top left) to canvas coordinates (origin bottom
            // left) through the rectangle's bottom edge, because the areas are anchored and
            // pivoted at their bottom-left corner.
            Vector2 position = new Vector2(rect.x, Screen.height - rect.yMax);
            if (area.anchoredPosition != position)
            {
                area.anchoredPosition = position;
            }
            if (area.sizeDelta != rect.size)
            {
                area.sizeDelta = rect.size;
            }
        }

        /// <summary>
        /// An overlay canvas with a GraphicRaycaster at the highest sorting order a canvas takes,
        /// so its invisible images receive UI raycasts before the game's canvases. It starts
        /// inactive.
        /// </summary>
        private static GameObject CreateBlocker(Transform parent)
        {
            GameObject blocker = new GameObject("OnTogetherMods IconBar ClickBlocker");
            blocker.transform.SetParent(parent, false);
            Canvas canvas = blocker.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32767;
            blocker.AddComponent<GraphicRaycaster>();
            _rowArea = AddArea(blocker.transform, "Row");
            _trayArea = AddArea(blocker.transform, "Tray");
            blocker.SetActive(false);
            return blocker;
        }

        /// <summary>
        /// An Image with a clear colour is invisible but still takes raycasts. With zero anchors
        /// and pivot, anchoredPosition and sizeDelta are plain pixel position and size from the
        /// bottom-left corner.
        /// </summary>
        internal static RectTransform AddArea(Transform parent, string name)
        {
            GameObject area = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            area.transform.SetParent(parent, false);
            area.GetComponent<Image>().color = Color.clear;
            RectTransform rect = (RectTransform)area.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// The shared flag is set before patching, so a failure is logged once and other copies
        /// don't try again.
        /// </summary>
        public static void Patch()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            if (domain.GetData(PatchedKey) != null)
            {
                return;
            }
            domain.SetData(PatchedKey, true);
            try
            {
                Patches.Apply(new Harmony("cylatec.ontogether.iconbar.v2"));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(string.Format("[OnTogetherMods] Icon bar patches failed, so clicks on it may reach the game: {0}", e));
            }
        }

        // Each icon is 16 rows of 16 palette letters, top row first; the second texture is the
        // faded grey one shown while the icon is off.
        private static Texture2D[] IconTextures(string[] pixels)
        {
            Texture2D[] textures;
            // A cached pair is rebuilt when either texture has been destroyed.
            if (Icons.TryGetValue(pixels, out textures) && textures[0] != null && textures[1] != null)
            {
                return textures;
            }
            Color32[] colors = new Color32[256];
            Color32[] greys = new Color32[256];
            for (int y = 0; y < 16; y++)
            {
                // Missing rows and short or null lines are filled with '.', which has no palette
                // colour and so becomes transparent.
                string line = y < pixels.Length ? pixels[y] : "";
                for (int x = 0; x < 16; x++)
                {
                    char letter = line != null && x < line.Length ? line[x] : '.';
                    Color32 paletteColor;
                    Color32 color = Palette.TryGetValue(letter, out paletteColor) ? paletteColor : new Color32(0, 0, 0, 0);
                    // Texture rows start at the bottom, so the art's first line is written to row
                    // 15.
                    int index = (15 - y) * 16 + x;
                    colors[index] = color;
                    // Grey from luminance weights 0.3, 0.59 and 0.11, at 45 percent of the
                    // original alpha.
                    byte grey = (byte)Mathf.RoundToInt(0.3f * color.r + 0.59f * color.g + 0.11f * color.b);
                    greys[index] = new Color32(grey, grey, grey, (byte)(color.a * 0.45f));
                }
            }
            textures = new Texture2D[]
            {
                NewTexture(16, 16, colors, FilterMode.Point),
                NewTexture(16, 16, greys, FilterMode.Point),
            };
            Icons[pixels] = textures;
            return textures;
        }

        /// <summary>
        /// Rebuilds only when the screen height changes or one of the checked objects is gone,
        /// destroying the old textures first. Example at 1080 pixels high: radius 6 makes 16-pixel
        /// box textures with a border of 7, the font is 14 and the tooltip font 15.
        /// </summary>
        private static void BuildStyles(Metrics m)
        {
            if (_builtFor == Screen.height && _buttonStyle != null && _buttonTexture != null && _dotTexture != null && _panelTexture != null && _slotTexture != null)
            {
                return;
            }
            _builtFor = Screen.height;
            int radius = Mathf.Max(2, Mathf.RoundToInt(6f * m.Unit));
            Destroy(_buttonTexture);
            Destroy(_hoverTexture);
            Destroy(_openTexture);
            Destroy(_panelTexture);
            Destroy(_slotTexture);
            Destroy(_dotTexture);
            _buttonTexture = RoundedBox(radius, ButtonFill, ButtonEdge);
            _hoverTexture = RoundedBox(radius, HoverFill, HoverEdge);
            _openTexture = RoundedBox(radius, OpenFill, OpenEdge);
            _panelTexture = RoundedBox(radius, PanelFill, PanelEdge);
            _slotTexture = RoundedBox(radius, SlotFill, SlotEdge);
            int dotRadius = Mathf.Max(2, Mathf.RoundToInt(3f * m.Unit));
            // A square exactly two radii wide, so it draws as a round dot. At 1080 pixels high
            // that is 6 pixels.
            _dotTexture = RoundedBox(dotRadius, DotFill, DotEdge, 2 * dotRadius);
            int border = radius + 1;
            int tipFont = Mathf.Max(8, Mathf.RoundToInt(15f * m.Unit));
            int font = Mathf.Max(8, Mathf.RoundToInt(14f * m.Unit));
            _buttonStyle = new GUIStyle
            {
                border = new RectOffset(border, border, border, border),
            };
            _textButtonStyle = new GUIStyle
            {
                border = new RectOffset(border, border, border, border),
                padding = new RectOffset(
                    Mathf.RoundToInt(12f * m.Unit), Mathf.RoundToInt(12f * m.Unit),
                    Mathf.RoundToInt(5f * m.Unit), Mathf.RoundToInt(5f * m.Unit)),
                fontSize = font,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                richText = false,
            };
            _textButtonStyle.normal.textColor = Color.white;
            _labelStyle = new GUIStyle
            {
                fontSize = font,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                richText = false,
            };
            _labelStyle.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
            _tipStyle = new GUIStyle
            {
                border = new RectOffset(border, border, border, border),
                padding = new RectOffset(
                    Mathf.RoundToInt(10f * m.Unit), Mathf.RoundToInt(10f * m.Unit),
                    Mathf.RoundToInt(6f * m.Unit), Mathf.RoundToInt(6f * m.Unit)),
                fontSize = tipFont,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                richText = false,
            };
            // Tooltips share the hover background.
            _tipStyle.normal.background = _hoverTexture;
            _tipStyle.normal.textColor = Color.white;
        }

        /// <summary>
        /// Draws a rounded rectangle by distance: dx and dy measure how far a pixel centre lies
        /// outside the square inset by radius, and distance is that length minus radius. Alpha
        /// fades across one pixel at the outer edge. The colour blends from fill to edge between
        /// 1.5 and 0.5 pixels inside it, giving a thin outline. The default size is two radii plus
        /// four.
        /// </summary>
        private static Texture2D RoundedBox(int radius, Color32 fill, Color32 edge, int size = 0)
        {
            if (size <= 0)
            {
                size = 2 * radius + 4;
            }
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float dx = Mathf.Max(Mathf.Max(radius - px, px - (size - radius)), 0f);
                    float dy = Mathf.Max(Mathf.Max(radius - py, py - (size - radius)), 0f);
                    float distance = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    float coverage = Mathf.Clamp01(0.5f - distance);
                    Color color = Color.Lerp(fill, edge, Mathf.Clamp01(distance + 1.5f));
                    color.a *= coverage;
                    pixels[y * size + x] = color;
                }
            }
            return NewTexture(size, size, pixels, FilterMode.Bilinear);
        }

        private static Texture2D NewTexture(int width, int height, Color32[] pixels, FilterMode filter)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.filterMode = filter;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy of the pixels. HideAndDontSave keeps
            // the texture from being unloaded with scenes, which is why BuildStyles destroys
            // replaced textures itself.
            texture.Apply(false, true);
            return texture;
        }

        private static void Destroy(Texture2D texture)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Per-id state kept across frames: the mod's shared entry and numbers (null for other
        /// copies' slots), the order and slot used for sorting, whether it sits in the tray, and
        /// the rectangle from the last Layout.
        /// </summary>
        private sealed class Item
        {
            public string Id;
            public object[] Entry;
            public double[] Numbers;
            public double Order;
            public double Slot;
            public bool Tucked;
            public Rect Rect;
        }

        /// <summary>
        /// Values match the click codes MouseUp stores in NumClick.
        /// </summary>
        public enum Click
        {
            None = 0,
            Left = 1,
            Right = 2,
        }

        /// <summary>
        /// Pixel sizes from Measure. Unit is the screen height over 1080, Art is the icon image
        /// size, and Button is the square button size.
        /// </summary>
        private struct Metrics
        {
            public float Unit;
            public int Art;
            public int Button;
            public int Gap;
            public int Margin;
        }

        /// <summary>
        /// Passed to Draw and stored in NumState. Open uses the open background, On adds the dot,
        /// and Off draws the grey texture.
        /// </summary>
        public enum State
        {
            Plain = 0,
            Open = 1,
            On = 2,
            Off = 3,
        }

        /// <summary>
        /// What HitTest found under the mouse. Background takes a press but does nothing when it is
        /// released.
        /// </summary>
        private enum Target
        {
            None = 0,
            Icon = 1,
            TrayButton = 2,
            Arrange = 3,
            Reset = 4,
            Done = 5,
            Background = 6,
        }

        /// <summary>
        /// Grid is the top-left corner of the first icon. GridHeight is zero for an empty tray
        /// outside arranging.
        /// </summary>
        private struct TrayLayout
        {
            public Rect Box;
            public Vector2 Grid;
            public int Columns;
            public float GridHeight;
        }
    }
}
