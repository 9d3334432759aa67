/*
 * Checks an update server for a newer build, downloads the offered setup and confirms it by size
 * and SHA-256 before handing back its path. CheckAsync posts the licence key, hardware id and
 * current version. It returns an offer only when that offer is newer and passes the package check.
 * DownloadAsync reuses a matching file already in the state directory, or streams a fresh copy
 * through a temporary file, verifies it and moves it into place. Both go through PostAsync, which
 * turns a licence refusal or a changed published version into its own exception type.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ObveLia.Updates;

namespace DPF_EGR_IMMO.Services;

public static class ZalnorioClientVersion
{
    public static string Current =>
        (typeof(ZalnorioClientVersion).Assembly.GetName().Version
            ?? throw new InvalidOperationException("Versione client non disponibile."))
            .ToString(3);
}

public sealed class ZalnorioUpdateLicenseException : Exception
{
    public ZalnorioUpdateLicenseException() : base("Licenza non valida per questo PC.") { }
}

public sealed class ZalnorioUpdateChangedException : Exception
{
    public ZalnorioUpdateChangedException() : base("La versione pubblicata e' cambiata durante il controllo.") { }
}

public sealed record ZalnorioUpdateProgress(long ReceivedBytes, long TotalBytes)
{
    /// <summary>
    /// Zero when the total is zero or less, and capped at 100: 150 of 100 bytes gives 100, and 25
    /// of 200 gives 12.5.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Min(100, ReceivedBytes * 100.0 / TotalBytes) : 0;
}

public sealed record ZalnorioDownloadedUpdate(
    ZalnorioUpdateOffer Offer,
    string SetupPath,
    bool ReusedCache);

/// <summary>
/// Talks to the update server relative to the HttpClient's BaseAddress and keeps the downloaded
/// setup in stateDirectory, where a verified copy is reused.
/// </summary>
public sealed class ZalnorioUpdateClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching, shared by every
    /// request and response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _stateDirectory;

    public ZalnorioUpdateClient(HttpClient http, string stateDirectory)
    {
        _http = http;
        _stateDirectory = stateDirectory;
    }

    /// <summary>
    /// Null when no update is available or the offered version is not newer.
    /// </summary>
    public async Task<ZalnorioUpdateOffer?> CheckAsync(string licenseKey, string hwid, string currentVersion,
        CancellationToken cancellationToken)
    {
        var request = new ZalnorioUpdateRequest { LicenseKey = licenseKey, Hwid = hwid, CurrentVersion = currentVersion };
        // The whole body is buffered because the reply is a small JSON offer; the false flag means
        // a 409 here surfaces as HttpRequestException rather than as a changed version.
        using var response = await PostAsync("api/updates/check", request,
            HttpCompletionOption.ResponseContentRead, false, cancellationToken);
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        var offer = await JsonSerializer.DeserializeAsync<ZalnorioUpdateOffer>(body, Json, cancellationToken);
        // An absent offer, a negative flag or a version that is not newer all count as no update
        // rather than as an error.
        if (offer is null || !offer.UpdateAvailable || !ZalnorioUpdateProtocol.IsNewer(offer.Version, currentVersion))
        {
            return null;
        }
        // A newer offer that fails the package check is an error, not a silent skip.
        if (!ZalnorioUpdateProtocol.ValidPackage(offer))
        {
            throw new InvalidDataException("Pacchetto di aggiornamento non valido.");
        }
        return offer;
    }

    public async Task<ZalnorioDownloadedUpdate> DownloadAsync(ZalnorioUpdateOffer offer, string licenseKey,
        string hwid, string currentVersion, IProgress<ZalnorioUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var setupPath = Path.Combine(_stateDirectory, offer.FileName);
        // A file of the same name that already matches size and hash is reused with no network
        // call.
        if (await IsVerifiedFileAsync(setupPath, offer, cancellationToken))
        {
            return new ZalnorioDownloadedUpdate(offer, setupPath, true);
        }
        // A setup that fails verification is never kept at its place.
        File.Delete(setupPath);
        Directory.CreateDirectory(_stateDirectory);
        var request = new ZalnorioUpdateRequest
        {
            LicenseKey = licenseKey,
            Hwid = hwid,
            CurrentVersion = currentVersion,
            Version = offer.Version,
            Sha256 = offer.Sha256
        };
        // The download is written beside the target under a .download suffix, so a partial or bad
        // file never occupies setupPath.
        var temporaryPath = setupPath + ".download";
        try
        {
            // Headers-only completion lets the body stream as it arrives; the true flag maps 409
            // to ZalnorioUpdateChangedException.
            using (var response = await PostAsync("api/updates/download", request,
                HttpCompletionOption.ResponseHeadersRead, true, cancellationToken))
            await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var file = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    received += read;
                    // The running count is checked before each write, so the file never grows past
                    // the announced size. With SizeBytes 100000, the second 81920-byte read brings
                    // the count to 163840 and throws before anything is written.
                    if (received > offer.SizeBytes)
                    {
                        throw new InvalidDataException("Il setup scaricato supera la dimensione annunciata.");
                    }
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress?.Report(new ZalnorioUpdateProgress(received, offer.SizeBytes));
                }
            }
            // Verification runs after the using block has closed the file, so the complete file is
            // hashed.
            if (!await IsVerifiedFileAsync(temporaryPath, offer, cancellationToken))
            {
                throw new InvalidDataException("Il setup scaricato non corrisponde a quello pubblicato.");
            }
            // Replaces any leftover setup. After the move, the finally's delete finds nothing; on
            // any exception it removes the partial file.
            File.Move(temporaryPath, setupPath, true);
            return new ZalnorioDownloadedUpdate(offer, setupPath, false);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// True only for an existing file of offer.SizeBytes whose SHA-256 equals offer.Sha256 in any
    /// case.
    /// </summary>
    public static async Task<bool> IsVerifiedFileAsync(string path, ZalnorioUpdateOffer offer,
        CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // The cheap length test comes first, so a wrong-size file is rejected without hashing.
        if (!info.Exists || info.Length != offer.SizeBytes)
        {
            return false;
        }
        await using var stream = info.OpenRead();
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // ToHexString yields upper-case hex, hence the case-insensitive comparison.
        return Convert.ToHexString(hash).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 401 and 403 mean the licence was refused; 409 on a download means the published version
    /// changed. Any other failure status throws HttpRequestException.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string path, ZalnorioUpdateRequest request,
        HttpCompletionOption completion, bool download, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(JsonSerializer.Serialize(request, Json),
                new MediaTypeHeaderValue("application/json"))
        };
        var response = await _http.SendAsync(message, completion, cancellationToken);
        try
        {
            // Licence refusal is tested before the 409 case, so it wins on both endpoints.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new ZalnorioUpdateLicenseException();
            }
            if (download && response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new ZalnorioUpdateChangedException();
            }
            response.EnsureSuccessStatusCode();
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
}
