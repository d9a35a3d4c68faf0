/*
 * Overrides time of day and weather for photo mode, only in single-player sessions, by repainting
 * the environment manager through its private fields and SetEnv. Begin captures the manager, the
 * available weather presets and the global wetness. ShiftTime and CycleWeather only change the
 * overrides; Apply must run every frame to paint them. Reset drops the overrides and, if anything
 * was painted, repaints the natural environment and restores the wetness.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimPhotoMode;

internal sealed class PhotoEnvironment
{
    private static readonly FieldInfo SmoothDayFraction = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");
    private static readonly MethodInfo SetEnv = AccessTools.Method(typeof(EnvMan), "SetEnv");
    private static readonly FieldInfo CurrentParticles = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
    private readonly System.Collections.Generic.List<EnvSetup> weather = [];
    private readonly System.Collections.Generic.Dictionary<ParticleSystem, bool> simulated = [];
    private EnvMan owner;
    /// <summary>
    /// -1 means natural weather; otherwise this is an index into the weather list.
    /// </summary>
    private int selection = -1;
    /// <summary>
    /// Null means the natural clock; otherwise a day fraction in the range 0 up to, but not
    /// including, 1.
    /// </summary>
    private float? time;
    private bool applied;
    private float wet;

    internal static bool Allowed => ZNet.instance && ZNet.IsSinglePlayer;
    internal string Weather => selection >= 0 ? weather[selection].m_name : "Natural";
    internal string Clock
    {
        get
        {
            if (!time.HasValue)
                return "Natural";
            // A day fraction of 0.3 gives 432 minutes of a 1440-minute day, shown as 07:12.
            var minutes = Mathf.FloorToInt(time.Value * 1440);
            return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }
    }

    internal void Begin()
    {
        owner = EnvMan.instance;
        selection = -1;
        time = null;
        applied = false;
        weather.Clear();
        // The overrides are cleared before this check, so Begin cancels earlier photo settings
        // even when photo controls are unavailable.
        if (!owner || !Allowed)
            return;

        // Use only the game's authored weather states that exist in the running environment manager.
        foreach (var name in new[] { "Clear", "Heath clear", "Misty", "LightRain", "Rain", "ThunderStorm", "Snow", "SnowStorm" })
        {
            var setup = owner.m_environments.FirstOrDefault(e => e.m_name == name);
            if (setup != null)
                weather.Add(setup);
        }
        wet = Shader.GetGlobalFloat("_Wet");
    }

    internal void ShiftTime(float amount)
    {
        if (!Allowed || !owner)
            return;
        // The first shift builds on the game's current fraction and later shifts build on the
        // override. The value wraps past midnight, so 0.95 plus 0.1 gives 0.05.
        time = Mathf.Repeat((time.HasValue ? time.Value : owner.GetDayFraction()) + amount, 1f);
    }

    internal void CycleWeather()
    {
        if (!Allowed || !owner)
            return;
        RestoreParticles();
        selection++;
        // Cycling steps through each preset and then back to natural.
        if (selection >= weather.Count)
            selection = -1;
        // Once neither override is active, the natural environment is painted back immediately.
        if (selection < 0 && !time.HasValue)
            Reset();
    }

    internal void Apply(bool frozen)
    {
        if (!Allowed)
        {
            Reset();
            return;
        }
        // Nothing is painted when the manager was replaced since Begin or when nothing is
        // overridden.
        if (!owner || owner != EnvMan.instance || (!time.HasValue && selection < 0))
            return;

        // Outside a pause the weather particles run on their own again.
        if (!frozen)
            RestoreParticles();
        applied = true;
        // Either override can stand alone: a missing time uses the game's day fraction, and
        // natural weather uses the game's current environment.
        var fraction = time ?? owner.GetDayFraction();
        var target = selection < 0 ? owner.GetCurrentEnvironment() : weather[selection];
        Paint(target, fraction);

        // While paused, advance the selected weather's active particle systems by unscaled time, remembering whether each was playing before.
        if (frozen && selection >= 0 && weather[selection].m_psystems != null)
        {
            foreach (var prefab in weather[selection].m_psystems)
                if (prefab && prefab.activeInHierarchy)
                    foreach (var particle in prefab.GetComponentsInChildren<ParticleSystem>())
                    {
                        // Only the first frame records the playing state, so RestoreParticles
                        // later restarts only systems that were playing when stepping began.
                        if (!simulated.ContainsKey(particle))
                            simulated[particle] = particle.isPlaying;
                        // Each step is capped at 0.05 seconds, and the false restart argument
                        // continues from the current state.
                        particle.Simulate(Mathf.Min(Time.unscaledDeltaTime, 0.05f), false, false, false);
                    }
        }
    }

    private void RestoreParticles()
    {
        foreach (var entry in simulated)
            if (entry.Key && entry.Value && entry.Key.isPaused)
                entry.Key.Play(false);
        simulated.Clear();
    }

    private void Paint(EnvSetup env, float fraction)
    {
        if (env == null)
            return;

        var outgoing = (GameObject[])CurrentParticles.GetValue(owner);
        // Day, night, morning and evening weights follow the selected fraction.
        var night = Mathf.Sqrt(Mathf.Max(1 - Mathf.Clamp01(fraction / 0.25f), Mathf.Clamp01((fraction - 0.75f) / 0.25f)));
        var day = Mathf.Sqrt(1 - Mathf.Clamp01(Mathf.Abs(fraction - 0.5f) / 0.25f));
        // Morning is 1 at 0.26 and reaches 0 at m_sunHorizonTransitionL before or
        // m_sunHorizonTransitionH after it. Evening does the same around 0.74 with the two widths
        // swapped.
        var morning = Mathf.Min(1 - Mathf.Clamp01((fraction - 0.26f) / -owner.m_sunHorizonTransitionL), 1 - Mathf.Clamp01((fraction - 0.26f) / owner.m_sunHorizonTransitionH));
        var evening = Mathf.Min(1 - Mathf.Clamp01((fraction - 0.74f) / -owner.m_sunHorizonTransitionH), 1 - Mathf.Clamp01((fraction - 0.74f) / owner.m_sunHorizonTransitionL));
        var total = day + night + morning + evening;
        // SetEnv reads the smoothed day fraction; present the selected one while painting and restore the game's value afterwards.
        var ordinaryFraction = (float)SmoothDayFraction.GetValue(owner);
        try
        {
            SmoothDayFraction.SetValue(owner, fraction);
            // The weights are passed normalized to sum to one.
            SetEnv.Invoke(owner, [env, day / total, night / total, morning / total, evening / total, Time.unscaledDeltaTime]);
        }
        finally
        {
            // The game's own value is restored even if SetEnv throws.
            SmoothDayFraction.SetValue(owner, ordinaryFraction);
        }

        // SetEnv may swap the weather particle systems; clear only the
        // systems no longer selected, selected ones are reused.
        ClearOutgoingWeather(outgoing, (GameObject[])CurrentParticles.GetValue(owner));
    }

    private static void ClearOutgoingWeather(GameObject[] outgoing, GameObject[] incoming)
    {
        // Nothing is cleared when there were no earlier systems or the manager still holds the
        // same array.
        if (outgoing == null || ReferenceEquals(outgoing, incoming))
            return;

        var keep = new System.Collections.Generic.HashSet<ParticleSystem>();
        if (incoming != null)
            foreach (var prefab in incoming)
                if (prefab)
                    foreach (var particle in prefab.GetComponentsInChildren<ParticleSystem>(true))
                        keep.Add(particle);
        foreach (var prefab in outgoing)
            if (prefab)
                foreach (var particle in prefab.GetComponentsInChildren<ParticleSystem>(true))
                    if (!keep.Contains(particle))
                        particle.Clear(false);
    }

    internal void Reset()
    {
        RestoreParticles();
        time = null;
        selection = -1;
        // Nothing was painted since the last reset, so the game's environment needs no repaint.
        if (!applied)
            return;
        applied = false;

        if (owner && owner == EnvMan.instance)
            try
            {
                // Repaint the game's current environment at its own day fraction.
                Paint(owner.GetCurrentEnvironment(), owner.GetDayFraction());
            }
            finally
            {
                // Put back the wetness value saved when photo mode began.
                Shader.SetGlobalFloat("_Wet", wet);
            }
    }
}
