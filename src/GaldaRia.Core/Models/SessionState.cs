/*
 * Enumerates session phases, player kinds and staff access levels as integer-backed values.
 */
namespace GaldaRia.Core.Models;

public enum SessionState
{
    None,
    Queued,
    Joining,
    Online,
    Leaving,
}

public enum PlayerType
{
    Character,
    Staff,
}

public enum StaffAccessLevel
{
    None,
    Observer,
    Gm,
    Moderator,
    Admin,
}
