/*
 * Holds one registered status: a fixed id, PNG bytes and tint, plus the Duration and ExpiresAt
 * that Activate and Hide write and the host reads every frame.
 */
using UnityEngine;

namespace NativeStatusUI
{
    internal sealed class StatusDefinition
    {
        internal StatusDefinition(string id, byte[] png, Color color)
        {
            Id = id;
            Png = png;
            Color = color;
        }

        internal string Id { get; }
        internal byte[] Png { get; }
        internal Color Color { get; }
        internal float Duration { get; set; }
        internal float ExpiresAt { get; set; }
    }
}
