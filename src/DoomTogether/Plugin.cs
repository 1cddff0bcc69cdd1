/*
 * Awake runs once when BepInEx loads the plugin. It stores the logger, settings and DLL folder in
 * statics, applies every Harmony patch class in this assembly, patches the icon bar, and then
 * creates a hidden host object carrying the DOOM window. OnDestroy takes the host down again.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;

namespace DoomTogether;

/// <summary>
/// The plugin: reads the settings, applies the patches and creates the object that hosts
/// DOOM's window.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "cylatec.ontogether.doomtogether";
    public const string PluginName = "Doom Together";
    public const string PluginVersion = "0.1.1";

    internal static ManualLogSource Log = null!;
    internal static Settings Settings = null!;

    /// <summary>The folder holding this plugin's DLL.</summary>
    internal static string ModFolder = null!;

    private GameObject? _host;

    private void Awake()
    {
        Log = Logger;
        Settings = new Settings(Config);
        // Info.Location is the DLL's full path, so this is its directory; UnityMusic looks for the
        // sound font file there.
        ModFolder = Path.GetDirectoryName(Info.Location)!;
        new Harmony(PluginGuid).PatchAll();
        IconBar.Patch();

        _host = new GameObject(nameof(DoomTogether));
        // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes, and
        // DontDestroyOnLoad keeps it alive across scene loads, so the window outlives any one
        // scene.
        _host.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_host);
        _host.AddComponent<DoomWindow>();
        Log.LogInfo($"{PluginName} {PluginVersion} loaded. Click the demon icon to play.");
    }

    private void OnDestroy()
    {
        if (_host != null) Object.Destroy(_host);
    }
}
