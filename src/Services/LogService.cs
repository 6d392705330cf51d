namespace VelvaNia.Core.Services;

using System;

/// <summary>
/// Writes the library's log lines to the console.
/// </summary>
public static class LogService
{
    /// <summary>
    /// Writes the message as one timestamped INFO line.
    /// </summary>
    public static void WriteInfoLog(string message)
    {
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {message}");
    }
}
