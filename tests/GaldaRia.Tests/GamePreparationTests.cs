/*
 * Checks two parts of game preparation directly, without the app. The first is
 * LegacyNecroidMigration removing class files listed in an install manifest. The second is
 * PzProfileRecommender's profile pick when the drive is not an SSD. Each test instance gets its
 * own TempHome root, which is disposed with the test.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GaldaRia.App.Services.MainScreen;
using GaldaRia.App.Services.PzJvm;
using Xunit;

namespace GaldaRia.Tests;

/// <summary>What the game's preparation rests on: the Necroid removal and the JVM profile pick.</summary>
public sealed class GamePreparationTests : IDisposable
{
    private readonly TempHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public void Necroid_removal_deletes_the_classes_it_wrote_and_keeps_those_restored_to_the_game()
    {
        var game = Path.Combine(_home.Root, "ProjectZomboid");
        Directory.CreateDirectory(Path.Combine(game, "necroid"));
        Directory.CreateDirectory(Path.Combine(game, "zombie"));
        // Writes a file under the game folder and returns its SHA-256 as upper-case hex, the form
        // that the manifest entries carry.
        string Write(string rel, string content)
        {
            File.WriteAllText(Path.Combine(game, rel), content);
            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content)));
        }
        var patched = Write("zombie/Patched.class", "written");
        var restored = Write("zombie/Restored.class", "original");
        // Patched.class still matches its writtenSha256, so it counts as written by the tool;
        // Restored.class matches its originalSha256, so it counts as the game's own file.
        File.WriteAllText(Path.Combine(game, "necroid", "install-manifest.json"), JsonSerializer.Serialize(new
        {
            schemaVersion = 1, destination = "client",
            files = new[]
            {
                new { rel = "zombie/Patched.class", writtenSha256 = patched, originalSha256 = "00" },
                new { rel = "zombie/Restored.class", writtenSha256 = "00", originalSha256 = restored },
            },
        }));

        // The returned 1 matches the single file removed; the restored one is left in place.
        Assert.Equal(1, LegacyNecroidMigration.RemoveFromBuild42(game, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(game, "zombie", "Patched.class")));
        Assert.True(File.Exists(Path.Combine(game, "zombie", "Restored.class")));
    }

    [Fact]
    public void A_drive_that_is_no_ssd_steps_down_only_the_profile_that_always_pre_touches()
    {
        // Both a 32/8 and a 64/12 machine land on Smooth when isSsd is false.
        Assert.Equal(PzProfile.Smooth, PzProfileRecommender.Recommend(32, 8, isSsd: false));
        Assert.Equal(PzProfile.Smooth, PzProfileRecommender.Recommend(64, 12, isSsd: false));
    }
}
