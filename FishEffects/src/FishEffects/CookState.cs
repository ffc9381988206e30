/*
 * Three cooking bands derived from a fish's cookness value.
 */
namespace FishEffects;

internal enum CookState
{
    Raw = 0,
    Cooked = 1,
    Burnt = 2,
}
