/*
 * Harmony patches that hand the game camera, cursor, pause state and input over to the plugin,
 * keyed on static state on Plugin. While Plugin.Instance is Active, the game's camera,
 * field-of-view and mouse-capture updates are skipped, and ApplyCamera drives the camera instead.
 * While CapturingInput is set, UI event updates, the native screenshot, local player input and
 * ZInput button and key queries are all blocked. ReadingInput lets the ZInput queries through
 * during capture, and PauseScene makes Game.IsPaused report true.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimPhotoMode;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
internal static class CameraPatch
{
    private static bool Prefix(Camera ___m_skyCamera)
    {
        // With no plugin instance, or one that is not active, returning true lets the game's own
        // camera update run.
        if (!Plugin.Instance || !Plugin.Instance.Active) return true;
        Plugin.Instance.ApplyCamera(___m_skyCamera);
        // Returning false skips the original, so the game does not overwrite what ApplyCamera set
        // this frame.
        return false;
    }
}

[HarmonyPatch(typeof(UnityEngine.EventSystems.EventSystem), "Update")]
internal static class UiInputPatch
{
    private static bool Prefix() => !Plugin.CapturingInput;
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateFOV))]
internal static class FovPatch
{
    private static bool Prefix()
    {
        return !Plugin.Instance || !Plugin.Instance.Active;
    }
}

[HarmonyPatch(typeof(GameCamera), "ScreenShot")]
internal static class NativeCapturePatch
{
    private static bool Prefix() => !Plugin.CapturingInput;
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
internal static class CursorPatch
{
    private static bool Prefix()
    {
        return !Plugin.Instance || !Plugin.Instance.Active;
    }
}

[HarmonyPatch(typeof(Game), nameof(Game.IsPaused))]
internal static class PausePatch
{
    private static void Postfix(ref bool __result)
    {
        // This only ever forces true, so a pause the game already reports is kept.
        if (Plugin.PauseScene) __result = true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
internal static class PlayerInputPatch
{
    private static void Postfix(Player __instance, ref bool __result)
    {
        // Only the local player's input is blocked; other Player instances keep their own result.
        if (__instance == Player.m_localPlayer && Plugin.CapturingInput) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
internal static class ControllerPatch
{
    private static void Postfix(Player ___m_character, ref bool __result)
    {
        if (___m_character == Player.m_localPlayer && Plugin.CapturingInput) __result = false;
    }
}

[HarmonyPatch]
internal static class ButtonsPatch
{
    /// <summary>
    /// One Prefix covers all six overloads: the string button-name queries and the
    /// KeyCode-plus-bool key queries.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
            yield return AccessTools.Method(typeof(ZInput), name, new[] { typeof(string) });

        foreach (string name in new[] { "GetKey", "GetKeyDown", "GetKeyUp" })
            yield return AccessTools.Method(typeof(ZInput), name, new[] { typeof(KeyCode), typeof(bool) });
    }

    private static bool Prefix(ref bool __result)
    {
        // ReadingInput lets the plugin's own reads through while capture is blocking everyone
        // else.
        if (Plugin.ReadingInput || !Plugin.CapturingInput) return true;
        __result = false;
        return false;
    }
}
