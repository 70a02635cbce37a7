/*
 * Immutable record of a user's identity, staff access and ban or restriction flags; AvatarUrl
 * defaults to null.
 */
namespace GaldaRia.Core.Models;

public sealed record Me(
    string DiscordId,
    string Username,
    string? Avatar,
    bool IsStaff,
    StaffAccessLevel StaffAccessLevel,
    bool IsBanned,
    bool IsRestricted,
    string? AvatarUrl = null);
