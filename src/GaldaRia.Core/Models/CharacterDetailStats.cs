/*
 * Immutable snapshot of optional character stats, stamped with an AsOf time.
 */
namespace GaldaRia.Core.Models;

public sealed record CharacterDetailStats(
    double? HoursSurvived,
    int? ZombieKills,
    double? Weight,
    DateTime AsOf);
