namespace Calmevel.Tunnel;

/// <summary>Activity log for the helper, under %ProgramData%\Calmevel.</summary>
internal static class Log {
    private static readonly string Path_ = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmevel", "helper.log");
    private static readonly object L = new();

    public static void Write(string line) {
        try {
            // The lock keeps lines from threads in this process from interleaving.
            lock (L) {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path_)!);
                // Once the file passes 512 KB it is deleted and started afresh, so the log stays
                // about that size.
                if (File.Exists(Path_) && new FileInfo(Path_).Length > 512 * 1024)
                    File.Delete(Path_);
                File.AppendAllText(Path_, $"{DateTime.Now:s} {line}{Environment.NewLine}");
            }
        } catch {
            // Logging must never take anything down.
        }
    }
}
