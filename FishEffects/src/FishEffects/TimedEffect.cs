/*
 * Effect kinds a food can grant, stored as one byte.
 */
namespace FishEffects;

internal enum TimedEffect : byte
{
    None = 0,
    Regeneration = 1,
    Agility = 2,
    FastBite = 3,
    Resistance = 4,
    Slowness = 5,
    Luck = 6,
}
