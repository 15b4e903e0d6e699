/*
 * The program's log: one line per entry, appended to the per-user file
 * %LocalAppData%\FreeMyMemory\FreeMyMemory.log (named in the privacy text). Safe from any thread
 * and never throws; a file that can't be written loses the entry. The file starts over once it
 * passes 1 MB.
 */
using System.Globalization;

namespace FreeMyMemory.Shell;

/// <summary>Writes events, warnings and errors to the per-user log file.</summary>
public static class AppLog
{
    const long MaxBytes = 1024 * 1024;
    static readonly object Gate = new();
    static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeMyMemory", "FreeMyMemory.log");

    /// <summary>Logs an ordinary event.</summary>
    public static void Info(string message) => Write("INFO", message);

    /// <summary>Logs something that went wrong without stopping the program.</summary>
    public static void Warn(string message) => Write("WARN", message);

    /// <summary>Logs a failure with its exception.</summary>
    public static void Error(string message, Exception ex) => Write("ERROR", message + Environment.NewLine + ex);

    static void Write(string level, string message)
    {
        try
        {
            var line = string.Create(CultureInfo.InvariantCulture, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z {level} {message}{Environment.NewLine}");
            lock (Gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                    File.Delete(FilePath);
                File.AppendAllText(FilePath, line);
            }
        }
        catch (Exception)
        {
            // A log that can't be written must not take anything down with it.
        }
    }
}
