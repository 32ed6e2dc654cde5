/*
 * Tests the update path: a check at start that fails, manifest signature checks, package layout
 * checks and the generated installer script. Published is a manifest without a signature, and Sign
 * copies it with a given signature, so each signature case differs from the others only in that
 * field.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using static Assist_Companion.Tests.CompanionWindow;

namespace Assist_Companion.Tests;

public sealed class UpdateTests
{
    private static readonly CompanionUpdateManifest Published = new()
    {
        Version = "99.0.0",
        PackageUrl = "https://updates.example/Assist_Companion.zip",
        Sha256 = new string('a', 64),
        ReleaseNotes = "Notes",
    };

    [Fact]
    public void FailedCheckIsReportedAndInstallsNothing()
    {
        using var window = new CompanionWindow();
        // The check button stays disabled while the check at start runs, and once it is enabled
        // the label shows that the check failed.
        WaitUntil(() => window.OnUi(() => window.Control<Button>("_checkForUpdatesButton").Enabled), "The check at start did not end.");
        Assert.Equal("Could not check for updates", window.Text("_updateValueLabel"));
        // A manual check shows a message box, and after OK the label and the activity log still
        // report the failure.
        var message = window.OpenDialog(() => window.Control<Button>("_checkForUpdatesButton").PerformClick(), "Assist Companion");
        window.Press(message, "OK");
        WaitUntil(() => window.Text("_updateValueLabel") == "Could not check for updates", "The failed check was not shown.");
        Assert.Contains("Update check failed:", window.Text("_activityTextBox"));
    }

    [Fact]
    public void ManifestNeedsThePublishersSignature()
    {
        // These signatures all fail: a missing one, one that is not base64, one that decodes but
        // is not a signature, and a proper one made with a fresh key.
        Assert.False(CompanionUpdateService.VerifyManifestSignature(Published));
        Assert.False(CompanionUpdateService.VerifyManifestSignature(Sign(Published, "not base64")));
        Assert.False(CompanionUpdateService.VerifyManifestSignature(Sign(Published, Convert.ToBase64String(new byte[512]))));

        using var otherKey = new RSACryptoServiceProvider(2048);
        // The payload is the four manifest fields joined by newlines and signed as PKCS1 with
        // SHA-256 by a key other than the publisher's.
        var payload = Encoding.UTF8.GetBytes(string.Join("\n", Published.Version, Published.PackageUrl, Published.Sha256, Published.ReleaseNotes));
        Assert.False(CompanionUpdateService.VerifyManifestSignature(Sign(Published, Convert.ToBase64String(otherKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)))));
    }

    /// <summary>
    /// Entry names with .. segments under either slash, or rooted names, are unsafe, and a package
    /// without the app's exe is refused. The exe nested under bin is accepted.
    /// </summary>
    [Theory]
    [InlineData("../Assist_Companion.exe", "The update package contains an unsafe file path.")]
    [InlineData("bin/..\\..\\Assist_Companion.exe", "The update package contains an unsafe file path.")]
    [InlineData("/Assist_Companion.exe", "The update package contains an unsafe file path.")]
    [InlineData("readme.txt", "The update package does not contain Assist Companion.")]
    [InlineData("bin/Assist_Companion.exe", null)]
    public void PackageLayoutRefusesUnsafeAndMissingEntries(string entryName, string? error)
    {
        var package = Path.Combine(NewFolder(), "package.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            archive.CreateEntry(entryName);
        }

        // Record.Exception returns null when the check does not throw, so a null expected error
        // means the layout passed.
        var exception = Record.Exception(() => CompanionUpdateService.VerifyPackageLayout(package));
        Assert.Equal(error, exception?.Message);
    }

    [Fact]
    public void InstallerScriptQuotesEveryPath()
    {
        // Single quotes inside paths are doubled, as PowerShell single-quoted strings require, and
        // the process id is passed to Wait-Process.
        var script = CompanionUpdateService.BuildInstallerScript("/tmp/O'Brien/p.zip", "/tmp/x", "/opt/app", "/opt/app/Assist_Companion.exe", "/var/log/u'pdate.log", 4242);
        Assert.Contains("-LiteralPath '/tmp/O''Brien/p.zip' -DestinationPath '/tmp/x'", script);
        Assert.Contains("$updateLogPath = '/var/log/u''pdate.log'", script);
        Assert.Contains("Wait-Process -Id 4242 ", script);
    }

    private static CompanionUpdateManifest Sign(CompanionUpdateManifest manifest, string signature) => new()
    {
        Version = manifest.Version,
        PackageUrl = manifest.PackageUrl,
        Sha256 = manifest.Sha256,
        ReleaseNotes = manifest.ReleaseNotes,
        Signature = signature,
    };
}
