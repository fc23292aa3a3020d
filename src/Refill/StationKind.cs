/*
 * Lists sixteen kinds of station as enum values, numbered from zero in the order written.
 */
namespace TortaTra.Refill;

internal enum StationKind
{
    Smelter,
    Kiln,
    BlastFurnace,
    CookingStation,
    Fermenter,
    Windmill,
    SpinningWheel,
    EitrRefinery,
    Campfire,
    Hearth,
    StandingTorch,
    WallTorch,
    Brazier,
    Bonfire,
    OtherFireplace,
    FrostFoundry,
}
