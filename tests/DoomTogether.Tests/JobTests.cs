using System;
using System.IO;
using System.Linq;
using DoomTogether;
using HarmonyLib;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using FocusType = MapSystems.FocusType;
using Object = UnityEngine.Object;

/// <summary>One test a job, through the plug-in as the game loads it.</summary>
public class JobTests
{
    private static readonly Vector2 Outside = new Vector2(1000, 700);

    [Fact]
    public void LoadsWithSettingsPatchesAndWindow()
    {
        var world = Play.Load("");
        Assert.Contains("Doom Together 0.1.1 loaded. Click the demon icon to play.", Play.Log);
        Assert.Contains("WindowKey = None", world.Cfg());
        Assert.Contains("Volume = 70", world.Cfg());
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(TaskManager), nameof(TaskManager.IsCancelInputs)));
        Assert.Contains(Plugin.PluginGuid, patches.Owners);
        var window = Object.FindObjectsOfType<DoomWindow>().Single();
        Assert.Equal(nameof(DoomTogether), window.gameObject.name);
        Assert.Equal(HideFlags.HideAndDontSave, window.gameObject.hideFlags);
    }

    [Fact]
    public void DemonIconOpensAndClosesTheWindowInTheWorldOnly()
    {
        var world = Play.Load();
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.True(world.Shows(Play.Title));
        // The game's UI under the window, 656 by 530 at (20, 20), takes no clicks.
        world.Frames(1);
        var blocker = Object.FindObjectsOfType<RectTransform>().Single(r => r.transform.parent?.gameObject.name == "OnTogetherMods DoomTogether ClickBlocker");
        Assert.Equal((new Vector2(20, 530), new Vector2(656, 530)), (blocker.anchoredPosition, blocker.sizeDelta));
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.False(world.Shows(Play.Title));
        Assert.False(blocker.gameObject.activeInHierarchy);

        SceneManager.LoadScene(1);
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.Null(world.Demon());
        Assert.False(world.Shows(Play.Title));
        SceneManager.LoadScene(2);
    }

    [Fact]
    public void WindowKeyTogglesUnlessTyping()
    {
        var world = Play.Load("[Keys]\nWindowKey = F9\n" + Play.NoCard);
        world.Tap(KeyCode.F9);
        Assert.True(world.Shows(Play.Title));
        world.Tap(KeyCode.F9);
        Assert.False(world.Shows(Play.Title));
        world.Tasks.IsWriting = true;
        world.Tap(KeyCode.F9);
        Assert.False(world.Shows(Play.Title));
    }

    [Fact]
    public void OpeningFindsAndStartsAGameOrSaysWhyNot()
    {
        var wads = Play.TempFolder();
        var doom = TinyWad.Quarters(Path.Combine(wads, "doom.wad"));
        TinyWad.Write(Path.Combine(wads, "mod.wad"), "PWAD");
        var world = Play.Open($"[Game]\nWadFolder = {wads}\n" + Play.NoCard);
        Assert.Contains($"Started DOOM with {doom}.", Play.Log);
        Assert.Contains("Wad = doom.wad", world.Cfg());

        // The saved file wins over the best-ranked one.
        Play.Open($"[Game]\nWad = freedoom1.wad\n" + Play.NoCard);
        Assert.Contains("freedoom1.wad.", Play.Log);

        var empty = Play.TempFolder();
        world = Play.Load($"[Game]\nWadFolder = {empty}\n" + Play.NoCard);
        Plugin.ModFolder = Play.TempFolder();
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.True(world.Shows($"No game files found. Put DOOM.WAD or DOOM2.WAD in\n{empty}"));

        File.WriteAllBytes(Path.Combine(empty, "broken.wad"), new byte[] { (byte)'I', (byte)'W', (byte)'A', (byte)'D', 255, 255, 255, 255, 0, 0, 0, 0 });
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.StartsWith("DOOM couldn't start with broken.wad:\n", world.Player.Texts.Single(t => t.Text.StartsWith("DOOM")).Text);
    }

    [Fact]
    public void ControlsCardShowsOnceAndKeysCloseIt()
    {
        const string Note = "Press any key or click to close. The mouse doesn't aim, and the F keys are left to your other mods.";
        var world = Play.Open("");
        Assert.True(world.Shows(Note));
        Assert.Contains("ControlsSeen = true", world.Cfg());
        world.Tap(KeyCode.Escape);
        world.Frames(5);
        Assert.False(world.Shows(Note));
        Assert.False(Play.Playing("DSSWTCHN"));
        world.Tap(KeyCode.Escape);
        world.Frames(5);
        Assert.True(Play.Playing("DSSWTCHN"));

        world.ClickOn("?");
        Assert.True(world.Shows(Note));
        world.ClickOn("?");
        Assert.False(world.Shows(Note));
    }

    [Fact]
    public void OpeningSitsDownWithTheHandheldOrSaysWhy()
    {
        var world = Play.Open();
        Assert.True(world.Focus.IsFocus);
        Assert.Equal(FocusType.Handheld, world.Focus.SittingType);
        Assert.Equal(0, world.Focus.SittingOrdinal);

        world = Play.Load();
        world.Tasks.IsWriting = true;
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.False(world.Focus.IsFocus);
        Assert.Contains("Not sitting down to play: you're typing.", Play.Log);
    }

    [Fact]
    public void KeysReachDoomOnlyWhileTheWindowHoldsThem()
    {
        var world = Play.Open("[Game]\nPauseWithoutKeys = false\n" + Play.NoCard);
        Assert.True(DoomWindow.HoldsKeys);
        world.Tap(KeyCode.Escape);
        world.Tap(KeyCode.Return);
        world.Frames(60);
        world.Player.Press(KeyCode.LeftControl);
        world.Frames(10);
        Assert.True(Play.Playing("DSPISTOL"));

        world.Click(Outside.x, Outside.y);
        Assert.False(DoomWindow.HoldsKeys);
        world.Frames(90);
        // Still held on the keyboard, but let go inside DOOM.
        Assert.False(Play.Playing("DSPISTOL"));
        world.Player.Release(KeyCode.LeftControl);
        world.Tap(KeyCode.Escape);
        world.Frames(5);
        Assert.False(Play.Playing("DSSWTCHN"));

        world.Click(300, 300);
        Assert.True(DoomWindow.HoldsKeys);
        world.Tasks.IsWriting = true;
        world.Frames(1);
        Assert.False(DoomWindow.HoldsKeys);
        world.Tasks.IsWriting = false;
        world.Click(300, 300);
        world.Tasks.LockState = LockState.Menu;
        world.Frames(1);
        Assert.False(DoomWindow.HoldsKeys);
    }

    [Fact]
    public void PictureIsUprightAndSizeAndSmoothingFollowTheSettings()
    {
        var wads = Play.TempFolder();
        TinyWad.Quarters(Path.Combine(wads, "doom2.wad"));
        var world = Play.Open($"[Game]\nWadFolder = {wads}\n" + Play.NoCard);
        // DOOM's screen is at (28, 62), 640 by 480.
        Assert.Equal(new Color32(255, 0, 0, 255), world.Pixel(188, 182));
        Assert.Equal(new Color32(0, 255, 0, 255), world.Pixel(508, 182));
        Assert.Equal(new Color32(0, 0, 255, 255), world.Pixel(188, 422));
        Assert.Equal(new Color32(255, 255, 255, 255), world.Pixel(508, 422));
        Assert.Equal(FilterMode.Point, Play.Game().Texture.filterMode);

        world.ClickOn("M");
        Assert.True(world.Shows("L"));
        Assert.Contains("Size = Large", world.Cfg());
        Assert.Equal(880, world.Where("X").x);
        Assert.Equal(new Color32(255, 255, 255, 255), world.Pixel(900, 700));
        world.ClickOn("L");
        Assert.True(world.Shows("S"));
        Assert.Equal(400, world.Where("X").x);
        world.ClickOn("S");
        Assert.True(world.Shows("M"));

        Play.Open($"[Game]\nWadFolder = {wads}\n[Display]\nSmooth = true\n" + Play.NoCard);
        Assert.Equal(FilterMode.Bilinear, Play.Game().Texture.filterMode);
    }

    [Fact]
    public void PistolShotPlaysAtTheVolumeSetting()
    {
        var world = Play.Open("[Sound]\nVolume = 35\n" + Play.NoCard);
        world.Tap(KeyCode.Escape);
        world.Tap(KeyCode.Return);
        world.Frames(90);
        world.Player.Press(KeyCode.LeftControl);
        world.Frames(6);
        var shot = Object.FindObjectsOfType<AudioSource>().Single(s => s.isPlaying && s.clip?.name == "DSPISTOL");
        // DOOM's sound volume 8 of 15, then the setting's 35%.
        Assert.Equal(0.35f * 8 / 15, shot.volume, 4);
    }

    [Fact]
    public void TitleMusicPlaysUnlessTurnedOff()
    {
        var world = Play.Open();
        Assert.True(world.Loudness(60) > 0.01f);

        world = Play.Open("[Sound]\nMusic = false\n" + Play.NoCard);
        Assert.Equal(0f, world.Loudness(60));
        Assert.Empty(Object.FindObjectsOfType<UnityMusic.MusicFilter>());
    }

    [Fact]
    public void VolumePanelSetsAndSavesTheVolume()
    {
        var world = Play.Open();
        var question = world.Where("?");
        var speaker = new Vector2(question.x - 4 - 18, question.center.y);
        bool Loud() => world.Lit(Mathf.Round(speaker.x - 11) + 18, Mathf.Round(speaker.y - 9) + 2);
        bool Off() => world.Lit(Mathf.Round(speaker.x - 11) + 18, Mathf.Round(speaker.y - 9) + 6);
        Assert.True(Loud());
        world.Click(speaker.x, speaker.y);
        Assert.True(world.Shows("70%"));

        // The slider starts 62 right of the label and is 122 wide.
        var label = world.Where("Volume");
        world.Click(label.x + 62 + 61, label.center.y);
        Assert.True(world.Shows("50%"));
        world.Player.Scroll(-1);
        world.Frames(1);
        Assert.True(world.Shows("55%"));
        world.Player.Scroll(1);
        world.Frames(1);
        world.Player.Scroll(1);
        world.Frames(1);
        Assert.True(world.Shows("45%"));
        Assert.False(Loud());
        Assert.False(Off());
        world.Click(label.x + 62, label.center.y);
        Assert.True(world.Shows("0%"));
        Assert.True(Off());
        Assert.Contains("Volume = 70", world.Cfg());

        world.Click(speaker.x, speaker.y);
        Assert.False(world.Shows("Volume"));
        Assert.Contains("Volume = 0", world.Cfg());
    }

    [Fact]
    public void WadMenuListsRestartsAndOpensTheFolder()
    {
        var folder = Path.Combine(Play.TempFolder(), "Doom");
        var world = Play.Open($"[Game]\nWadFolder = {folder}\n" + Play.NoCard);
        world.ClickOn("Freedoom 2 ▾");
        Assert.True(world.Shows("▸ Freedoom 2"));
        Assert.True(world.Shows("Freedoom 1"));

        world.ClickOn("Freedoom 1");
        Assert.Contains("freedoom1.wad.", Play.Log);
        Assert.True(world.Shows("Freedoom 1 ▾"));
        Assert.False(world.Shows("Open WAD folder"));

        world.ClickOn("Freedoom 1 ▾");
        world.ClickOn("Open WAD folder");
        Assert.True(Directory.Exists(folder));
    }

    [Fact]
    public void DoomPausesWithoutTheKeys()
    {
        var world = Play.Open("");
        // The controls card holds DOOM still.
        Assert.Equal(0f, world.Loudness(60));
        world.Tap(KeyCode.Space);
        Assert.True(world.Loudness(60) > 0.01f);

        // DOOM's menu sound holds still too.
        world.Tap(KeyCode.Escape);
        world.Frames(3);
        world.Click(Outside.x, Outside.y);
        Assert.True(world.Shows("<b>Click to play</b>"));
        Assert.False(Play.Playing("DSSWTCHN"));
        Assert.Equal(0f, world.Loudness(30));
        world.Click(300, 300);
        Assert.True(Play.Playing("DSSWTCHN"));
        Assert.True(world.Loudness(30) > 0.01f);
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.Equal(0f, world.Loudness(30));

        world = Play.Open("[Game]\nPauseWithoutKeys = false\n" + Play.NoCard);
        world.Click(Outside.x, Outside.y);
        Assert.False(world.Shows("<b>Click to play</b>"));
        Assert.True(world.Loudness(60) > 0.01f);
    }

    [Fact]
    public void DraggingTheTitleRowMovesAndSavesTheWindow()
    {
        var world = Play.Open();
        world.Drag(100, 40, 400, 300);
        Assert.Contains("WindowX = 320", world.Cfg());
        Assert.Contains("WindowY = 280", world.Cfg());
        Assert.Equal(328, world.Where(Play.Title).x);

        // Kept on the screen: 1920 - 656 and 1080 - 530.
        world.Drag(450, 300, 3000, 3000);
        Assert.Contains("WindowX = 1264", world.Cfg());
        Assert.Contains("WindowY = 550", world.Cfg());

        world.DoubleClick(1300, 570);
        Assert.Contains("WindowX = -1", world.Cfg());
        Assert.Equal(28, world.Where(Play.Title).x);
    }

    [Fact]
    public void TheGameGetsNoKeysOrClicksThatAreDooms()
    {
        var world = Play.Open();
        Assert.True(world.Tasks.IsCancelInputs());
        world.Player.Press(KeyCode.Return);
        world.Frames(1);
        Assert.False(world.Input.EnterKeyDown);
        world.Player.Release(KeyCode.Return);

        world.Painter.IsActive = true;
        world.Player.MoveMouse(300, 300);
        world.Frames(1);
        world.Player.PressMouse();
        world.Frames(2);
        Assert.False(world.Input.IsMouseButton0Down);
        Assert.Equal(-1f, world.PreviousUV.x);
        world.Player.ReleaseMouse();

        world.Player.MoveMouse(Outside.x, Outside.y);
        world.Frames(2);
        world.Player.PressMouse();
        world.Frames(1);
        Assert.True(world.Input.IsMouseButton0Down);
        Assert.Equal(Outside.x / 1920, world.PreviousUV.x, 3);
        world.Player.ReleaseMouse();
        world.Player.Press(KeyCode.Return);
        world.Frames(1);
        Assert.True(world.Input.EnterKeyDown);
        Assert.False(world.Tasks.IsCancelInputs());
    }

    [Fact]
    public void LeavingTheWorldOrQuittingDoomClosesTheWindow()
    {
        var world = Play.Open();
        SceneManager.LoadScene(1);
        world.Frames(2);
        Assert.False(world.Shows(Play.Title));
        SceneManager.LoadScene(2);
        world.Frames(2);
        Assert.False(world.Shows(Play.Title));

        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.True(world.Shows(Play.Title));
        foreach (var key in new[] { KeyCode.Escape, KeyCode.DownArrow, KeyCode.Return, KeyCode.Y }) world.Tap(key);
        world.Frames(3);
        Assert.False(world.Shows(Play.Title));
        Assert.Single(Play.Log.Split("Started DOOM").Skip(1));
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        Assert.Equal(2, Play.Log.Split("Started DOOM").Length - 1);
    }

    [Fact]
    public void DoomsOwnConfigIsKeptInTheDataFolder()
    {
        var world = Play.Open();
        Object.Destroy(world.Loader);
        var path = Path.Combine(Settings.DataFolder(), "managed-doom.cfg");
        var text = File.ReadAllText(path);
        Assert.Contains("audio_musicvolume = 8", text);
        File.WriteAllText(path, text.Replace("audio_musicvolume = 8", "audio_musicvolume = 0"));

        world = Play.Open(dir: world.Dir);
        Assert.Equal(0f, world.Loudness(60));
    }

    [Fact]
    public void XClosesAndUnloadingDisposesDoomAndSavesTheVolume()
    {
        var world = Play.Open();
        world.ClickOn("X");
        Assert.False(world.Shows(Play.Title));
        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        var question = world.Where("?");
        world.Click(question.x - 22, question.center.y);
        world.Player.MoveMouse(world.Where("Volume").x, world.Where("Volume").y);
        world.Player.Scroll(-1);
        world.Frames(1);
        Assert.True(world.Shows("75%"));

        Object.Destroy(world.Loader);
        Assert.Contains("Volume = 75", world.Cfg());
        Assert.Empty(Object.FindObjectsOfType<DoomWindow>());
        Assert.Empty(Object.FindObjectsOfType<AudioSource>());
        Assert.True(File.Exists(Path.Combine(Settings.DataFolder(), "managed-doom.cfg")));
    }
}
