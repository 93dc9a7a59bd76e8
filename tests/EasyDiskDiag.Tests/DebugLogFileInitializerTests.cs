/*
 * Checks that debug file logging, once initialized, writes each Trace line with a millisecond
 * timestamp to a single debug_*.log under logs in the base directory, and writes nothing after
 * Shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EasyDiskDiag.Tests;

public class DebugLogFileInitializerTests
{
    [Fact]
    public void Initialize_SendsStampedTraceLinesToOneLogFileUntilShutdown()
    {
        var marker = "marker-" + Guid.NewGuid();

        DebugLogFileInitializer.Initialize();
        // Initialize runs twice here; the Single match below fails if that left two listeners
        // writing the same line.
        DebugLogFileInitializer.Initialize();
        Trace.WriteLine(marker);
        DebugLogFileInitializer.Shutdown();
        Trace.WriteLine(marker + "-after");

        var logs = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), "debug_*.log");
        var text = logs.Select(File.ReadAllText).Single(x => x.Contains(marker));
        Assert.Single(Regex.Matches(text, @"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}\] " + marker + @"\r?$", RegexOptions.Multiline));
        Assert.Contains("=== Debug file logging stopped ===", text);
        Assert.DoesNotContain(marker + "-after", text);
    }
}
