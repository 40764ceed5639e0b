/*
 * Tracks which known rule files exist in one folder and downloads them over HTTP. Refresh rebuilds
 * the Files snapshot from disk for the files listed by RuleFiles and raises Changed. DownloadAsync
 * marks names in _downloading, raises Changed and fetches all files in parallel through
 * DownloadOne. In finally it clears the marks and calls Refresh, so Changed fires again on
 * success, failure or cancellation. DownloadOne tries a file's URLs in turn, writes each body to a
 * unique temporary file and moves it over the destination only when the body is larger than 1 KiB.
 */
using System.Net.Http;
using Calmevel.Core.Config;

namespace Calmevel.Core;

/// Скачанные rule-файлы в каталоге правил.
public sealed class RuleFileStore
{
    private readonly string _dir;
    private readonly HttpClient _http;
    /// <summary>
    /// Holds names in flight. A later DownloadAsync call skips any name still listed here.
    /// </summary>
    private readonly HashSet<string> _downloading = [];

    public readonly record struct Info(long Size, DateTime Modified);

    /// Что уже скачано.
    public IReadOnlyDictionary<string, Info> Files { get; private set; } = new Dictionary<string, Info>();

    /// Имена файлов, которые сейчас качаются.
    public IReadOnlySet<string> Downloading => _downloading;

    public event Action? Changed;

    public string Folder => _dir;
    public RuleFileStore(string dir, HttpClient? http = null)
    {
        _dir = dir;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        Refresh();
    }

    /// Перечитать диск. Содержимое файлов не трогается.
    public void Refresh()
    {
        var files = new Dictionary<string, Info>();
        foreach (var file in RuleFiles.All.Select(RuleFiles.Get))
        {
            var info = new FileInfo(Path.Combine(_dir, file.FileName));
            // Absent files are left out, so Missing reports them as not downloaded.
            if (info.Exists) files[file.FileName] = new Info(info.Length, info.LastWriteTime);
        }
        Files = files;
        Changed?.Invoke();
    }

    /// Те из имён файлов, что пока не скачаны.
    public List<string> Missing(IEnumerable<string> fileNames) =>
        [.. fileNames.Where(n => !Files.ContainsKey(n))];

    /// Файлы, которые уже качаются, повторно не качает.
    /// Бросает ParseError, если какой-то файл не скачался (остальные всё равно попали на диск).
    public async Task DownloadAsync(IEnumerable<string> fileNames, CancellationToken ct = default)
    {
        // Duplicates are removed. Names that RuleFiles does not know, and names already being
        // fetched, are dropped without error.
        var wanted = fileNames.Distinct().Where(n => RuleFiles.ByFileName(n) is not null && !_downloading.Contains(n)).ToList();
        if (wanted.Count == 0) return;
        foreach (var name in wanted) _downloading.Add(name);
        Changed?.Invoke();
        try
        {
            Directory.CreateDirectory(_dir);
            var results = await Task.WhenAll(wanted.Select(name => DownloadOne(RuleFiles.ByFileName(name)!, ct)));
            // Only the first failure is thrown. Files that succeeded have already been moved into
            // place.
            foreach (var error in results.Where(r => r is not null))
                throw new ParseError(error!);
        }
        finally
        {
            foreach (var name in wanted) _downloading.Remove(name);
            // This runs even after an exception or cancellation, so files that did land still
            // appear in Files.
            Refresh();
        }
    }

    /// null при успехе, иначе текст ошибки.
    private async Task<string?> DownloadOne(RuleFile file, CancellationToken ct)
    {
        var destination = Path.Combine(_dir, file.FileName);
        // This text is returned when the file has no URLs at all.
        var lastError = "No download address";
        foreach (var address in file.Urls)
        {
            // The Guid keeps parallel or repeated attempts from writing to the same temporary
            // file.
            var tmp = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            // Cancellation is rethrown only when it comes from ct. Any other
            // OperationCanceledException, such as an HttpClient timeout, is recorded as an error
            // and the next URL is tried.
            try
            {
                using var response = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    lastError = $"{new Uri(address).Host} answered {(int)response.StatusCode}";
                    continue;
                }
                await using (var fs = File.Create(tmp))
                    await response.Content.CopyToAsync(fs, ct);
                // A body of 1,024 bytes or less counts as a failure, so a 500-byte reply moves on
                // to the next URL.
                if (new FileInfo(tmp).Length <= 1_024)
                {
                    lastError = new Uri(address).Host + " answered with an empty file";
                    continue;
                }
                // временный файл лежит рядом с destination, на одном томе: подмена атомарная.
                File.Move(tmp, destination, overwrite: true);
                return null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { lastError = e.Message; continue; }
            finally { try { File.Delete(tmp); } catch { } }
        }
        // Only the last URL's failure is reported, prefixed with the file name.
        return $"{file.FileName}: {lastError}";
    }
}
