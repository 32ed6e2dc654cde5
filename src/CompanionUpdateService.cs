/*
 * Checks a published JSON manifest for a newer companion version, downloads the package it names
 * and hands installation to a generated PowerShell script. CheckForUpdateAsync accepts a manifest
 * only when its fields are well formed and its RSA-PSS signature verifies against the embedded
 * public key. DownloadAndVerifyAsync then streams the HTTPS package into a fresh temporary folder
 * under a size cap, matches its SHA-256 to the manifest and inspects the zip entries.
 * StartInstaller writes the script beside the package and launches it, and the script waits for
 * this process to exit, copies the files over the install folder and starts the new executable.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Assist_Companion;

internal sealed class CompanionUpdateService
{
    private const string UpdateManifestUrl = "https://updates.example/companion-update.json";
    /// <summary>
    /// 300 MiB, or 314,572,800 bytes. The cap is checked against Content-Length and against the
    /// bytes actually read.
    /// </summary>
    private const long MaximumPackageBytes = 300L * 1024 * 1024;
    /// <summary>
    /// PEM public key, used only by VerifyManifestSignature. A manifest passes only if it was
    /// signed with the matching private key.
    /// </summary>
    private const string UpdatePublicKey = """
-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEA0QfRzY8qaEwRzKZcBlp1
lSdqQ7klcP0OZxo2Nw9J8elPAoIZ93F4jFqXyapeV3jDMslr/yFNaa6nktQbn2Uk
3YlefJWA+tX7kj9eT7++HnYRIBa/XqsXoMwJEjd1MfhTE7QvY7HuBQimQvfcVRHH
lb0Eo0hH3rSONm7irLiBRKDjyLyCRQg93vWQelQt3Rdk4XIn42d8yxH7mupGhRHT
gd3O0xupcLfzvSoDy3enQ8SKSEj22Gu4d3G+CvAN+ZSi/K5/hdIPyXCZRnMwuKM6
bA1n7YgxxUEKy3RF5rhHR/IDqDLH81IPuOgl2FJ2UnXGjDm5u1SPqBUXkEqglJaM
m7t1OY+MkyqNXKGv4u5yg6GAigFKwM9cHywnXaoTuAZDe8R6jpIMPrCCXGx/mzyM
Qz6BAXO8SltccRfke/9ImQ+/ZLhhRhnCU1PbAZfWdqZP4q+dYrbdsiXBdPHbrT6+
qV+H1RonuiuJSCPXgNLVNvfbEYF2USpnh5ReqKP6rjA2h1ExXUYNcLWD8OsZjh1J
mRQT2FRpTk1022PdhJB1CTnEfNXBmW35d7m7W0BD3ET1EMC6dofJMh3wcRA5nPwb
CSxqKqr1w9ynJuJPzycv2s6B2hfIEvpcfbsBi+mP10M3rtiv79UiqXl87DYErCOR
dgAwVojIKJLTTNC6sTg+lOkCAwEAAQ==
-----END PUBLIC KEY-----
""";
    /// <summary>
    /// One shared client serves both the manifest request and the package request, with a 30-second
    /// timeout.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Falls back to 1.0.0 when the assembly has no version. The result is compared with the
    /// manifest's version.
    /// </summary>
    public Version CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public async Task<CompanionUpdateManifest?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        using var response = await HttpClient.GetAsync(UpdateManifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        var manifest = await response.Content.ReadFromJsonAsync<CompanionUpdateManifest>(
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);
        // A bad manifest throws rather than returning null, so a rejected manifest is distinct
        // from "no update". The digest must be exactly 64 hex characters, the length of a 32-byte
        // SHA-256 value.
        if (manifest is null
            || !Version.TryParse(manifest.Version, out var publishedVersion)
            || !Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri)
            || !string.Equals(packageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(manifest.Sha256)
            || manifest.Sha256.Length != 64
            || !manifest.Sha256.All(Uri.IsHexDigit)
            || !VerifyManifestSignature(manifest))
        {
            throw new InvalidOperationException("The published Companion update information is invalid.");
        }

        return publishedVersion > CurrentVersion ? manifest : null;
    }

    internal static bool VerifyManifestSignature(CompanionUpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.Signature))
        {
            return false;
        }

        try
        {
            // The signed text is the version, package URL, digest and release notes joined by
            // newline characters, with absent fields as empty strings. Changing any field, or the
            // order of the fields, makes verification fail.
            var payload = string.Join(
                '\n',
                manifest.Version ?? string.Empty,
                manifest.PackageUrl ?? string.Empty,
                manifest.Sha256 ?? string.Empty,
                manifest.ReleaseNotes ?? string.Empty);
            // net48's RSA.Create() has no PSS; RSACng verifies it, on Windows only (not under Mono).
            using RSA rsa = Environment.OSVersion.Platform == PlatformID.Win32NT ? new RSACng() : RSA.Create();
            rsa.ImportFromPem(UpdatePublicKey);
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(payload),
                Convert.FromBase64String(manifest.Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);
        }
        catch (FormatException)
        {
            // A signature that is not valid Base64 lands here and counts as a failed check.
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public async Task<string> DownloadAndVerifyAsync(CompanionUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        // Checks for HTTPS again, because this method accepts any manifest object it is given.
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri)
            || !string.Equals(packageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The update package URL must use HTTPS.");
        }

        // A new GUID folder for each call keeps repeated downloads apart. StartInstaller later
        // places its script and extraction folder beside the package.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "Assist Companion", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryDirectory);
        var packagePath = Path.Combine(temporaryDirectory, "Assist_Companion_Update.zip");

        try
        {
            // ResponseHeadersRead returns once the headers arrive. The body is then streamed to
            // disk instead of held in memory, and the length check can run before any body bytes
            // are read.
            using var response = await HttpClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // This early rejection works only when the server states a length. A missing or
            // understated length is caught by the running total below.
            if (response.Content.Headers.ContentLength is > MaximumPackageBytes)
            {
                throw new InvalidOperationException("The update package is unexpectedly large.");
            }

            // Both streams are disposed before hashing, so the file is complete and flushed when
            // it is reopened for reading.
            using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            using (var destination = new FileStream(packagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long totalBytes = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    totalBytes += read;
                    // Counting the bytes actually read keeps the cap in force even when
                    // Content-Length was absent or wrong. The catch below deletes the partial file
                    // along with its folder.
                    if (totalBytes > MaximumPackageBytes)
                    {
                        throw new InvalidOperationException("The update package is unexpectedly large.");
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }

            using var packageStream = File.OpenRead(packagePath);
            // Converting both hex digests back to bytes makes the comparison ignore the case of
            // the manifest's hex. FixedTimeEquals then compares all 32 bytes.
            var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(packageStream, cancellationToken));
            if (!CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(actualHash),
                    Convert.FromHexString(manifest.Sha256)))
            {
                throw new InvalidOperationException("The downloaded update package did not pass its SHA-256 check.");
            }

            // Runs only after the hash has matched, so the zip opened here is the one the signed
            // manifest describes.
            VerifyPackageLayout(packagePath);
            return packagePath;
        }
        catch
        {
            // Any failure, cancellation included, deletes the whole temporary folder with the
            // partial download and then rethrows the original exception. A failed delete is
            // ignored so that it cannot replace that exception.
            try { Directory.Delete(temporaryDirectory, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns as soon as PowerShell has started. The script then waits for this process to exit
    /// before touching the install folder.
    /// </summary>
    public void StartInstaller(string packagePath)
    {
        // The install folder is the running application's base directory. The new executable is
        // expected there under the same fixed name that VerifyPackageLayout requires inside the
        // package.
        var installDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var scriptPath = Path.Combine(Path.GetDirectoryName(packagePath)!, "install-update.ps1");
        var extractedDirectory = Path.Combine(Path.GetDirectoryName(packagePath)!, "extracted");
        var executablePath = Path.Combine(installDirectory, "Assist_Companion.exe");
        var updateLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Assist Companion",
            "update.log");
        // Handed to the script's Wait-Process, which blocks until this process has exited. Files
        // in the install folder are replaced only after that.
        var processId = Environment.ProcessId;

        File.WriteAllText(scriptPath, BuildInstallerScript(
            packagePath,
            extractedDirectory,
            installDirectory,
            executablePath,
            updateLogPath,
            processId));

        // Bypass lets the generated script run whatever the machine's execution policy is.
        // CreateNoWindow hides the console, while the script shows its own progress form.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // Process.Start can return null, and that case is turned into an exception rather than
        // ignored.
        if (process is null)
        {
            throw new InvalidOperationException("The Windows update process could not be started.");
        }
    }

    /// <summary>
    /// In the $$ raw string, double braces mark the interpolation holes and single braces stay
    /// literal PowerShell; every path goes in through PowerShellLiteral. The script logs to
    /// update.log, waits for the old process, expands the zip and copies its top-level items into
    /// the install folder. It then starts the new executable and treats an exit within 3 seconds as
    /// failure. Failures are logged and shown in a message box, and the finally block removes the
    /// extracted folder, the package and the script itself.
    /// </summary>
    internal static string BuildInstallerScript(
        string packagePath,
        string extractedDirectory,
        string installDirectory,
        string executablePath,
        string updateLogPath,
        int companionProcessId)
    {
        return $$"""
$ErrorActionPreference = 'Stop'
$updateLogPath = {{PowerShellLiteral(updateLogPath)}}
$updateWindow = $null
$updateStatus = $null
function Write-UpdateLog([string] $message) {
    $timestamp = Get-Date -Format 'yyyy-MM-dd HH:mm:ss'
    Add-Content -LiteralPath $updateLogPath -Value "$timestamp  $message"
}
function Set-UpdateStatus([string] $message) {
    if ($null -ne $updateStatus) {
        $updateStatus.Text = $message
        [System.Windows.Forms.Application]::DoEvents()
    }
}
try {
    Add-Type -AssemblyName System.Windows.Forms
    Add-Type -AssemblyName System.Drawing
    $updateWindow = New-Object System.Windows.Forms.Form
    $updateWindow.Text = 'Assist Companion update'
    $updateWindow.StartPosition = 'CenterScreen'
    $updateWindow.ClientSize = New-Object System.Drawing.Size(420, 126)
    $updateWindow.FormBorderStyle = [System.Windows.Forms.FormBorderStyle]::FixedDialog
    $updateWindow.MaximizeBox = $false
    $updateWindow.MinimizeBox = $false
    $updateWindow.ControlBox = $false
    $updateWindow.TopMost = $true
    $updateStatus = New-Object System.Windows.Forms.Label
    $updateStatus.AutoSize = $false
    $updateStatus.Location = New-Object System.Drawing.Point(22, 20)
    $updateStatus.Size = New-Object System.Drawing.Size(376, 28)
    $updateStatus.Font = New-Object System.Drawing.Font('Segoe UI', 11)
    $updateStatus.Text = 'Preparing the Assist Companion update...'
    $updateProgress = New-Object System.Windows.Forms.ProgressBar
    $updateProgress.Location = New-Object System.Drawing.Point(22, 64)
    $updateProgress.Size = New-Object System.Drawing.Size(376, 20)
    $updateProgress.Style = [System.Windows.Forms.ProgressBarStyle]::Marquee
    $updateProgress.MarqueeAnimationSpeed = 28
    $updateWindow.Controls.Add($updateStatus)
    $updateWindow.Controls.Add($updateProgress)
    $updateWindow.Show()
    [System.Windows.Forms.Application]::DoEvents()
    New-Item -ItemType Directory -Path (Split-Path -Parent $updateLogPath) -Force | Out-Null
    Write-UpdateLog 'Installer started.'
    Set-UpdateStatus 'Closing the current Companion...'
    Wait-Process -Id {{companionProcessId}} -ErrorAction SilentlyContinue
    Write-UpdateLog 'Previous Companion process stopped.'
    Set-UpdateStatus 'Installing the update...'
    Expand-Archive -LiteralPath {{PowerShellLiteral(packagePath)}} -DestinationPath {{PowerShellLiteral(extractedDirectory)}} -Force
    Get-ChildItem -LiteralPath {{PowerShellLiteral(extractedDirectory)}} | Copy-Item -Destination {{PowerShellLiteral(installDirectory)}} -Recurse -Force
    Set-UpdateStatus 'Starting the updated Companion...'
    $updatedProcess = Start-Process -FilePath {{PowerShellLiteral(executablePath)}} -WorkingDirectory {{PowerShellLiteral(installDirectory)}} -PassThru
    Start-Sleep -Seconds 3
    $updatedProcess.Refresh()
    if ($updatedProcess.HasExited) {
        throw "The updated Companion exited immediately with code $($updatedProcess.ExitCode)."
    }
    Write-UpdateLog "Updated Companion started successfully (process ID $($updatedProcess.Id))."
    Set-UpdateStatus 'Update complete.'
    Start-Sleep -Milliseconds 700
}
catch {
    $failureMessage = "Assist Companion update failed: $($_.Exception.Message)"
    try { Write-UpdateLog $failureMessage } catch {}
    try {
        if ($null -ne $updateWindow) { $updateWindow.Hide() }
        [System.Windows.Forms.MessageBox]::Show(
            "$failureMessage`n`nDetails were saved to: $updateLogPath",
            'Assist Companion update',
            [System.Windows.Forms.MessageBoxButtons]::OK,
            [System.Windows.Forms.MessageBoxIcon]::Error) | Out-Null
    } catch {}
}
finally {
    if ($null -ne $updateWindow) {
        $updateWindow.Close()
        $updateWindow.Dispose()
    }
    Remove-Item -LiteralPath {{PowerShellLiteral(extractedDirectory)}} -Recurse -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath {{PowerShellLiteral(packagePath)}} -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
}
""";
    }

    /// <summary>
    /// Throws unless every entry path is relative and free of .. segments, and unless at least one
    /// entry, at any depth, is named Assist_Companion.exe ignoring case.
    /// </summary>
    internal static void VerifyPackageLayout(string packagePath)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        var containsCompanion = false;
        foreach (var entry in archive.Entries)
        {
            // Both slash kinds are first mapped to the platform separator, so an entry such as
            // app\..\x.dll or app/../x.dll splits into parts and is rejected.
            var normalizedName = entry.FullName
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(normalizedName)
                || normalizedName.Split(Path.DirectorySeparatorChar).Any(part => part == ".."))
            {
                throw new InvalidOperationException("The update package contains an unsafe file path.");
            }

            if (string.Equals(entry.Name, "Assist_Companion.exe", StringComparison.OrdinalIgnoreCase))
            {
                containsCompanion = true;
            }
        }

        if (!containsCompanion)
        {
            throw new InvalidOperationException("The update package does not contain Assist Companion.");
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles any quotes inside, which is the PowerShell rule
    /// for literal strings. For example, C:\Tools\it's becomes 'C:\Tools\it''s', and no $ or
    /// backtick inside is expanded.
    /// </summary>
    private static string PowerShellLiteral(string value)
        => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}

/// <summary>
/// Manifest as read from JSON with case-insensitive property names. Every field may be null here,
/// and CheckForUpdateAsync and VerifyManifestSignature check the fields they use.
/// </summary>
internal sealed class CompanionUpdateManifest
{
    public string? Version { get; init; }
    public string? PackageUrl { get; init; }
    public string? Sha256 { get; init; }
    public string? ReleaseNotes { get; init; }
    public string? Signature { get; init; }
}
