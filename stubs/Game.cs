// Stand-in for the game's own classes that the add-on names, and the game's side of a small scene
// for the example and the tests. The methods that the add-on patches keep their names and are
// never inlined, so Harmony's patch is what runs; the game's frame calls them.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Game
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPaused() => false;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public float m_fov = 65;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateFOV();
    }

    // The game's own view: behind and above the local player, looking down a little.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        transform.position = Player.m_localPlayer.transform.position + new Vector3(0, 2, -4);
        transform.rotation = m_skyCamera.transform.rotation = Quaternion.Euler(25, 0, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFOV() => GetComponent<Camera>().fieldOfView = m_skyCamera.fieldOfView = m_fov;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ScreenShot()
    {
    }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Awake() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public sealed class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public static class ZInput
{
    private static System.Collections.Generic.HashSet<KeyCode> held = [], previous = [];

    // Called by the host once a frame with the keys held during it.
    public static void Hold(params KeyCode[] keys) => (previous, held) = (held, [.. keys]);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => held.Contains(key) && !previous.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => !held.Contains(key) && previous.Contains(key);

    // A button is named here by its key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => System.Enum.TryParse<KeyCode>(name, out var key) && held.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => System.Enum.TryParse<KeyCode>(name, out var key) && held.Contains(key) && !previous.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => System.Enum.TryParse<KeyCode>(name, out var key) && !held.Contains(key) && previous.Contains(key);
}

public sealed class EnvSetup
{
    public string m_name;
    public GameObject[] m_psystems;
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public System.Collections.Generic.List<EnvSetup> m_environments = [];
    public float m_sunHorizonTransitionL = 0.04f, m_sunHorizonTransitionH = 0.04f, m_dayLengthSec = 1200;
    private float m_smoothDayFraction = 0.5f;
    private GameObject[] m_currentPSystems;

    // What was painted last, and at which day fraction.
    public EnvSetup painted;
    public float paintedFraction;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!Game.IsPaused())
            m_smoothDayFraction = Mathf.Repeat(m_smoothDayFraction + Time.unscaledDeltaTime / m_dayLengthSec, 1);
    }

    public float GetDayFraction() => m_smoothDayFraction;

    // The game's own weather here is the first environment.
    public EnvSetup GetCurrentEnvironment() => m_environments[0];

    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        painted = env;
        paintedFraction = m_smoothDayFraction;
        m_currentPSystems = env.m_psystems;
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool IsSinglePlayer;

    private void Awake() => instance = this;
}

public static class GameScene
{
    // Unloads whatever scene was there and sets up a small world: the local player by a camp fire,
    // a far fire, the sun, the cameras, the weather and the key-hint HUD.
    public static void Load(bool singlePlayer)
    {
        foreach (var old in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            Object.DestroyImmediate(old);
        // Twice, so neither this frame nor the last holds a key.
        ZInput.Hold();
        ZInput.Hold();
        Input.mouseDelta = Input.mouseScrollDelta = Vector2.zero;
        Shader.SetGlobalFloat("_Wet", 0);

        new GameObject("Network", typeof(ZNet));
        ZNet.IsSinglePlayer = singlePlayer;
        new GameObject("Player", typeof(Player), typeof(PlayerController));
        Effect("Fire", new(2, 0, 1), LightType.Point);
        Effect("Smoke", new(2, 3, 1), null);
        Effect("Far fire", new(200, 0, 0), LightType.Point);
        new GameObject("Sun", typeof(Light)).GetComponent<Light>().type = LightType.Directional;

        var camera = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera)).GetComponent<GameCamera>();
        camera.m_skyCamera = new GameObject("Sky Camera", typeof(Camera)).GetComponent<Camera>();
        camera.UpdateCamera(0);
        camera.UpdateFOV();

        new GameObject("Environment", typeof(EnvMan)).GetComponent<EnvMan>().m_environments =
            [.. new[] { "Overcast", "Clear", "Misty", "Rain", "SnowStorm" }.Select(name => new EnvSetup { m_name = name, m_psystems = [Effect(name + " particles", default, null)] })];

        var font = new TMP_FontAsset { name = "Game font" };
        var hud = new GameObject("KeyHints", typeof(RectTransform));
        var hint = new GameObject("Hint", typeof(RectTransform));
        hint.transform.SetParent(hud.transform, false);
        var face = new GameObject("Key face", typeof(RectTransform), typeof(Image));
        face.transform.SetParent(hint.transform, false);
        face.GetComponent<Image>().sprite = new Sprite { name = "Key background" };
        foreach (var (name, parent) in new[] { ("Key", face), ("Label", hint) })
        {
            var text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            text.transform.SetParent(parent.transform, false);
            text.font = font;
            text.text = name == "Key" ? "E" : "Use";
        }
    }

    private static GameObject Effect(string name, Vector3 position, LightType? light)
    {
        var effect = new GameObject(name, typeof(ParticleSystem));
        effect.transform.position = position;
        effect.GetComponent<ParticleSystem>().Play(true);
        if (light.HasValue)
            effect.AddComponent<Light>().type = light.Value;
        return effect;
    }
}
