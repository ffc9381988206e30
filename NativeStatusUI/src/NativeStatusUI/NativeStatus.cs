/*
 * Keeps a registry of custom status icons, each a PNG mask and a tint, together with their timers,
 * and mirrors them into the game's vitals UI once that UI exists. Register stores a definition in
 * insertion order and forwards it to the current host if one is attached. Attach creates a host on
 * the fire widget and replays every registered definition, so statuses registered before or after
 * the UI loads both get views. Activate and Hide only change timer fields on the shared
 * definition, which the host reads each frame through GetPercent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NativeStatusUI
{
    public static class NativeStatus
    {
        private static readonly Dictionary<string, StatusDefinition> Definitions = new(StringComparer.Ordinal);
        /// <summary>
        /// Records registration order, because Dictionary enumeration order is not guaranteed;
        /// Attach replays from this list so icons are created in the same order.
        /// </summary>
        private static readonly List<string> Order = new();
        private static NativeStatusHost _host;

        public static void Register(string id, byte[] png, Color color)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("A status identifier is required.", nameof(id));
            if (png == null || png.Length == 0)
                throw new ArgumentException("A PNG mask is required.", nameof(png));
            if (Definitions.ContainsKey(id))
                throw new InvalidOperationException($"Native status '{id}' is already registered.");

            // The PNG array is cloned so later changes to the caller's array cannot alter the
            // stored mask.
            var definition = new StatusDefinition(id, (byte[])png.Clone(), color);
            Definitions.Add(id, definition);
            Order.Add(id);
            _host?.Add(definition);
        }

        public static void Activate(string id, float durationSeconds)
        {
            if (!Definitions.TryGetValue(id, out var definition))
                throw new KeyNotFoundException($"Native status '{id}' is not registered.");
            if (durationSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(durationSeconds), "Duration must be positive.");

            // Re-activating restarts from full. Example: at Time.time 10 with 60 seconds,
            // ExpiresAt is 70; at time 40 the percent is (70-40)/60 = 0.5.
            definition.Duration = durationSeconds;
            definition.ExpiresAt = Time.time + durationSeconds;
        }

        public static void Hide(string id)
        {
            if (Definitions.TryGetValue(id, out var definition))
            {
                // A zero duration makes CalculatePercent return 0, so the host hides the view on
                // its next Update; unknown ids are ignored rather than thrown.
                definition.Duration = 0f;
                definition.ExpiresAt = 0f;
            }
        }

        internal static void Attach(
            CanvasGroup poisonGroup,
            CanvasGroup fireGroup,
            Image fireImage,
            Image firePercent,
            Image firePercentLerped)
        {
            // Each Attach adds a new host component to the fire widget and replaces _host, so the
            // host's OnDestroy runs when that UI object is destroyed.
            var host = fireGroup.gameObject.AddComponent<NativeStatusHost>();
            host.Initialize(poisonGroup, fireGroup, fireImage, firePercent, firePercentLerped);
            _host = host;

            foreach (var id in Order)
                host.Add(Definitions[id]);
        }

        internal static float GetPercent(StatusDefinition definition, float now) =>
            CalculatePercent(definition.Duration, definition.ExpiresAt, now);

        internal static void Detach(NativeStatusHost host)
        {
            if (_host == host)
                _host = null;
        }

        internal static void Validate()
        {
            // Self-check run at load: half elapsed gives 0.5, zero duration gives 0, a past expiry
            // clamps to 0, and a zero native offset with an 80-wide icon must fall back to a
            // non-zero step of (80, 0).
            var spacing = NativeStatusHost.ResolveSpacing(Vector2.zero, new(80, 80));
            if (CalculatePercent(60, 60, 30) != .5f || CalculatePercent(0, 60, 30) != 0 ||
                CalculatePercent(60, 30, 60) != 0 || spacing.sqrMagnitude <= Mathf.Epsilon)
                throw new InvalidOperationException("NativeStatusUI duration validation failed.");
        }

        /// <summary>
        /// Remaining time over total, clamped to 0..1. Example: duration 60, expires 60, now 30
        /// gives 0.5; once now passes ExpiresAt the negative ratio clamps to 0.
        /// </summary>
        private static float CalculatePercent(float duration, float expiresAt, float now) =>
            duration > 0 ? Mathf.Clamp01((expiresAt - now) / duration) : 0f;
    }
}
