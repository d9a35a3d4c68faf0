/*
 * Calls the plug-in's parts directly: wheel and dolly arithmetic, photo paths and files, PNG
 * encoding, freezing of effects, weather, time, reset and hint layout. Tests that need the scene
 * load it themselves and build their own FrozenEffects or PhotoEnvironment.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimPhotoMode.Tests;

// The rules that the jobs rest on, through the first commit's own parts.
public sealed class RulesTests
{
    /// <summary>
    /// 3 stays 3 clicks, 240 reads as raw units of 120 a click and gives 2, anything past eight is
    /// held at 8, and NaN gives 0.
    /// </summary>
    [Theory]
    [InlineData(3f, 3f)]
    [InlineData(240f, 2f)]
    [InlineData(9.5f, 8f)]
    [InlineData(float.NaN, 0f)]
    public void WheelSteps_ReadsClicksOrRawUnitsWithinEight(float raw, float steps) => Assert.Equal(steps, CameraRules.WheelSteps(raw));

    /// <summary>
    /// Rows are distance, forward, wheel and result, with 40 as the maximum. A click in at 4 gives
    /// 3.4, a step of 0.6, but at 30 the step is only 1.5. 100 is held at 40, a click out at 0.1
    /// gives 0.125, and moving forward 5 from 1 stops at MinimumDistance.
    /// </summary>
    [Theory]
    [InlineData(4f, 0f, 1f, 3.4f)]
    [InlineData(100f, 0f, 1f, 40f)]
    [InlineData(30f, 0f, 1f, 28.5f)]
    [InlineData(0.1f, 0f, -1f, 0.125f)]
    [InlineData(1f, 5f, 0f, CameraRules.MinimumDistance)]
    public void Dolly_StepsWithDistanceWithinItsLimits(float distance, float forward, float wheel, float result) =>
        Assert.Equal(result, CameraRules.Dolly(distance, forward, wheel, 40f), 4);

    [Fact]
    public void DirectoryPath_ExpandsVariablesToAnAbsolutePath()
    {
        // The variable stays set for the whole process, and the relative result resolves against
        // the current directory.
        Environment.SetEnvironmentVariable("PHOTO_FOLDER", "photos");
        Assert.Equal(Path.GetFullPath("photos"), PhotoFiles.DirectoryPath("%PHOTO_FOLDER%"));
    }

    [Fact]
    public void Save_WritesTheBytesUnderAPngNameAndRefusesAnEmptyImage()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Save returns the path it wrote and stores the bytes unchanged; an empty array must
        // throw.
        var path = PhotoFiles.Save(folder, [1, 2, 3]);
        Assert.Equal(path, Assert.Single(Directory.GetFiles(folder)));
        Assert.EndsWith(".png", path);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        Assert.Throws<IOException>(() => PhotoFiles.Save(folder, []));
    }

    [Fact]
    public void EncodeOpaquePng_GivesAnRgbPngOfTheSameSize()
    {
        var frame = new Texture2D(3, 2, TextureFormat.RGBA32, false);
        // All pixels have alpha 0, yet the colour type must be 2, with no alpha. The slice starts
        // at 16: an 8-byte signature, then the header chunk's 4-byte length and 4-byte type.
        frame.SetPixels32([.. Enumerable.Repeat(new Color32(10, 20, 30, 0), 6)]);
        // The header's width, height, bit depth and colour type, 2 being RGB.
        Assert.Equal([0, 0, 0, 3, 0, 0, 0, 2, 8, 2], ScreenshotEncoding.EncodeOpaquePng(frame)[16..26]);
    }

    [Fact]
    public void Freeze_PausesOnlyPlayingSystemsNearbyAndResumesOnlyThem()
    {
        GameScene.Load(true);
        var fire = GameObject.Find("Fire").GetComponent<ParticleSystem>();
        var smoke = GameObject.Find("Smoke").GetComponent<ParticleSystem>();
        // Smoke is paused before freezing, so Resume must leave it paused while it restarts Fire,
        // which Freeze paused.
        smoke.Pause(false);
        var effects = new FrozenEffects();
        effects.Freeze(default, 30);
        Assert.True(fire.isPaused);
        Assert.True(GameObject.Find("Far fire").GetComponent<ParticleSystem>().isPlaying);
        effects.Resume();
        Assert.True(fire.isPlaying);
        Assert.True(smoke.isPaused);
    }

    [Fact]
    public void Hold_RepausesAndPutsTheFirstLightsBackButNotTheSun()
    {
        GameScene.Load(true);
        var fire = GameObject.Find("Fire");
        var sun = GameObject.Find("Sun").GetComponent<Light>();
        var effects = new FrozenEffects();
        effects.Freeze(default, 30);
        // Both lights are raised to 3 after the first Freeze. A second Freeze followed by Hold
        // must put the fire's light back to 1, the value the first Freeze saw, leave the sun at 3
        // and pause the fire again.
        fire.GetComponent<Light>().intensity = sun.intensity = 3;
        fire.GetComponent<ParticleSystem>().Play(false);
        effects.Freeze(default, 30);
        effects.Hold();
        Assert.Equal((1, 3), (fire.GetComponent<Light>().intensity, sun.intensity));
        Assert.True(fire.GetComponent<ParticleSystem>().isPaused);
    }

    [Fact]
    public void CycleWeather_RunsThroughTheStatesThatExistThenNatural()
    {
        GameScene.Load(true);
        var environment = new PhotoEnvironment();
        environment.Begin();
        // Select is lazy: CycleWeather runs only when ToArray enumerates seen, and enumerating it
        // again would cycle five more times.
        var seen = Enumerable.Range(0, 5).Select(_ =>
        {
            environment.CycleWeather();
            return environment.Weather;
        });
        Assert.Equal(["Clear", "Misty", "Rain", "SnowStorm", "Natural"], seen.ToArray());
    }

    [Fact]
    public void ShiftTime_WrapsAndReadsAsAClock()
    {
        GameScene.Load(true);
        var environment = new PhotoEnvironment();
        environment.Begin();
        // From noon, 0.5 + 0.75 = 1.25 wraps to 0.25, which reads as 06:00.
        environment.ShiftTime(0.75f);
        Assert.Equal("06:00", environment.Clock);
    }

    [Fact]
    public void Reset_RepaintsTheGameEnvironmentAndPutsWetBack()
    {
        GameScene.Load(true);
        var environment = new PhotoEnvironment();
        environment.Begin();
        // Clear at 0.75 is painted while the game's own fraction stays 0.5. Reset must then
        // repaint the scene's Overcast at 0.5 and put the global _Wet shader value back to 0 after
        // it was set to 1.
        environment.CycleWeather();
        environment.ShiftTime(0.25f);
        environment.Apply(false);
        Assert.Equal(("Clear", 0.75f, 0.5f), (EnvMan.instance.painted.m_name, EnvMan.instance.paintedFraction, EnvMan.instance.GetDayFraction()));
        Shader.SetGlobalFloat("_Wet", 1);
        environment.Reset();
        Assert.Equal(("Overcast", 0.5f, 0f), (EnvMan.instance.painted.m_name, EnvMan.instance.paintedFraction, Shader.GetGlobalFloat("_Wet")));
    }

    private static (RectTransform, NativePhotoHints) Hints(float width)
    {
        // A window of the given width and 600 high, plus a face Image that has a sprite.
        var window = new GameObject("Window", typeof(RectTransform)).GetComponent<RectTransform>();
        window.sizeDelta = new(width, 600);
        var face = new GameObject("Face", typeof(Image)).GetComponent<Image>();
        face.sprite = new Sprite();
        return (window, new NativePhotoHints(window, null, null, face));
    }

    [Fact]
    public void Add_GivesEachKeyOfABindingAFaceAndKeepsSeparatorsPlain()
    {
        var (window, hints) = Hints(1000);
        hints.Begin();
        hints.Add("Move", "Ctrl+Q/E");
        // The new row is the window's last child. After its first child, each token's single text
        // child is read and tagged as a key when the token has an Image.
        var tokens = window.Cast<Transform>().Last().Cast<Transform>().Skip(1)
            .Select(token => token.Cast<Transform>().Single().GetComponent<TMP_Text>().text + (token.GetComponent<Image>() ? " key" : ""));
        Assert.Equal(["Ctrl key", "+", "Q key", "/", "E key"], tokens.ToArray());
    }

    [Fact]
    public void Finish_WrapsRowsFirstOnTopWithTheStatusAboveAndHidesUnusedHints()
    {
        var (window, hints) = Hints(348);
        foreach (var count in new[] { 4, 3 })
        {
            hints.Begin();
            for (var i = 0; i < count; i++)
                hints.Add("Long label", "K");
            hints.Finish("Status");
        }
        var parts = window.Cast<RectTransform>().ToArray();
        // After four hints and then three in a 348-wide window, the first four children must sit
        // at falling heights 154, 106, 62 and 18, and the fifth, which the second pass doesn't
        // use, must be inactive.
        Assert.Equal([154f, 106f, 62f, 18f], parts[..4].Select(part => part.anchoredPosition.y).ToArray());
        Assert.False(parts[4].gameObject.activeInHierarchy);
    }
}
