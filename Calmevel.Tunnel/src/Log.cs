/*
 * Appends timestamped lines to one shared log file, serialising writers through a single lock and
 * swallowing every I/O error so logging never fails a caller.
 */
namespace Calmevel.Tunnel;

/// <summary>Activity log for the helper, under %ProgramData%\Calmevel.</summary>
internal static class Log {
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmevel", "helper.log");
    private static readonly object WriteLock = new();

    public static void Write(string line) {
        try {
            lock (WriteLock) {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past 512 KB the whole file is deleted rather than trimmed, so the next append
                // starts it fresh.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 512 * 1024)
                    File.Delete(FilePath);
                File.AppendAllText(FilePath, $"{DateTime.Now:s} {line}{Environment.NewLine}");
            }
        } catch {
            // Logging must never take anything down.
        }
    }
}
