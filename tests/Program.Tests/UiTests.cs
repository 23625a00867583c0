using App2;
using Catalog;
using Licensing;
using Resources;
using Xunit;
using Rect = App.NativeMethods.Rect;

namespace Program.Tests;

public class UiTests
{
    static Rect R(int l, int t, int r, int b) => new() { left = l, top = t, right = r, bottom = b };

    [Fact]
    public void UiSettingsAreSavedAndLoadedBack()
    {
        var path = Path.Combine(Path.GetTempPath(), "ui-" + Guid.NewGuid().ToString("N"), "settings.json");
        // PanelY is never set and must come back null; SceneLighting keeps its default.
        var set = new AppSettings { Size = PresentationSize.Full, PanelX = -20, PinDone = 2, GhostOut = true, Watermark = false,
            Window = new WindowState(10, 20, 800, 600, true, 144) };
        set.SetOption("forest", "mode", "night");
        set.Save(path);
        var back = AppSettings.Load(path);
        Assert.Equal(PresentationSize.Full, back.Size);
        Assert.Equal(-20, back.PanelX);
        Assert.Null(back.PanelY);
        Assert.True(back.GhostOut && back.SceneLighting);
        Assert.Equal(false, back.Watermark);
        Assert.Equal(set.Window, back.Window);
        Assert.Equal("night", back.GetOptions("forest")["mode"]);
        Assert.Empty(back.GetOptions("other"));
        File.WriteAllText(path, "{ broken");
        // An unreadable file falls back to the defaults, which include the Medium size.
        Assert.Equal(PresentationSize.Medium, AppSettings.Load(path).Size);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void SavedPlacementIsRestoredInsideASmallerMonitor()
    {
        var saved = new WindowState(1500, 900, 900, 700, false, 96);
        // 900 wide fits in 1280, so x becomes 1280 - 900 = 380. 700 tall is more than 680, so the
        // height shrinks to 680 at y 0.
        var (rect, max) = WindowLayout.ComputeRestoredBounds(saved, R(0, 0, 1280, 680), 96, 960, 600, 400, 300);
        Assert.False(max);
        Assert.Equal(R(380, 0, 1280, 680), rect);
        // At 150 % the saved size keeps its size in DIP.
        var (scaled, _) = WindowLayout.ComputeRestoredBounds(saved with { X = 0, Y = 0 }, R(0, 0, 3000, 2000), 144, 960, 600, 400, 300);
        // 900 * 144 / 96 = 1350 and 700 * 1.5 = 1050.
        Assert.Equal(R(0, 0, 1350, 1050), scaled);
        // Nothing saved: the default size, centred.
        var (first, _) = WindowLayout.ComputeRestoredBounds(null, R(0, 0, 1920, 1040), 96, 960, 600, 400, 300);
        // (1920 - 960) / 2 = 480 and (1040 - 600) / 2 = 220.
        Assert.Equal(R(480, 220, 1440, 820), first);
        // A maximized window keeps the rectangle it restores to.
        var zoomed = WindowLayout.CreateSavedState(saved, true, R(0, 0, 1920, 1040), 96);
        Assert.Equal(saved with { Maximized = true }, zoomed);
        Assert.True(WindowLayout.ComputeRestoredBounds(zoomed, R(0, 0, 1920, 1040), 96, 960, 600, 400, 300).openMax);
        // The rectangle grows to the 400 x 300 minimum and is moved inside the monitor at 0, 0.
        Assert.Equal(R(0, 0, 400, 300), WindowLayout.ClampToMonitor(R(-50, -50, 10, 10), R(0, 0, 1920, 1040), 400, 300));
    }

    [Fact]
    public void PinHintSitsBesideTheTrayIcon()
    {
        var screen = R(0, 0, 1920, 1080);
        var taskbarBottom = R(0, 0, 1920, 1040);
        var at = Tray.Place(R(1000, 1045, 1024, 1075), taskbarBottom, screen, 1.5);
        Assert.Equal((1021, 1040, false), at);
        // The hint's bottom sits 20 above the taskbar edge: 1040 - 20 - 200 = 820.
        Assert.Equal((784, 1040 - 20 - 200), Tray.Lay(at, 300, 200, 1.5));
        // Without the icon's rectangle the hint goes near the clock.
        Assert.Equal(1920 - 375, Tray.Place(null, taskbarBottom, screen, 1.5).X);
        // A work area starting at 40 means the taskbar is on top, so the hint goes below it.
        Assert.True(Tray.Place(null, R(0, 40, 1920, 1080), screen, 1).Below);
    }

    static SceneDefinition Scene(string id) => new(id, id.ToUpperInvariant(), id + "/index.html", null, false);

    static SceneSnapshot Snapshot(LicenseState? licence, ViewSnapshot states, bool live = true) =>
        new(licence, live, Scene("forest"), new[] { Scene("rain"), Scene("forest") }, new[] { Scene("forest"), Scene("rain"), Scene("sea") },
            new[] { new EffectDefinition("wave", "Wave", BusyMs: 3000) }, states, false, PresentationSize.Medium, true, 5000, "present", CompanyNoSeat: true);

    [Fact]
    public void PageStateFollowsTheLicenceAndTheRunningEffect()
    {
        var states = new ViewSnapshot(new List<ViewState> { new ViewState("wave", RunState.Busy, "Wave", null, 4000, 7000) }.AsReadOnly(), 5000);
        var trial = SceneExport.StateToJson(Snapshot(new LicenseState(LicenseState2.Trial, 3), states), 7);
        Assert.Equal(7, (int)trial["port"]!);
        // Day 3 of the trial is shown as 13 days.
        Assert.Equal(13, (int)trial["days"]!);
        Assert.True((bool)trial["pro"]!);
        Assert.True((bool)trial["managed"]!);
        // The line runs from 4000 to 7000, which is 3000 long; at 5000 it is 1000 in.
        Assert.Equal(3000, (long)trial["anim"]!["len"]!);
        Assert.Equal(1000, (long)trial["anim"]!["at"]!);
        Assert.Equal("present", (string)trial["mode"]!);
        // The current scene, forest, is left out of the recent list.
        Assert.Equal(new[] { "rain" }, trial["recent"]!.AsArray().Select(t => (string)t!["id"]!));

        var standard = SceneExport.StateToJson(Snapshot(LicenseState.FromEdition(1), states), 8);
        Assert.False((bool)standard["pro"]!);
        // The standard edition shows no animation and reports mode "mine" in place of the given
        // "present".
        Assert.Null(standard["anim"]);
        Assert.Equal("mine", (string)standard["mode"]!);
        Assert.True((bool)standard["ui"]!["merch"]!);
        // A scene's picture is an address on the thumbnail host.
        Assert.Equal("https://thumbs.vcb/forest/a%20b.png", SceneExport.ThumbnailPath(Scene("forest") with { Thumbnail = "forest\\a b.png" }));
    }

    [Fact]
    public void FullStateCarriesTheUpdateShownToTheUser()
    {
        var empty = new ViewSnapshot(new List<ViewState>().AsReadOnly(), 0);
        var options = new CaptureOptions(new[] { new SceneGroup(Strings.eP(), new[] { Scene("forest") }) }, _ => "tip", true, false, null, 30, null,
            false, new[] { "cam" }, "cam", null, null, null, ("1", "2", "3"), Update: App.UpdateInfo.Create("2.0.0", false, true, false, null, false));
        var state = StateSerializer.BuildSceneState(Snapshot(null, empty), options, 1);
        Assert.Equal("ready", (string)state[Strings.ds()]!["state"]!);
        Assert.Equal("2.0.0", (string)state[Strings.ds()]!["version"]!);
        // Without an update the whole Strings.ds() section is left out.
        Assert.Null(StateSerializer.BuildSceneState(Snapshot(null, empty), options with { Update = null }, 2)[Strings.ds()]);
    }

    [Fact]
    public void ReportedEffectRunsItsLineAndTheGateHoldsOthers()
    {
        long now = 10_000;
        var tracker = new ViewStateTracker(() => now);
        var gate = new CooldownGate();
        var wave = new EffectDefinition("wave", "Wave", BusyMs: 3000);
        Assert.Equal(RunState.Off, tracker.Resolve(wave, false).Phase);
        tracker.Press("wave", 10_000);
        Assert.True(gate.TryStart(wave, now, "forest"));
        // A pressed effect is Loading until the page reports its line.
        Assert.Equal(RunState.Loading, tracker.Resolve(wave, false).Phase);
        Assert.False(tracker.IsQuiet(wave));
        now = 10_200;
        tracker.ApplyReport(new Dictionary<string, App2.TimeWindow> { ["wave"] = new(10_100, 14_000, false) });
        var running = tracker.Resolve(wave, false);
        Assert.Equal(RunState.Busy, running.Phase);
        Assert.Equal((10_100L, 14_000L), (running.LineStartMs!.Value, running.LineEndMs!.Value));
        // While wave's line runs, the gate holds back every other effect.
        Assert.False(gate.TryStart(new EffectDefinition("sun", "Sun"), now, "forest"));
        now = 14_500;
        // At 14_500 the line that ended at 14_000 is over. TryExpire then frees the gate.
        Assert.Equal(RunState.Off, tracker.Resolve(wave, false).Phase);
        Assert.True(gate.TryExpire(now));
        Assert.True(gate.TryStart(new EffectDefinition("sun", "Sun"), now, "forest"));
    }

    [Fact]
    public void WatermarkFollowsTheLicenceAndTheProChoice()
    {
        var pro = LicenseState.FromEdition(2);
        var set = new AppSettings();
        Assert.Equal("", WatermarkPolicy.GetMarkLabel(pro, null));
        // The first call changes the setting and returns true; repeating it changes nothing and
        // returns false.
        Assert.True(WatermarkPolicy.ApplyWatermark(pro, set, true));
        Assert.False(WatermarkPolicy.ApplyWatermark(pro, set, true));
        Assert.Equal(WatermarkPolicy.ProMark, WatermarkPolicy.GetMarkLabel(pro, set.Watermark));
        Assert.False(WatermarkPolicy.ApplyWatermark(LicenseState.FromEdition(1), set, false));
        var trial = new LicenseState(LicenseState2.Trial, 2);
        Assert.True(WatermarkPolicy.IsWatermarkRequired(trial, false));
        // With no keys offered, the trial's own Mark is used.
        Assert.Equal(trial.Mark, WatermarkPolicy.ResolveMarkKey(WatermarkPolicy.GetMarkLabel(trial, false), () => Array.Empty<string>(), _ => { }));
    }
}
