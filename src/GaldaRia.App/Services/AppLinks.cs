/*
 * Holds constant URLs for the Discord invite and the community website.
 */
namespace GaldaRia.App.Services;

public static class AppLinks
{
    public const string DiscordUrl = "https://discord.gg/exampleinvite";

    public const string WebsiteUrl = "https://community.example/";
}
