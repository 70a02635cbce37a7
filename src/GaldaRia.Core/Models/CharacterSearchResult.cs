/*
 * Immutable record pairing one page of character summaries with paging numbers.
 */
namespace GaldaRia.Core.Models;

public sealed record CharacterSearchResult(
    int Page,
    int PageSize,
    int Total,
    IReadOnlyList<CharacterSummary> Results);
