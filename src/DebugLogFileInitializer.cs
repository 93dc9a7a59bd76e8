/*
 * Sets up a process-wide debug log. The first Initialize creates a file named by the current
 * second in a logs folder beside the application and attaches a timestamping trace listener, so
 * every Trace.WriteLine also lands in that file. Shutdown writes a closing marker, then detaches
 * and disposes the listener. The static flag makes repeated calls to either method do nothing, and
 * an Initialize after Shutdown opens a new file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EasyDiskDiag;

public static class DebugLogFileInitializer
{
    /// <summary>
    /// Set only after the listener is attached and the header lines are written, so a second
    /// Initialize never adds a duplicate listener.
    /// </summary>
    private static bool _initialized;
    private static TextWriterTraceListener? _fileListener;

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        string logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        Directory.CreateDirectory(logsDir);

        // The name has only second resolution, and FileMode.Create below overwrites an existing
        // file, so two runs started within the same second share one file.
        string logFilePath = Path.Combine(
            logsDir,
            $"debug_{DateTime.Now:yyyyMMdd_HHmmss}.log");

        // FileShare.ReadWrite lets other processes open and read the log while this process is
        // still writing it.
        FileStream stream = new FileStream(
            logFilePath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.ReadWrite);

        // UTF8Encoding(false) writes no byte-order mark, and AutoFlush pushes each line to the
        // file without waiting for Shutdown.
        StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))
        {
            AutoFlush = true
        };

        _fileListener = new TimestampTraceListener(writer, "FileDebugListener");
        Trace.Listeners.Add(_fileListener);
        Trace.AutoFlush = true;

        Trace.WriteLine("=== Debug file logging started ===");
        Trace.WriteLine("LogPath = " + logFilePath);

        _initialized = true;
    }

    public static void Shutdown()
    {
        if (!_initialized)
        {
            return;
        }

        try
        {
            if (_fileListener != null)
            {
                // The stop marker is written before the listener is removed so that it still
                // reaches the file.
                Trace.WriteLine("=== Debug file logging stopped ===");
                Trace.Flush();
                Trace.Listeners.Remove(_fileListener);
                _fileListener.Flush();
                _fileListener.Close();
                _fileListener.Dispose();
                _fileListener = null;
            }
        }
        finally
        {
            // Runs even if closing the writer throws, so a later Initialize can still start a
            // fresh log.
            _initialized = false;
        }
    }
}
