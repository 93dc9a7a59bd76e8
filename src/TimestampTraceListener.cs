/*
 * A trace listener that prefixes every WriteLine with the local time to the millisecond; plain
 * Write calls pass through without a stamp.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace EasyDiskDiag;

public class TimestampTraceListener : TextWriterTraceListener
{
    public TimestampTraceListener(TextWriter writer, string name)
        : base(writer, name)
    {
    }

    public override void WriteLine(string? message)
    {
        string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        base.WriteLine($"[{ts}] {message}");
    }
}
