/*
 * Defines the values for a character's lifecycle status and play style.
 */
namespace GaldaRia.Core.Models;

public enum CharacterStatus
{
    PendingReview,
    PendingAdjustment,
    PendingAlive,
    Alive,
    Graveyard,
    PendingDeletion,
}

public enum PlayStyle
{
    Peaceful,
    Typical,
    Violent,
}
