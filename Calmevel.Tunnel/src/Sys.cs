using System.Diagnostics;

namespace Calmevel.Tunnel;

/// <summary>Runs Windows' console tools (sc, netsh, pnputil) for the helper.</summary>
internal static class Sys {
    /// <summary>Runs the tool with no window and waits; returns its exit code with what it wrote to
    /// standard output and error. A tool that can't be started gives -1 and the reason.</summary>
    public static async Task<(int Code, string Output)> RunAsync(string file, string arguments) {
        try {
            using var process = Process.Start(new ProcessStartInfo(file, arguments) {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            // Both streams are read at once so a tool that fills one of them can't stall.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, await output + await error);
        } catch (Exception e) {
            return (-1, $"{file}: {e.Message}");
        }
    }
}
