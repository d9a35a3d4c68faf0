/*
 * Pauses particle systems and snapshots non-directional lights within a radius of a point, holds
 * them while frozen, and restarts the paused particles on resume. Freeze records what it caught.
 * Hold must be called repeatedly: it re-pauses captured particles that started playing again and
 * writes the saved light values back. Resume plays the particles again and forgets everything. A
 * second Freeze before Resume does nothing, so the first capture stays in force.
 */
using UnityEngine;

namespace ValheimPhotoMode;

internal sealed class FrozenEffects
{
    private readonly System.Collections.Generic.List<ParticleSystem> particles = [];
    private readonly System.Collections.Generic.Dictionary<Light, LightState> lights = [];
    private bool frozen;

    internal void Freeze(Vector3 centre, float radius)
    {
        if (frozen)
            return;

        frozen = true;
        foreach (var particle in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
        {
            var offset = particle.transform.position - centre;
            // Distances are compared squared, so a radius of 10 admits offsets whose squared
            // length is at most 100. Idle systems are skipped, so Resume never starts one that was
            // not playing.
            if (offset.sqrMagnitude > radius * radius || !particle.isPlaying)
                continue;

            particles.Add(particle);
            particle.Pause(false);
        }

        foreach (var effectLight in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            // Directional lights are never captured, so Hold leaves them free to change.
            if (effectLight.type == LightType.Directional)
                continue;

            var offset = effectLight.transform.position - centre;
            if (offset.sqrMagnitude <= radius * radius)
                lights[effectLight] = new LightState
                {
                    Enabled = effectLight.enabled,
                    Intensity = effectLight.intensity,
                    Range = effectLight.range,
                    Color = effectLight.color
                };
        }
    }

    internal void Hold()
    {
        if (!frozen)
            return;

        foreach (var particle in particles)
            if (particle && particle.isPlaying)
                particle.Pause(false);

        foreach (var entry in lights)
            if (entry.Key)
            {
                var light = entry.Key;
                var saved = entry.Value;
                light.enabled = saved.Enabled;
                light.intensity = saved.Intensity;
                light.range = saved.Range;
                light.color = saved.Color;
            }
    }

    internal void Resume()
    {
        if (!frozen)
            return;

        foreach (var particle in particles)
            if (particle && particle.isPaused)
                particle.Play(false);
        particles.Clear();
        lights.Clear();
        frozen = false;
    }

    private struct LightState
    {
        internal bool Enabled;
        internal float Intensity;
        internal float Range;
        internal Color Color;
    }
}
