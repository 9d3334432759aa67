/*
 * Tests for ZalnorioUpdateClient against a fake HttpMessageHandler. The handler returns a canned
 * response and records each request's path and body in _requests. The offer describes a
 * 200,000-byte setup payload by its lowercase SHA-256 hex digest and its length, and downloads go
 * into a temporary directory owned by the test instance. The tests cover the check request body,
 * filtering to newer versions, the mapping of status codes to exceptions, hash-verified download
 * with progress reports and cache reuse, and the shortening of patch names.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DPF_EGR_IMMO;
using DPF_EGR_IMMO.Services;
using ObveLia.Updates;

namespace Tests;

public sealed class UpdateClientTests : IDisposable
{
    /// <summary>
    /// Bytes cycling through 0 to 255, hashed by Offer so the download has a known digest.
    /// </summary>
    private static readonly byte[] Setup = [.. Enumerable.Range(0, 200_000).Select(i => (byte)i)];
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own directory, which Dispose
    /// deletes with its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly List<string> _requests = [];

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>Answers as the update server would, and records each request's path and body.</summary>
    private sealed class Server(UpdateClientTests test, Func<HttpResponseMessage> answer)
        : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            test._requests.Add(request.RequestUri!.AbsolutePath + " " + await request.Content!.ReadAsStringAsync(cancellationToken));
            // answer runs once per request, so every call gets a new response message with unread
            // content.
            return answer();
        }
    }

    /// <summary>
    /// Collects reports synchronously. Progress&lt;T&gt; would post them elsewhere, so the last
    /// report might not have arrived when the test reads it.
    /// </summary>
    private sealed class Recorder : IProgress<ZalnorioUpdateProgress>
    {
        public List<ZalnorioUpdateProgress> Reports { get; } = [];
        public void Report(ZalnorioUpdateProgress value) => Reports.Add(value);
    }

    private static ZalnorioUpdateOffer Offer(string fileName = "setup.exe") => new()
    {
        UpdateAvailable = true,
        Version = "2.0.0",
        FileName = fileName,
        Sha256 = Convert.ToHexString(SHA256.HashData(Setup)).ToLowerInvariant(),
        SizeBytes = Setup.Length
    };

    /// <summary>
    /// A byte[] body is sent raw, as the setup download. Anything else, null included, is
    /// serialized as JSON for the check endpoint.
    /// </summary>
    private ZalnorioUpdateClient Client(HttpStatusCode status, object? body = null) =>
        new(new HttpClient(new Server(this, () => new HttpResponseMessage(status)
        {
            Content = body is byte[] bytes ? new ByteArrayContent(bytes) : new StringContent(JsonSerializer.Serialize(body))
        }))
        { BaseAddress = new Uri("http://updates.test/") }, _directory);

    private Task<ZalnorioDownloadedUpdate> Download(ZalnorioUpdateClient client, IProgress<ZalnorioUpdateProgress>? progress = null) =>
        client.DownloadAsync(Offer(), "KEY", "HWID", "1.0.0", progress, CancellationToken.None);

    [Fact]
    public async Task CheckGivesOnlyNewerOffers()
    {
        var offer = await Client(HttpStatusCode.OK, Offer()).CheckAsync("KEY", "HWID", "1.0.0", CancellationToken.None);

        Assert.Equal("2.0.0", offer?.Version);
        // The check body sends version and sha256 as empty strings. The download request fills
        // these from the offer.
        Assert.Equal("/api/updates/check {\"licenseKey\":\"KEY\",\"hwid\":\"HWID\",\"currentVersion\":\"1.0.0\",\"version\":\"\",\"sha256\":\"\"}", _requests[0]);
        // An offer equal to the current version gives null, and so does an offer marked
        // unavailable.
        Assert.Null(await Client(HttpStatusCode.OK, Offer()).CheckAsync("KEY", "HWID", "2.0.0", CancellationToken.None));
        var unavailable = Offer();
        unavailable.UpdateAvailable = false;
        Assert.Null(await Client(HttpStatusCode.OK, unavailable).CheckAsync("KEY", "HWID", "1.0.0", CancellationToken.None));
    }

    [Fact]
    public async Task CheckRefusals()
    {
        await Assert.ThrowsAsync<ZalnorioUpdateLicenseException>(() =>
            Client(HttpStatusCode.Forbidden).CheckAsync("KEY", "HWID", "1.0.0", CancellationToken.None));
        // Conflict is a plain HTTP failure for a check, but a download maps it to
        // ZalnorioUpdateChangedException. A file name with a parent path is refused as bad data.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Client(HttpStatusCode.Conflict).CheckAsync("KEY", "HWID", "1.0.0", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Client(HttpStatusCode.OK, Offer(fileName: "../setup.exe")).CheckAsync("KEY", "HWID", "1.0.0", CancellationToken.None));
    }

    [Fact]
    public async Task DownloadWritesVerifiedSetupThenReusesIt()
    {
        var client = Client(HttpStatusCode.OK, Setup);
        var progress = new Recorder();

        var downloaded = await Download(client, progress);

        Assert.False(downloaded.ReusedCache);
        Assert.Equal(Path.Combine(_directory, "setup.exe"), downloaded.SetupPath);
        Assert.Equal(Setup, File.ReadAllBytes(downloaded.SetupPath));
        Assert.StartsWith("/api/updates/download ", _requests[0]);
        Assert.Contains($"\"version\":\"2.0.0\",\"sha256\":\"{Offer().Sha256}\"", _requests[0]);
        // The last progress report shows every byte received out of the expected total.
        Assert.Equal(new ZalnorioUpdateProgress(Setup.Length, Setup.Length), progress.Reports[^1]);
        // The second download finds the verified file and reuses it without another request, so
        // _requests still holds one entry.
        Assert.True((await Download(client)).ReusedCache);
        Assert.Single(_requests);
    }

    [Fact]
    public async Task DownloadRefusals()
    {
        await Assert.ThrowsAsync<ZalnorioUpdateChangedException>(() => Download(Client(HttpStatusCode.Conflict)));
        await Assert.ThrowsAsync<ZalnorioUpdateLicenseException>(() => Download(Client(HttpStatusCode.Unauthorized)));
        var wrong = (byte[])Setup.Clone();
        wrong[^1]++;
        // A payload whose last byte differs fails the SHA-256 check. None of these refused
        // downloads leaves a file in the directory.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download(Client(HttpStatusCode.OK, wrong)));
        Assert.Empty(Directory.GetFiles(_directory));
    }

    /// <summary>
    /// The cases show that a folder part yields PATCH.hex and that a blank name yields an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("TUNING_V2.hex", "T2.hex")]
    [InlineData("MTX_V2.hex", "M2.hex")]
    [InlineData("MTX_FORD_V4", "FORD_M4")]
    [InlineData(@"FIAT\SOLUTION.hex", "PATCH.hex")]
    [InlineData(" ", "")]
    public void PatchNamesAreShortened(string name, string shown) =>
        Assert.Equal(shown, ZalnorioPatchDisplayNames.Format(name));
}
