/*
 * Tests the plug-in by sending text commands to Host.Run (build scenes and triangles, change
 * settings, press keys, move the camera), then stepping simulated time with Time.RunFrame and
 * reading the particles of the marker systems. Each test instance captures console output in its
 * own writer. The constructor resets the settings and loads Level_1 before each test body runs.
 * One test starts a separate host process so that it can check a settings file written before
 * start-up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using MyFoothold;
using MyFoothold.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace MyFoothold.Tests;

// The engine stand-in is one world per process, so the plug-in is loaded once, as the example host
// loads it, and every test (all in this one class, so run one at a time) starts from a fresh level.
public class JobTests
{
    /// <summary>
    /// One simulated frame of 1/60 s; RunUntil counts time in these steps, so its 20 s cap is about
    /// 1200 frames.
    /// </summary>
    private const float Frame = 1f / 60f;
    /// <summary>
    /// A relative path, so it resolves against the working directory; the process test writes its
    /// own copy under a temporary folder.
    /// </summary>
    private const string SettingsFile = "BepInEx/config/my.calvarix.MyFoothold.cfg";
    /// <summary>
    /// A triangle whose rise over run is 8.39 over 10, that is tan 40°, so the slope is 40 degrees.
    /// </summary>
    private const string Slope40 = "tri -14 0 -12  -2 0 -12  -14 8.39 -2";
    private readonly StringWriter _console = new StringWriter();

    static JobTests()
    {
        // Deleting any leftover file means Host.Load writes fresh defaults rather than reading an
        // earlier run's values.
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        Host.Load();
    }

    public JobTests()
    {
        Console.SetOut(_console);
        // Defaults are set again in an empty scene, and scans left from an earlier test finish there.
        Host.Run("scene Menu");
        foreach (string setting in new[] { "Standable ground Color = Green", "Non-standable ground Color = Red",
                     "Activation Key = F", "Indicators Density = 3", "Activation Mode = FadeAway" })
            Host.Run("set " + setting);
        // Two seconds is about 120 frames of 1/60 s.
        Wait(2f);
        Host.Run("scene Level_1");
        // Lines logged while resetting are dropped, so the log assertions see only this test's
        // output.
        _console.GetStringBuilder().Clear();
    }

    [Fact]
    public void Load_ColouredLinesAndSettingsFile_UsesValuesWrittenBeforeTheStart()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The key is set to G before the process starts, so the test can show the plug-in reads it
        // at load rather than the F default.
        File.WriteAllText(Path.Combine(folder, SettingsFile), "[General]\nActivation Key = G\n");
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\"")
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
        };

        using var host = Process.Start(start)!;
        // The host reads these commands from stdin, and closing the stream ends its input so the
        // process can exit.
        host.StandardInput.Write($"scene Level_1\n{Slope40}\npress G\nwait 3\nshow\n");
        host.StandardInput.Close();
        // All output is read before WaitForExit, so the child cannot block on a full output pipe.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        // 95 and 96 are the ANSI bright magenta and bright cyan colour codes.
        Assert.Contains("\u001b[95m          Plugin MyFoothold 2.0.0 is loading...", output);
        Assert.Contains("\u001b[96m          Plugin MyFoothold 2.0.0 is loaded!", output);
        // A nonzero digit after the name shows the G press started a scan that left markers.
        Assert.Matches("StandableSystem [1-9]", output);
        string settings = File.ReadAllText(Path.Combine(folder, SettingsFile));
        // After the run the file keeps the G key and gains defaults for every other entry,
        // including their description lines.
        foreach (string line in new[] { "## Change the ball color of standable ground.", "Standable ground Color = Green",
                     "Non-standable ground Color = Red", "Activation Key = G", "Indicators Density = 3",
                     "Activation Mode = FadeAway" })
            Assert.Contains(line, settings);
    }

    [Fact]
    public void LevelVisualiser_BuiltOnLevelAndAirportScenes_GoneElsewhere()
    {
        ParticleSystem standable = System("StandableSystem")!;
        ParticleSystem nonStandable = System("NonStandableSystem")!;
        Assert.Equal("Foothold_ParticleVisualizer", standable.transform.parent.name);
        Assert.Equal("Foothold_ParticleVisualizer", nonStandable.transform.parent.name);

        Material ring = standable.GetComponent<ParticleSystemRenderer>().material;
        Material cross = nonStandable.GetComponent<ParticleSystemRenderer>().material;
        // The ring material's higher queue makes it draw after the crosses.
        Assert.Equal(new[] { 3510, 3500 }, new[] { ring.renderQueue, cross.renderQueue });
        // A destination factor of One adds each marker onto whatever lies behind it.
        Assert.All(new[] { ring, cross }, material => Assert.Equal((int)BlendMode.One, material.GetInt("_DstBlend")));
        var ringTexture = (Texture2D)ring.GetTexture("_BaseMap");
        var crossTexture = (Texture2D)cross.GetTexture("_BaseMap");
        // Only the red channel is checked: the ring texture is lit at (44,26) and dark at (26,26).
        Assert.Equal(new[] { 1f, 0f }, new[] { ringTexture.GetPixel(44, 26).r, ringTexture.GetPixel(26, 26).r });
        Assert.Equal(new[] { 1f, 0f }, new[] { crossTexture.GetPixel(0, 0).r, crossTexture.GetPixel(26, 0).r });

        Host.Run("scene Airport_Gate");
        // The old system is destroyed on the scene change, so Unity's overloaded equality reports
        // it as null, while a new one is built for the airport scene.
        Assert.True(standable == null);
        Assert.NotNull(System("StandableSystem"));

        Host.Run("scene MainMenu");
        Host.Run(Slope40);
        Press("F");
        Wait(1f);
        // MainMenu gets no systems at all, and the F press there logs no scan.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ParticleSystem>());
        Assert.DoesNotContain("Single Scan", _console.ToString());
    }

    [Fact]
    public void TriggerScan_RingsOnStandableSlopes_CrossesOnSteepOrUnstandable_NoneOnFlat()
    {
        Host.Run(Slope40);
        // Rise 8.66 over run 5 is tan 60°, so this slope is too steep to stand on.
        Host.Run("tri 2 0 -12  14 0 -12  2 8.66 -7");
        // This has the same 40° slope as Slope40 but is flagged unstandable, so only the flag can
        // make it a cross.
        Host.Run("tri -14 0 2  -2 0 2  -14 8.39 12 unstandable");
        // All three points have y = 0, so this is flat ground, which gets no marker at all.
        Host.Run("tri 2 0 2  14 0 2  2 0 12");
        Host.Run("set Activation Mode = Trigger");
        Press("F");
        RunUntil(() => Markers("StandableSystem").Length > 0);

        var rings = Markers("StandableSystem");
        var crosses = Markers("NonStandableSystem");
        Assert.All(rings, ring => Assert.True(ring.position.x < 0 && ring.position.z < 0));
        Assert.All(rings, ring => Assert.Equal(Color.green, ring.startColor));
        Assert.All(crosses, cross => Assert.Equal(Color.red, cross.startColor));
        Assert.Contains(crosses, cross => cross.position.x > 0 && cross.position.z < 0);
        Assert.Contains(crosses, cross => cross.position.x < 0 && cross.position.z > 0);
        Assert.DoesNotContain(crosses, cross => cross.position.x > 0 && cross.position.z > 0);
        // A squared distance of at most 625 keeps every marker within 25 units of the origin.
        Assert.All(rings.Concat(crosses), marker => Assert.True(marker.position.sqrMagnitude <= 625f));

        // Three identical markers a hit, 0.15 above the slope along its normal.
        Assert.Equal(0, rings.Length % 3);
        Assert.Equal(rings[0].position, rings[2].position);
        // This is the plane normal of Slope40, the cross product of its edges (12,0,0) and
        // (0,8.39,10), scaled and normalised.
        Vector3 normal = new Vector3(0f, 10f, -8.39f).normalized;
        // Slope40's first vertex lies on the plane, so the dot product is the height above it,
        // checked to 3 decimal places.
        Assert.Equal(0.15f, Vector3.Dot(rings[0].position - new Vector3(-14f, 0f, -12f), normal), 3);

        Wait(10f);
        // In Trigger mode the markers are still all there after 10 s, unlike in FadeAway.
        Assert.Equal(rings.Length, Markers("StandableSystem").Length);
    }

    [Fact]
    public void ToggleMode_SecondPressClears()
    {
        Host.Run(Slope40);
        Host.Run("set Activation Mode = Toggle");
        Press("F");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Assert.NotEmpty(Markers("StandableSystem"));

        Press("F");
        Wait(0.1f);
        Assert.Empty(Markers("StandableSystem"));

        // The press that clears also ends a rescan still spread over frames (many colliders make
        // it slow), here one that a colour change started.
        Press("F");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        // Twenty small triangles add colliders away from the slope, so a scan needs several
        // frames.
        for (int i = 0; i < 20; i++) Host.Run($"tri 40 {i} 40  41 {i} 40  40 {i} 41");
        Host.Run("camera 10 0 0");
        Host.Run("set Standable ground Color = White");
        Press("F");
        Wait(5f);
        // Five seconds would be ample for that rescan to finish, so an empty system shows the
        // press stopped it.
        Assert.Empty(Markers("StandableSystem"));
    }

    [Fact]
    public void FadeAwayMode_DimsAfterThreeSecondsThenClears_NewPressRestarts()
    {
        Host.Run(Slope40);
        Press("F");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Wait(3.5f);
        // The default colour is green, so a green channel between 0.1 and 0.9 at 3.5 s means the
        // markers are fading, not yet gone.
        float dimmed = Markers("StandableSystem")[0].startColor.g;
        Assert.InRange(dimmed, 0.1f, 0.9f);
        Wait(1f);
        Assert.Empty(Markers("StandableSystem"));

        Press("F");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Wait(2.5f);
        // This press comes at 2.5 s. One second later, at 3.5 s, the green channel is still 1, so
        // the press restarted the fade timer.
        Press("F");
        Wait(1f);
        Assert.Equal(1f, Markers("StandableSystem")[0].startColor.g);
    }

    [Fact]
    public void ContinuousMode_StartsWhenChosen_FollowsTheCamera_PressStopsAndStarts()
    {
        // The slope runs from x = -25 to 25, wider than the scanned area, so the largest marker x
        // shows where the scan reached.
        Host.Run("tri -25 0 -12  25 0 -12  -25 8.39 -2");
        Host.Run("set Activation Mode = Trigger");
        // Switching through Trigger first makes Continuous a real change of mode, and choosing it
        // starts scanning with no key press.
        Host.Run("set Activation Mode = Continuous");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Assert.True(Markers("StandableSystem").Max(marker => marker.position.x) <= 15f);

        // Cleared markers come back only if a new scan runs.
        System("StandableSystem")!.Clear();
        Host.Run("camera 3 0 0");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Assert.True(Markers("StandableSystem").Max(marker => marker.position.x) > 15f);

        System("StandableSystem")!.Clear();
        Host.Run("camera 3.5 0 0");
        Wait(2f);
        // The move from 3 to 3.5 brings no new scan within 2 s, while the move to 8 below does.
        Assert.Empty(Markers("StandableSystem"));

        Host.Run("camera 8 0 0");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Press("F");
        Wait(0.1f);
        Assert.Empty(Markers("StandableSystem"));
        Host.Run("camera -5 0 0");
        Wait(2f);
        // After the press stops the loop, even a camera move brings no markers.
        Assert.Empty(Markers("StandableSystem"));

        Press("F");
        RunUntil(() => Markers("StandableSystem").Length > 0);
        Assert.NotEmpty(Markers("StandableSystem"));

        // Stopping the loop while its scan is still spread over frames (many colliders make it
        // slow) stops that scan too, so the cleared systems stay empty.
        for (int i = 0; i < 20; i++) Host.Run($"tri 40 {i} 40  41 {i} 40  40 {i} 41");
        foreach (string stop in new[] { "press F", "set Activation Mode = Trigger", "scene Level_2" })
        {
            // Cycling the mode restarts the loop before each way of stopping it is tried.
            Host.Run("set Activation Mode = Trigger");
            Host.Run("set Activation Mode = Continuous");
            Host.Run(stop);
            Wait(5f);
            Assert.Empty(Markers("StandableSystem"));
        }
    }

    [Fact]
    public void SettingsMidGame_RecolourDensityKeyAndMode()
    {
        Host.Run(Slope40);
        Host.Run("tri 2 0 -12  14 0 -12  2 8.66 -7");
        Host.Run("set Activation Mode = Trigger");
        Press("F");
        // The test waits for crosses, which come from the steep slope, so the markers of both
        // slopes are in place.
        RunUntil(() => Markers("NonStandableSystem").Length > 0);
        int dense = Markers("StandableSystem").Length;

        Host.Run("set Standable ground Color = White");
        RunUntil(() => Markers("StandableSystem")[0].startColor.Equals(Color.white));
        Host.Run("set Non-standable ground Color = Magenta");
        RunUntil(() => Markers("NonStandableSystem")[0].startColor.Equals(Color.magenta));
        Assert.Equal(Color.white, Markers("StandableSystem")[0].startColor);
        Assert.Equal(Color.magenta, Markers("NonStandableSystem")[0].startColor);

        Host.Run("set Indicators Density = 9");
        Host.Run("set Indicators Density = 1");
        // Asking for 9 is logged as 5, so the density is held to a range that tops out at 5.
        Assert.Contains("[Foothold] Indicator Density changed to: 5", _console.ToString());
        Assert.Contains("[Foothold] Indicator Density changed to: 1", _console.ToString());
        Press("F");
        RunUntil(() => Markers("StandableSystem").Length != dense);
        // Dropping the density from 3 to 1 leaves a third of the markers; for example, 36 would
        // become 12.
        Assert.Equal(dense / 3, Markers("StandableSystem").Length);

        Host.Run("set Activation Key = G");
        _console.GetStringBuilder().Clear();
        Press("F");
        Wait(0.1f);
        // Once the key is G, pressing F no longer starts a scan.
        Assert.DoesNotContain("Single Scan", _console.ToString());
        Press("G");
        Wait(0.1f);
        Assert.Contains("Single Scan", _console.ToString());

        Host.Run("set Activation Mode = Toggle");
        // Both systems are empty at once, before any frame runs, so the mode change itself clears
        // them.
        Assert.Empty(Markers("StandableSystem"));
        Assert.Empty(Markers("NonStandableSystem"));
    }

    [Fact]
    public void ColouredLogging_LineInItsColourThenGrayAgain()
    {
        new ManualLogSource("Test").LogColorE("no foothold");
        // The line is written in ANSI bright red (91), and the colour is then set back to white
        // (37) after the newline.
        Assert.Equal("\u001b[91mno foothold" + Environment.NewLine + "\u001b[37m", _console.ToString());
    }

    private static void Press(string key) => Host.Run("press " + key);

    /// <summary>
    /// The condition is never true, so this always runs the full time, about 60 frames per second.
    /// </summary>
    private static void Wait(float seconds) => RunUntil(() => false, seconds);

    // A scan spreads over frames by a wall-clock budget, so tests wait for its result, not a set time.
    private static void RunUntil(Func<bool> done, float seconds = 20f)
    {
        // The condition is checked before each frame, so one that already holds runs no frame. On
        // timeout the loop returns without failing, and the assertions that follow catch it.
        for (float waited = 0f; waited < seconds && !done(); waited += Frame)
            Time.RunFrame(Frame);
    }

    private static ParticleSystem? System(string name) =>
        UnityEngine.Object.FindObjectsOfType<ParticleSystem>().FirstOrDefault(system => system.name == name);

    private static ParticleSystem.Particle[] Markers(string name)
    {
        ParticleSystem system = System(name)!;
        // The array is sized to the live particle count, so GetParticles fills it exactly with the
        // current markers.
        var markers = new ParticleSystem.Particle[system.particleCount];
        system.GetParticles(markers, markers.Length);
        return markers;
    }
}
