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
    /// Reads 0 when the total is unknown (zero or negative) and is capped at 100 if more bytes
    /// arrive than announced.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Min(100, ReceivedBytes * 100.0 / TotalBytes) : 0;
}

public sealed record ZalnorioDownloadedUpdate(
    ZalnorioUpdateOffer Offer,
    string SetupPath,
    bool ReusedCache);
