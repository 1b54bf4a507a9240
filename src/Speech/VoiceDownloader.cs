/*
 * Downloads a Turkish Piper voice, its JSON configuration first and then the ONNX model, into the
 * voices folder. ModelUrl builds the URL from the voice id, and DownloadFileAsync streams each
 * file to a ".part" file before renaming it, reporting progress only for the model.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Fener.Core;

namespace Fener.Speech;

/// <summary>Piper Türkçe ses modeli (.onnx + .onnx.json) indirici.</summary>
public static class VoiceDownloader
{
    // voice id örn: tr_TR-dfki-medium → dizin: {ad}/{kalite}/
    private const string BaseUrl = "https://huggingface.co/rhasspy/piper-voices/resolve/main/tr/tr_TR/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };

    public static string ModelUrl(string voiceId)
    {
        // tr_TR-dfki-medium → dfki/medium/tr_TR-dfki-medium.onnx
        var parts = voiceId.Split('-');
        // voiceId needs at least three '-' separated parts or parts[2] throws; the second and
        // third pick the folder, the full id names the file.
        return $"{BaseUrl}{parts[1]}/{parts[2]}/{voiceId}.onnx";
    }

    public static async Task DownloadAsync(string voiceId, IProgress<double>? progress, CancellationToken ct)
    {
        var url = ModelUrl(voiceId);
        var target = Path.Combine(Paths.VoicesDir, voiceId + ".onnx");

        // Önce yapılandırma (.onnx.json), sonra model
        await DownloadFileAsync(url + ".json", target + ".json", null, ct);
        await DownloadFileAsync(url, target, progress, ct);
        Log.Info($"Ses indirildi: {voiceId}");
    }

    private static async Task DownloadFileAsync(string url, string target, IProgress<double>? progress, CancellationToken ct)
    {
        var tmp = target + ".part";
        using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
            var buf = new byte[65536];
            long read = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                read += n;
                // Progress is read/total from 0 to 1, e.g. 30 MB of 60 MB reports 0.5; without a
                // positive Content-Length nothing is reported.
                if (total > 0) progress?.Report((double)read / total);
            }
        }
        // The using block has already closed the file stream, so the move can succeed; the target
        // name appears only once the whole body is written, replacing any earlier file.
        File.Move(tmp, target, overwrite: true);
    }
}
