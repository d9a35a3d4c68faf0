// The host's part: the game's scene from the stand-ins ("--client" makes it a multiplayer client),
// the plug-in loaded as the loader loads it, then one frame per line of standard input: the
// KeyCode names held during it, and "wheel N" and "mouse DX DY" if given.
using System;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using ValheimPhotoMode;

GameScene.Load(!args.Contains("--client"));
PluginLoader.Load(typeof(Plugin).Assembly);
var shown = "";
for (var (line, frame) = (Console.ReadLine(), 1); line != null; (line, frame) = (Console.ReadLine(), frame + 1))
{
    var keys = new System.Collections.Generic.List<KeyCode>();
    Input.mouseDelta = Input.mouseScrollDelta = Vector2.zero;
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    for (var i = 0; i < words.Length; i++)
        if (words[i] == "wheel")
            Input.mouseScrollDelta = new(0, float.Parse(words[++i]));
        else if (words[i] == "mouse")
            Input.mouseDelta = new(float.Parse(words[++i]), float.Parse(words[++i]));
        else if (Enum.TryParse<KeyCode>(words[i], true, out var key))
            keys.Add(key);
        else
            Console.WriteLine($"unknown key {words[i]}");
    ZInput.Hold([.. keys]);
    Frame.Run(0.1f);

    var camera = GameCamera.instance.GetComponent<Camera>();
    var env = EnvMan.instance;
    Console.WriteLine($"{frame}: photo {(Plugin.Instance.Active ? "on" : "off")} | camera {Show(camera.transform.position)} rotation {Show(camera.transform.rotation.eulerAngles)} fov {camera.fieldOfView:0.#} | paused {Game.IsPaused()} | painted {env.painted?.m_name ?? "nothing"} at day {env.paintedFraction:0.000} | player input {Player.m_localPlayer.TakeInput()}");

    // The overlay's texts, a line for each height on the screen from the top down.
    var screen = string.Join("\n", Plugin.Instance.transform.Cast<Transform>().SelectMany(overlay => overlay.Cast<Transform>())
        .Where(part => part.gameObject.activeInHierarchy)
        .GroupBy(part => ((RectTransform)part).anchoredPosition.y).OrderByDescending(row => row.Key)
        .Select(row => "   " + string.Join("   ", row.Select(part => string.Join(" ", part.gameObject.GetComponentsInChildren<TMP_Text>().Select(text => text.text))))));
    if (screen != shown)
        Console.WriteLine(screen.Length == 0 ? "   (no overlay)" : screen);
    shown = screen;
}

static string Show(Vector3 value) => $"({value.x:0.##}, {value.y:0.##}, {value.z:0.##})";
