/*
 * Drives the plug-in end to end. Start resets the patches, scene and settings file and loads the
 * plug-in, and Step runs a frame with keys held. Each test then checks the camera, the
 * environment, effects, saved files or overlay text. All tests share static game state, so
 * parallel runs are turned off.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimPhotoMode.Tests;

// One test a job, through the plug-in as the loader creates it, with frames stepped as the
// example steps them.
public sealed class PluginTests
{
    private static Camera View => GameCamera.instance.GetComponent<Camera>();

    /// <summary>
    /// Joins every text under the plug-in in child order with " | ", so "Exit | F9" checks that a
    /// label sits next to its key; the tests expect "" while photo mode is off.
    /// </summary>
    private static string Overlay => string.Join(" | ", Plugin.Instance.gameObject.GetComponentsInChildren<TMP_Text>().Select(text => text.text));

    /// <summary>
    /// Unpatching first keeps an earlier test's patches from stacking. The settings are written
    /// before loading because the plug-in reads its keys as it loads, and an empty string keeps
    /// defaults such as F10.
    /// </summary>
    private static void Start(string settings = "", bool singlePlayer = true)
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        GameScene.Load(singlePlayer);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/photomode.cfg", settings);
        PluginLoader.Load(typeof(Plugin).Assembly);
    }

    /// <summary>
    /// Holds the given keys for one frame of 0.1 seconds.
    /// </summary>
    private static void Step(params KeyCode[] keys)
    {
        ZInput.Hold(keys);
        Frame.Run(0.1f);
    }

    [Fact]
    public void Start_ReadsItsKeysFromTheSettingsFile()
    {
        Start("[Keys]\nToggle = F9");
        Step(KeyCode.F10);
        Assert.Equal("", Overlay);
        Step(KeyCode.F9);
        Assert.Contains("Exit | F9", Overlay);
    }

    [Fact]
    public void Toggle_StartsFromTheGameCameraAndHandsItBack()
    {
        Start();
        Step(KeyCode.F10);
        // The view starts at (0, 2, -4) with a field of view of 65; z is rounded to absorb float
        // error.
        Assert.Equal((0, 2, -4, 65), (View.transform.position.x, View.transform.position.y, MathF.Round(View.transform.position.z, 4), View.fieldOfView));
        Assert.StartsWith("Time Natural   Weather Natural", Overlay);
        // A mouse move of 10 orbits the view off x = 0, and toggling off must put it back at x 0,
        // z -4.
        Input.mouseDelta = new(10, 0);
        Step();
        Assert.NotEqual(0, View.transform.position.x);
        Step(KeyCode.F10);
        Assert.Equal("", Overlay);
        Assert.Equal((0, -4), (View.transform.position.x, View.transform.position.z));
    }

    [Fact]
    public void Camera_OrbitsDolliesAndWidensWithinItsLimits()
    {
        Start();
        Step(KeyCode.F10);
        Input.mouseDelta = new(30, 0);
        Step();
        // 30 units of mouse movement give a yaw of 90 on both cameras, and orbiting keeps the
        // distance sqrt(0² + 2² + 4²) = sqrt(20) ≈ 4.472.
        Assert.Equal(90, View.transform.rotation.eulerAngles.y, 3);
        Assert.Equal(90, GameCamera.instance.m_skyCamera.transform.rotation.eulerAngles.y, 3);
        Assert.Equal(MathF.Sqrt(20), View.transform.position.magnitude, 3);
        Input.mouseDelta = default;
        Step(KeyCode.W);
        Input.mouseScrollDelta = new(0, 1);
        Step();
        // One frame of W takes 0.4 off the distance, then one wheel click scales it by 0.85:
        // (4.472 - 0.4) × 0.85 ≈ 3.461.
        Assert.Equal((MathF.Sqrt(20) - 0.4f) * 0.85f, View.transform.position.magnitude, 3);
        for (var frame = 0; frame < 30; frame++)
            Step(KeyCode.Q);
        Assert.Equal((CameraRules.MaximumFov, CameraRules.MaximumFov), (View.fieldOfView, GameCamera.instance.m_skyCamera.fieldOfView));
    }

    [Fact]
    public void Pause_StopsGameTimeAndHoldsNearbyEffects()
    {
        Start();
        var fire = GameObject.Find("Fire");
        Step(KeyCode.F10);
        Step(KeyCode.P);
        // The fire's light is set to 5 after pausing. The next frame must keep time still, put the
        // light back to 1 and leave only the nearby fire paused.
        var day = EnvMan.instance.GetDayFraction();
        fire.GetComponent<Light>().intensity = 5;
        Step();
        Assert.True(Game.IsPaused());
        Assert.Equal((day, 1), (EnvMan.instance.GetDayFraction(), fire.GetComponent<Light>().intensity));
        Assert.True(fire.GetComponent<ParticleSystem>().isPaused);
        Assert.True(GameObject.Find("Far fire").GetComponent<ParticleSystem>().isPlaying);
        Step(KeyCode.P);
        Assert.False(Game.IsPaused());
        Assert.True(fire.GetComponent<ParticleSystem>().isPlaying);
    }

    [Fact]
    public void Time_MovesAnHourAndIsPainted()
    {
        Start();
        Step(KeyCode.F10);
        Step(KeyCode.X);
        // The painted fraction must be one hour, 1/24, past the game's own; from the scene's noon
        // that reads 13:00.
        Assert.Equal(EnvMan.instance.GetDayFraction() + 1f / 24, EnvMan.instance.paintedFraction, 4);
        Assert.StartsWith("Time 13:00", Overlay);
    }

    [Theory]
    [InlineData(true, "Clear")]
    [InlineData(false, "Natural")]
    public void Weather_ChangesOnlyInSinglePlayer(bool singlePlayer, string weather)
    {
        Start(singlePlayer: singlePlayer);
        Step(KeyCode.F10);
        Step(KeyCode.R);
        Assert.Contains("Weather " + weather, Overlay);
        // In multiplayer R changes nothing, so painted stays null.
        Assert.Equal(singlePlayer ? "Clear" : null, EnvMan.instance.painted?.m_name);
    }

    [Fact]
    public void Photo_IsSavedAsAPngInTheOutputDirectory()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Start("OutputDirectory = " + folder);
        Step(KeyCode.F10);
        Step(KeyCode.F11);
        // Checked one frame after F11: the folder must hold exactly one .png, and its full path
        // must show in the overlay.
        Step();
        var photo = Assert.Single(Directory.GetFiles(folder));
        Assert.EndsWith(".png", photo);
        Assert.Contains(photo, Overlay);
    }

    [Fact]
    public void Photo_ShowsWhySavingFailed()
    {
        // GetTempFileName creates a file, so creating the output directory at that path fails; the
        // overlay must show the message Directory.CreateDirectory gives there.
        var file = Path.GetTempFileName();
        Start("OutputDirectory = " + file);
        Step(KeyCode.F10);
        Step(KeyCode.F11);
        Step();
        Assert.Contains(Assert.ThrowsAny<IOException>(() => Directory.CreateDirectory(file)).Message, Overlay);
    }

    [Fact]
    public void Hints_LookLikeTheGameKeyHints()
    {
        Start();
        Step(KeyCode.F10);
        // The F10 key text must use the game's font and sit under an Image with the key background
        // sprite.
        var key = Plugin.Instance.gameObject.GetComponentsInChildren<TMP_Text>().First(text => text.text == "F10");
        Assert.Equal("Game font", key.font.name);
        Assert.Equal("Key background", key.transform.parent.GetComponent<Image>().sprite.name);
    }

    [Fact]
    public void Input_IsKeptFromTheGameWhileActive()
    {
        Start();
        var controller = Player.m_localPlayer.GetComponent<PlayerController>();
        Step(KeyCode.F10);
        Step(KeyCode.Space);
        // While active, the player, its controller, GetKey and GetButton all report no Space;
        // after toggling off, all four report it.
        Assert.Equal((false, false, false, false), (Player.m_localPlayer.TakeInput(), controller.TakeInput(), ZInput.GetKey(KeyCode.Space), ZInput.GetButton("Space")));
        Step(KeyCode.F10);
        Step(KeyCode.Space);
        Assert.Equal((true, true, true, true), (Player.m_localPlayer.TakeInput(), controller.TakeInput(), ZInput.GetKey(KeyCode.Space), ZInput.GetButton("Space")));
    }
}
