/*
 * Adds a photo mode to the game: a toggle key frees the game camera to orbit the local player, and
 * while it is on, configured keys dolly, change the field of view, pause the scene with nearby
 * effects held still, shift the time of day, cycle the weather and save a screenshot. Update runs
 * each frame: it tracks the player's position as the orbit's focus, reads keys through Read (which
 * raises ReadingInput around each read), and then refreshes the environment and the hints. Toggle
 * turns the game camera's pose into yaw, pitch, a unit direction and a distance, and ApplyCamera
 * turns those back into the camera's pose. Capture runs as a coroutine that hides the hints while
 * the screen is read and saved.
 */
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimPhotoMode;

[BepInPlugin(Guid, "Photo Mode", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Names both the plug-in and the Harmony instance that applies the patches in Awake.
    /// </summary>
    internal const string Guid = "photomode";
    /// <summary>
    /// Degrees of turn per unit of mouse axis, each frame.
    /// </summary>
    private const float Sensitivity = 3f;
    /// <summary>
    /// World units per second while the forward or back key is held; with a 0.1 s frame, holding W
    /// gives a step of 1 * 4 * 0.1 = 0.4.
    /// </summary>
    private const float DollySpeed = 4f;
    private const float FovSpeed = 30f;
    private const float MinimumFov = 1f;
    private const float MaximumDistance = 40f;
    /// <summary>
    /// Radius around the player within which the pause freezes effects.
    /// </summary>
    private const float EffectRadius = 30f;

    /// <summary>
    /// The static properties read through Instance, so they are false before Awake has run or once
    /// the plug-in's object is destroyed.
    /// </summary>
    internal static Plugin Instance;
    internal static bool ReadingInput;
    internal static bool CapturingInput => Instance && Instance.Active;
    internal static bool PauseScene => Instance && Instance.paused;

    private readonly PhotoEnvironment environment = new();
    private readonly FrozenEffects effects = new();
    private ConfigEntry<KeyCode> toggleKey, forwardKey, backKey, widerKey, narrowerKey, pauseKey, earlierKey, laterKey, weatherKey, captureKey;
    private ConfigEntry<string> outputDirectory;
    private RectTransform overlay;
    private NativePhotoHints hints;
    private Camera view;
    /// <summary>
    /// The direction is a unit vector in the camera's own frame, and ApplyCamera rotates it by the
    /// current yaw and pitch.
    /// </summary>
    private Vector3 focus, direction;
    private float yaw, pitch, distance, fov;
    private bool paused;
    /// <summary>
    /// Result text of the last capture, or its error, shown after the time and weather; it is
    /// cleared on each entry.
    /// </summary>
    private string message;

    internal bool Active { get; private set; }

    private void Awake()
    {
        Instance = this;
        toggleKey = Config.Bind("Keys", "Toggle", KeyCode.F10, "Enters and leaves photo mode.");
        forwardKey = Config.Bind("Keys", "Forward", KeyCode.W, "Moves the camera in towards the player.");
        backKey = Config.Bind("Keys", "Back", KeyCode.S, "Moves the camera out from the player.");
        widerKey = Config.Bind("Keys", "WiderView", KeyCode.Q, "Widens the field of view.");
        narrowerKey = Config.Bind("Keys", "NarrowerView", KeyCode.E, "Narrows the field of view.");
        pauseKey = Config.Bind("Keys", "Pause", KeyCode.P, "Pauses the scene and holds nearby effects still.");
        earlierKey = Config.Bind("Keys", "Earlier", KeyCode.Z, "Sets the time of day an hour earlier.");
        laterKey = Config.Bind("Keys", "Later", KeyCode.X, "Sets the time of day an hour later.");
        weatherKey = Config.Bind("Keys", "Weather", KeyCode.R, "Cycles the weather.");
        captureKey = Config.Bind("Keys", "Capture", KeyCode.F11, "Saves a photo.");
        outputDirectory = Config.Bind("General", "OutputDirectory", "", "Folder for photos; empty means Pictures, then Documents.");
        new Harmony(Guid).PatchAll();
    }

    private void Update()
    {
        if (!GameCamera.instance || !Player.m_localPlayer)
        {
            // Leaving the world ends photo mode, so the menus get their input back.
            if (Active)
                Toggle();
            return;
        }

        // The focus is refreshed before the toggle is read, so Toggle measures the camera's offset
        // from where the player is in this frame.
        focus = Player.m_localPlayer.transform.position;
        if (Read(toggleKey, true))
            Toggle();
        if (!Active)
            return;

        if (Read(pauseKey, true))
        {
            paused = !paused;
            if (paused)
                effects.Freeze(focus, EffectRadius);
            else
                effects.Resume();
        }
        // One twenty-fourth of a day is one hour.
        if (Read(earlierKey, true))
            environment.ShiftTime(-1f / 24);
        if (Read(laterKey, true))
            environment.ShiftTime(1f / 24);
        if (Read(weatherKey, true))
            environment.CycleWeather();
        if (Read(captureKey, true))
            StartCoroutine(Capture());

        yaw += Input.GetAxis("Mouse X") * Sensitivity;
        // Yaw is left unbounded, but pitch stops short of straight up or down. For example, pitch
        // 80 with a mouse Y of -5 gives 80 + 15 = 95, which clamps to 89.
        pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * Sensitivity, -89, 89);
        // Axis gives -1, 0 or 1, and it gives 0 when both keys are held.
        var forward = Axis(forwardKey, backKey) * DollySpeed * Time.unscaledDeltaTime;
        distance = CameraRules.Dolly(distance, forward, CameraRules.WheelSteps(Input.mouseScrollDelta.y), MaximumDistance);
        fov = Mathf.Clamp(fov + Axis(widerKey, narrowerKey) * FovSpeed * Time.unscaledDeltaTime, MinimumFov, CameraRules.MaximumFov);

        // While paused, the frozen effects are held again every frame.
        if (paused)
            effects.Hold();
        environment.Apply(paused);

        // The hints are rebuilt every frame between Begin and Finish, so they show the current
        // bindings and offer Resume in place of Pause while paused.
        hints.Begin();
        hints.Add("Exit", $"{toggleKey.Value}");
        hints.Add("Orbit", "Mouse");
        hints.Add("Dolly", $"{forwardKey.Value}/{backKey.Value}/Wheel");
        hints.Add("Field of view", $"{widerKey.Value}/{narrowerKey.Value}");
        hints.Add(paused ? "Resume" : "Pause", $"{pauseKey.Value}");
        hints.Add("Time", $"{earlierKey.Value}/{laterKey.Value}");
        hints.Add("Weather", $"{weatherKey.Value}");
        hints.Add("Photo", $"{captureKey.Value}");
        hints.Finish($"Time {environment.Clock}   Weather {environment.Weather}" + (message == null ? "" : "   " + message));
    }

    // ButtonsPatch lets only these reads through while the game's input is captured.
    private static bool Read(ConfigEntry<KeyCode> key, bool pressed = false)
    {
        // The finally block lowers the flag even when the read throws, so no later read is let
        // through by mistake.
        ReadingInput = true;
        try
        {
            // With pressed set, only the frame in which the key goes down counts; otherwise the
            // key counts for every frame it is held.
            return pressed ? ZInput.GetKeyDown(key.Value) : ZInput.GetKey(key.Value);
        }
        finally
        {
            ReadingInput = false;
        }
    }

    private static float Axis(ConfigEntry<KeyCode> positive, ConfigEntry<KeyCode> negative) =>
        (Read(positive) ? 1 : 0) - (Read(negative) ? 1 : 0);

    private void Toggle()
    {
        Active = !Active;
        if (Active)
        {
            view = GameCamera.instance.GetComponent<Camera>();
            var pose = view.transform;
            var angles = pose.rotation.eulerAngles;
            // Euler x comes in as 0 to 360, so angles above 180 are mapped to negative values to
            // fit the ±89 clamp; 335 becomes -25.
            pitch = angles.x > 180 ? angles.x - 360 : angles.x;
            yaw = angles.y;
            // The offset from the focus is kept in the camera's own frame, so the photo camera
            // starts where the game's was and orbits from there.
            var offset = Quaternion.Inverse(pose.rotation) * (pose.position - focus);
            distance = offset.magnitude;
            direction = offset * (1 / distance);
            fov = view.fieldOfView;
            message = null;
            environment.Begin();
            // The overlay is built on the first entry only and is reused after that.
            if (!overlay)
                BuildHints();
        }
        else
        {
            environment.Reset();
            effects.Resume();
            // Clearing paused makes the next entry start unpaused.
            paused = false;
        }
        overlay.gameObject.SetActive(Active);
    }

    internal void ApplyCamera(Camera sky)
    {
        var rotation = Quaternion.Euler(pitch, yaw, 0);
        // With unchanged yaw and pitch, this puts the camera back at the pose captured in Toggle.
        view.transform.position = focus + rotation * (direction * distance);
        view.transform.rotation = rotation;
        view.fieldOfView = fov;
        // The sky camera follows the rotation and field of view but not the position.
        if (!sky)
            return;
        sky.transform.rotation = rotation;
        sky.fieldOfView = fov;
    }

    private void BuildHints()
    {
        overlay = new GameObject("Photo mode overlay", typeof(RectTransform), typeof(Canvas)).GetComponent<RectTransform>();
        overlay.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        overlay.SetParent(transform, false);
        // The game's key-hint HUD lends its key and label texts, so the hints look like its own.
        var hud = GameObject.Find("KeyHints");
        // Inactive HUD texts are searched as well. If no KeyHints object is found, the key, label
        // and background passed on are null or defaults.
        var texts = hud ? hud.GetComponentsInChildren<TMP_Text>(true) : [];
        var key = texts.FirstOrDefault(text => text.name == "Key");
        hints = new(overlay, key, texts.FirstOrDefault(text => text.name == "Label"), NativePhotoHints.FindKeyBackground(key));
    }

    private IEnumerator Capture()
    {
        // The hints stay out of the photo: the frame is read once they are hidden and drawn.
        overlay.gameObject.SetActive(false);
        yield return new WaitForEndOfFrame();
        try
        {
            // The texture is destroyed in finally, so it is freed even when encoding throws.
            var frame = ScreenCapture.CaptureScreenshotAsTexture();
            byte[] png;
            try
            {
                png = ScreenshotEncoding.EncodeOpaquePng(frame);
            }
            finally
            {
                Destroy(frame);
            }
            message = PhotoFiles.Save(PhotoFiles.DirectoryPath(outputDirectory.Value), png);
        }
        catch (System.Exception error)
        {
            // Any failure becomes the status text instead of stopping the coroutine.
            message = error.Message;
        }
        // The overlay goes back to the current state, so it stays hidden if photo mode was left
        // while waiting.
        overlay.gameObject.SetActive(Active);
    }
}
