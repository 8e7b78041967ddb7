using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace BrileTec.Launcher;

/// <summary>
/// Uses kernel32 console APIs, so it is limited to Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ConsoleWindow
{
    /// <summary>
    /// Passing the value -1 to AttachConsole attaches to the parent process's console.
    /// </summary>
    private const uint AttachParentProcess = unchecked((uint)-1);
    private static bool _attached;

    /// <summary>
    /// Attaches a console for console hosts and recovers a hidden existing console.
    /// PowerShell may report <see cref="AttachConsole"/> failure while still providing
    /// a usable console through standard handles.
    /// </summary>
    public static void Ensure()
    {
        // The first success is cached, so the streams are rebound only once per process.
        if (_attached)
        {
            return;
        }

        try
        {
            // A console window already exists, perhaps a hidden one, so only the managed streams
            // need rebinding.
            if (GetConsoleWindow() != nint.Zero)
            {
                ResetManagedConsoleStreams();
                _attached = true;
                return;
            }

            // Prefers the parent's console so output shows in the launching shell, and allocates a
            // new console only when attaching fails.
            if (!AttachConsole(AttachParentProcess) && !AllocConsole())
            {
                return;
            }

            ResetManagedConsoleStreams();
            _attached = true;
        }
        catch
        {
            // The launcher can still run without a console; errors are surfaced through message boxes.
        }
    }

    private static void ResetManagedConsoleStreams()
    {
        try
        {
            // AutoFlush makes each write appear at once, without waiting for a buffer to fill or
            // for an explicit flush.
            var stdout = new StreamWriter(Console.OpenStandardOutput(), Console.OutputEncoding)
            {
                AutoFlush = true,
            };
            var stderr = new StreamWriter(Console.OpenStandardError(), Console.OutputEncoding)
            {
                AutoFlush = true,
            };
            var stdin = CreateInputReader(Console.OpenStandardInput(), Console.InputEncoding);

            Console.SetOut(stdout);
            Console.SetError(stderr);
            Console.SetIn(stdin);
        }
        catch
        {
            // Keep pipes untouched when no usable console stream exists.
        }
    }

    /// <summary>
    /// BOM detection is off and the stream stays open, so a reader swap never closes the process's
    /// standard input.
    /// </summary>
    internal static StreamReader CreateInputReader(Stream input, System.Text.Encoding encoding) =>
        new(input, encoding, detectEncodingFromByteOrderMarks: false, bufferSize: 256, leaveOpen: true);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();
}
