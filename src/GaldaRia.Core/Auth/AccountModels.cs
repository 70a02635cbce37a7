/*
 * Stores account entries with optional identity details and the id of the active one.
 */
using System;
using System.Collections.Generic;

namespace GaldaRia.Core.Auth;

public sealed record AccountRecord(
    string Id,
    string? DiscordId,
    string? DisplayName,
    string? AvatarHash,
    DateTimeOffset AddedAt
);

public sealed class AccountIndexFile
{
    /// <summary>
    /// Nothing here checks this id against the entries in Accounts.
    /// </summary>
    public string? ActiveAccountId { get; set; }
    public List<AccountRecord> Accounts { get; set; } = new();
}
