/*
 * Holds the plugin's BepInEx configuration entries, all bound in the constructor. Each Bind call
 * returns the entry under its section and key: it is created with the given default when the file
 * lacks it, otherwise it takes the stored value. Callers read and write settings through each
 * entry's Value. Folder works out where WAD files are looked for, falling back to a default path,
 * and DataFolder names the mod's own folder under BepInEx's config path.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DoomTogether;

/// <summary>
/// The plugin's entries in its BepInEx configuration file.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Readonly only fixes which entry each field refers to; the setting itself still changes
    /// through the entry's Value.
    /// </summary>
    public readonly ConfigEntry<KeyCode> WindowKey;
    public readonly ConfigEntry<string> Wad;
    public readonly ConfigEntry<string> WadFolder;
    public readonly ConfigEntry<bool> SitDown;
    public readonly ConfigEntry<bool> PauseWithoutKeys;
    public readonly ConfigEntry<int> Volume;
    public readonly ConfigEntry<bool> Music;
    public readonly ConfigEntry<ScreenSize> Size;
    public readonly ConfigEntry<bool> Smooth;

    /// <summary>Where the window was dragged to, or -1 for "with the other windows".</summary>
    public readonly ConfigEntry<float> WindowX;
    public readonly ConfigEntry<float> WindowY;
    public readonly ConfigEntry<bool> ControlsSeen;
    public readonly ConfigEntry<bool> ShowIcon;

    public Settings(ConfigFile config)
    {
        // KeyCode.None means no key opens the window until the player picks one.
        WindowKey = config.Bind("Keys", "WindowKey", KeyCode.None,
            "Opens and closes the DOOM window. None by default (every F key is taken by other mods): click the demon icon instead.");
        Wad = config.Bind("Game", "Wad", "",
            "The game file (IWAD) last played, by file name, e.g. freedoom2.wad. Empty picks one by itself. Also the WAD button in the window.");
        WadFolder = config.Bind("Game", "WadFolder", "",
            "Where to look for your own WAD files (DOOM.WAD, DOOM2.WAD...). Empty means Documents/On-Together/Doom.");
        PauseWithoutKeys = config.Bind("Game", "PauseWithoutKeys", true,
            "Freeze DOOM while it doesn't have the keyboard (you clicked outside the window, or opened chat).");
        SitDown = config.Bind("Character", "SitDown", true,
            "Opening DOOM while you're standing sits your character down with the handheld console. If you're already sitting (at your desk, flying with Desk Swarm...), nothing changes. Closing DOOM never stands you up.");
        // BepInEx clamps out-of-range values to this range, so a value of 150 in the file reads
        // back as 100 and -5 as 0.
        Volume = config.Bind("Sound", "Volume", 70,
            new ConfigDescription("How loud DOOM is, in percent, on top of the volumes in DOOM's own options menu. Also the speaker button in the window.", new AcceptableValueRange<int>(0, 100)));
        Music = config.Bind("Sound", "Music", true, "Play DOOM's music.");
        Size = config.Bind("Display", "Size", ScreenSize.Medium, "How big the DOOM screen is: Small, Medium or Large. Also the size button in the window.");
        Smooth = config.Bind("Display", "Smooth", false, "Smooth the picture when it's stretched, instead of keeping the pixels sharp.");
        // -1 is the marker for "not dragged"; the description says positions are measured on a
        // 1080-pixel-high screen, not in the current screen's pixels.
        WindowX = config.Bind("Display", "WindowX", -1f,
            "Where you dragged the window to: its left edge, in pixels on a 1080-pixel-high screen. -1 keeps it with the other mods' windows. Double-clicking the window's title row sets this back to -1.");
        WindowY = config.Bind("Display", "WindowY", -1f,
            "Where you dragged the window to: its top edge, in pixels on a 1080-pixel-high screen.");
        ControlsSeen = config.Bind("Display", "ControlsSeen", false,
            "The controls card (the ? button) shows by itself the first time you open DOOM, and this remembers that it has. Set it to false to see it by itself again.");
        ShowIcon = config.Bind("Display", "ShowIcon", true,
            "Show a demon icon in the row of mod icons at the bottom-right. Clicking it opens and closes the window.");
    }

    /// <summary>The folder the game's WAD files are looked for in.</summary>
    public string Folder()
    {
        // Whitespace counts as unset: a value of "   " falls through to the default just like "".
        var configured = WadFolder.Value;
        if (string.IsNullOrWhiteSpace(configured))
        {
            // If the system reports no Documents folder (an empty string), Unity's persistent data
            // path is used instead, giving for example <persistentDataPath>/On-Together/Doom.
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(documents)) documents = Application.persistentDataPath;
            configured = Path.Combine(documents, "On-Together", "Doom");
        }
        // Only a path is returned: nothing here creates the folder or checks that it exists, and a
        // configured value is used exactly as written.
        return configured;
    }

    /// <summary>
    /// This mod's own folder under BepInEx/config.
    /// </summary>
    public static string DataFolder() =>
        Path.Combine(Paths.ConfigPath, "DoomTogether");
}
