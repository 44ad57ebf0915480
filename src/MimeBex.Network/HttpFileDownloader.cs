using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace MimeBex.Network;

/// <summary>
/// Downloads into <c>Path + ".part"</c>, continues a kept .part with a Range request, checks size
/// and SHA-256, and only then moves the .part onto the final path. A cancelled download keeps its
/// .part for the next try; a failed check deletes it.
/// </summary>
public sealed class HttpFileDownloader(HttpClient http, ILogger<HttpFileDownloader> logger) : IFileDownloader
{
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    public async Task DownloadAsync(DownloadRequest request, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        var target = Path.GetFullPath(request.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var part = target + ".part";

        // A kept .part is only used when the request allows resuming.
        long offset = request.Resume && File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part longer than the file cannot be continued.
        if (offset > request.Size) offset = 0;

        // An empty file is always fetched so a .part exists to hash and move; a .part already at
        // full size skips the request and goes straight to the check.
        if (offset < request.Size || request.Size == 0)
            offset = await FetchAsync(request, part, offset, progress, cancellationToken).ConfigureAwait(false);

        long length;
        string hash;
        await using (var stream = File.OpenRead(part))
        {
            length = stream.Length;
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }
        // The .part is deleted so the next try starts over instead of resuming bad bytes.
        if (length != request.Size || !hash.Equals(request.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            logger.LogWarning("{Label}: размер {Length} / SHA-256 {Hash} не совпали с ожидаемыми {Size} / {Expected}",
                request.Label, length, hash, request.Size, request.Sha256);
            throw new InvalidDataException($"Файл {request.Label} скачался с ошибкой: контрольная сумма не совпала. Попробуйте ещё раз.");
        }

        // overwrite replaces an older copy at the target.
        File.Move(part, target, overwrite: true);
    }

    /// <summary>Writes the response into the .part and returns its final length.</summary>
    private async Task<long> FetchAsync(
        DownloadRequest request, string part, long offset, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, request.Url);
        // Open-ended range: everything from offset to the end.
        if (offset > 0) message.Headers.Range = new RangeHeaderValue(offset, null);

        // Headers only, so the body is streamed to disk rather than held in memory.
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Сервер не отдал {request.Label}: {(int)response.StatusCode}.");

        // A server that answers a range request with the whole file starts the download over.
        if (response.StatusCode != HttpStatusCode.PartialContent) offset = 0;
        if (offset > 0) logger.LogInformation("{Label}: продолжаем с {Offset} байт", request.Label, offset);

        var buffer = new byte[81920];
        var done = offset;
        var watch = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Create truncates the .part when the download starts over; Append continues it.
        await using var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            done += read;
            // Reports come at most every 250 ms; one more follows the loop so the final size
            // always arrives.
            if (progress is null || watch.Elapsed - lastReport < ReportInterval) continue;
            lastReport = watch.Elapsed;
            progress.Report(Report(request, done, offset, watch.Elapsed));
        }
        progress?.Report(Report(request, done, offset, watch.Elapsed));
        return done;
    }

    private static OperationProgress Report(DownloadRequest request, long done, long offset, TimeSpan elapsed)
    {
        // Only this request's bytes count toward speed; the floor avoids dividing by zero.
        // Example: offset 1000, done 5000 after 2 s is 2000 B/s, and a 9000-byte file has 2 s
        // left.
        var speed = (done - offset) / Math.Max(elapsed.TotalSeconds, 0.001);
        var left = speed > 0 ? TimeSpan.FromSeconds(Math.Max(request.Size - done, 0) / speed) : TimeSpan.Zero;
        return new OperationProgress(
            request.Size > 0 ? (double)done / request.Size : 0,
            "Загрузка " + request.Label + "…",
            OperationProgress.FormatSize((long)speed) + "/с",
            "осталось " + left.ToString(left.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss"),
            OperationProgress.FormatSize(done) + " из " + OperationProgress.FormatSize(request.Size),
            request.Label);
    }
}
