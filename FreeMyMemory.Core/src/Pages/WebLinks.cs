/*
 * The web addresses a row's menu opens: a web search for an executable's name, and the
 * VirusTotal page of a file, found by the SHA-256 hash of its contents.
 */
using System.Security.Cryptography;

namespace FreeMyMemory.Core.Pages;

/// <summary>Builds the search-online and VirusTotal addresses for a row.</summary>
public static class WebLinks
{
    /// <summary>A web search for the executable's name.</summary>
    public static string Search(string exe) =>
        "https://www.bing.com/search?q=" + Uri.EscapeDataString("\"" + exe + "\"");

    /// <summary>The file's SHA-256 in lowercase hex; throws when the file cannot be read.</summary>
    public static string Sha256OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>The VirusTotal page of the file with this hash.</summary>
    public static string VirusTotal(string sha256) =>
        "https://www.virustotal.com/gui/file/" + Uri.EscapeDataString(sha256);
}
