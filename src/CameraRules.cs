using System;

namespace ValheimPhotoMode;

internal static class CameraRules
{
    internal const float MinimumDistance = 0.12f;
    internal const float MaximumFov = 130f;

    // Hardware wheels report clicks; precision devices may report raw units of 120 per click. Large magnitudes are treated as raw units, and non-finite samples count as no movement.
    internal static float WheelSteps(float raw)
    {
        if (float.IsNaN(raw) || float.IsInfinity(raw))
            return 0f;

        // Any magnitude of 10 or more is read as raw units, so 240 becomes 2 steps while 3 stays 3
        // clicks; the result is clamped to at most 8 steps either way.
        var steps = Math.Abs(raw) >= 10f ? raw / 120f : raw;
        return Math.Max(-8f, Math.Min(8f, steps));
    }

    // The dolly step scales with distance, so close approaches slow down; the result stays between MinimumDistance and the maximum.
    internal static float Dolly(float distance, float forward, float wheel, float maximum)
    {
        // Example: at distance 4 the step is 0.6 units per click; it never drops below 0.025 or
        // exceeds 1.5.
        var step = Math.Max(0.025f, Math.Min(1.5f, distance * 0.15f));
        return Math.Max(MinimumDistance, Math.Min(maximum, distance - forward - wheel * step));
    }
}
