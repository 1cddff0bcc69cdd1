using System;
using System.IO;
using System.Linq;
using BepInEx;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The shared row of mod icons, and the mod windows' stack.</summary>
public class IconRowTests
{
    private static string RowFile => Path.Combine(Paths.ConfigPath, "IconRow.json");

    [Fact]
    public void TrayArrangesTucksAndKeepsTheOrder()
    {
        var world = Play.Load();
        world.Click(Play.TrayButton.x, Play.TrayButton.y);
        Assert.True(world.Shows("Nothing tucked away yet"));
        world.Click(Play.TrayButton.x, Play.TrayButton.y);
        Assert.False(world.Shows("Arrange icons"));

        // Right-click arranges; the demon is dragged into the tray.
        world.Click(Play.TrayButton.x, Play.TrayButton.y, 1);
        var drop = world.Where("Drop icons here to tuck them away").center;
        world.Drag(Play.DemonIcon.x, Play.DemonIcon.y, drop.x, drop.y);
        Assert.Contains("\"Tray\": [\n    \"DoomTogether\"", File.ReadAllText(RowFile).Replace("\r", ""));
        var tucked = world.Demon().Value;
        Assert.True(tucked.y < 1000);

        // A click puts it back in the row, Reset forgets the order.
        world.Click(tucked.x, tucked.y);
        Assert.True(world.Demon().Value.y >= 1020);
        Assert.Contains("\"Row\": [\n    \"DoomTogether\"", File.ReadAllText(RowFile).Replace("\r", ""));
        world.ClickOn("Reset");
        Assert.False(File.Exists(RowFile));

        world.Click(Play.DemonIcon.x, Play.DemonIcon.y);
        world.ClickOn("Done");
        Assert.False(world.Shows("Reset"));
        world.Click(Play.TrayButton.x, Play.TrayButton.y);
        Assert.Null(world.Demon());

        // Read back by the next session.
        world = Play.Load(dir: world.Dir);
        world.Frames(2);
        Assert.Null(world.Demon());
        world.Player.MoveMouse(Play.TrayButton.x, Play.TrayButton.y);
        world.Frames(2);
        Assert.True(world.Shows("Icon tray: 1 tucked away\nRight-click: arrange the icons"));
    }

    [Fact]
    public void RowHidesAndKeepsItsClicksFromTheGame()
    {
        var world = Play.Load();
        bool Shown()
        {
            world.Frames(2);
            return world.Demon() != null;
        }
        Assert.True(Shown());
        world.Tasks.LockState = LockState.Menu;
        Assert.False(Shown());
        world.Tasks.LockState = LockState.Sitting;
        Assert.True(Shown());
        AppDomain.CurrentDomain.SetData("OnTogetherMods.PanelStack.HiddenUntil", Time.frameCount + 10);
        Assert.False(Shown());
        AppDomain.CurrentDomain.SetData("OnTogetherMods.PanelStack.HiddenUntil", null);
        SceneManager.LoadScene(1);
        Assert.False(Shown());
        SceneManager.LoadScene(2);
        Assert.True(Shown());

        world.Player.MoveMouse(Play.TrayButton.x, Play.TrayButton.y);
        world.Frames(1);
        world.Player.PressMouse();
        world.Frames(1);
        Assert.False(world.Input.IsMouseButton0Down);
        world.Player.ReleaseMouse();
    }

    /// <summary>Another mod's icons, drawn each frame as that mod would.</summary>
    private sealed class OtherMods : MonoBehaviour
    {
        private void OnGUI()
        {
            IconBar.Draw("QuickHide", IconBar.QuickHideOrder, new[] { "WWWW" }, IconBar.State.On, "Quick Hide", KeyCode.F5, "Hides the UI");
            IconBar.Draw("ChatRange", IconBar.ChatRangeOrder, new[] { "WWWW" }, IconBar.State.Plain, "Chat Range", KeyCode.None);
        }
    }

    [Fact]
    public void IconsGoInByOrderAndSavedPlacesOfAbsentModsStay()
    {
        var world = Play.Load();
        File.WriteAllText(RowFile, "{\"Row\": [\"Gone\", \"DoomTogether\"");
        world = Play.Load(dir: world.Dir);
        new GameObject("Other mods").AddComponent<OtherMods>();
        world.Frames(3);
        Assert.Contains("Couldn't read", Play.Log);
        // Chat Range (80), the demon (85), Quick Hide (90), then the tray, from x 1722; the
        // demon's first red is 12 right of its button's edge.
        Assert.Equal(1722 + 46 + 12, world.Demon().Value.x);
        world.Player.MoveMouse(1834, 1040);
        world.Frames(2);
        Assert.True(world.Shows("Quick Hide (F5): on\nHides the UI"));

        File.WriteAllText(RowFile, "{\"Row\": [\"ChatRange\", \"Gone\", \"QuickHide\", \"DoomTogether\"]}");
        world = Play.Load(dir: world.Dir);
        new GameObject("Other mods").AddComponent<OtherMods>();
        world.Frames(3);
        Assert.Equal(1722 + 2 * 46 + 12, world.Demon().Value.x);
        // Arranging: a click tucks the demon away; Gone keeps its place after ChatRange.
        world.Click(1880, 1040, 1);
        world.Click(1834, 1040);
        var saved = File.ReadAllText(RowFile).Replace("\r", "").Replace("\n", "").Replace(" ", "");
        Assert.Contains("\"Row\":[\"ChatRange\",\"Gone\",\"QuickHide\"]", saved);
    }

    [Fact]
    public void AnOlderHostIsReplaced()
    {
        var world = Play.Load();
        var old = new GameObject("Old row");
        AppDomain.CurrentDomain.SetData("OnTogetherMods.IconBar.Host", new object[] { 1, old });
        world.Frames(2);
        Assert.True(old == null);
        var host = (object[])AppDomain.CurrentDomain.GetData("OnTogetherMods.IconBar.Host");
        Assert.Equal(2, host[0]);
        Assert.NotNull(((GameObject)host[1]).GetComponent<IconBarHost>());
    }

    [Fact]
    public void PanelsStackByOrderAndDropOutWhenNotDrawn()
    {
        var world = Play.Load();
        var size = new Vector2(100, 40);
        PanelStack.Place("b", 10, size);
        PanelStack.Place("a", 10, new Vector2(100, 30));
        PanelStack.Place("c", 5, size);
        Assert.Equal(20, PanelStack.Place("c", 5, size).y);
        Assert.Equal(70, PanelStack.Place("a", 10, new Vector2(100, 30)).y);
        Assert.Equal(110, PanelStack.Place("b", 10, size).y);
        world.Frames(1);
        PanelStack.Place("b", 10, size);
        world.Frames(1);
        Assert.Equal(new Rect(20, 20, 100, 40), PanelStack.Place("b", 10, size));
    }
}
