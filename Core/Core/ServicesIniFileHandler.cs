/*
 * Reads key values from the Services section of services.ini in the Fennono data folder. Until
 * LoadFile has run, or when the file is missing, every lookup returns null, and GetString and
 * GetInt fall back to their defaults. One semaphore serializes loading and reading, so a lookup
 * never sees _data while it is being replaced.
 */
using System;
using System.IO;
using System.Threading;
using Core.Common;
using IniParser;
using IniParser.Exceptions;
using IniParser.Model;
using Microsoft.Extensions.Logging;

namespace Core.Core;

public class ServicesIniFileHandler
{
    public string? this[string keyName]
    {
        get
        {
            try
            {
                _mutex.Wait();
                // Null when no file was loaded or the key is absent.
                var v = _data?["Services"][keyName];
                if (v is null)
                {
                    return null;
                }

                // Removes irregular quotes surrounding lines
                if (v.StartsWith('"') && v.EndsWith('"'))
                {
                    // Example: a stored value "8080" with its quotes becomes 8080, so GetInt can
                    // parse it.
                    v = v[1..^1];
                }

                return v;
            }
            finally
            {
                _mutex.Release();
            }
        }
    }

    public const string FileName = "services.ini";
    public const string ProxyPort = "proxy.port";
    public const string MessagesScheme = "platform.messages.scheme";
    public const string MessagesHostname = "platform.messages.hostname";
    public const string MessagesPort = "platform.messages.port";
    public const string MessagesUrl = "platform.messages.url";

    private readonly ILogger<ServicesIniFileHandler> _logger;
    /// <summary>
    /// Has a count of one and works as a lock; it is not re-entrant, so ParseIniFile runs under the
    /// caller's hold instead of taking it again.
    /// </summary>
    private readonly SemaphoreSlim _mutex;
    private IniData? _data;

    public ServicesIniFileHandler(ILogger<ServicesIniFileHandler> logger)
    {
        _logger = logger;
        _mutex = new SemaphoreSlim(1);
    }

    public void LoadFile()
    {
        try
        {
            _mutex.Wait();
            var path = Path.Combine(PathManager.PathToFennonoData, FileName);
            if (!File.Exists(path))
            {
                _logger.LogWarning("Services.ini not found. Skipping parsing. Default values could be used.");
                // Clearing drops any earlier load, so all lookups fall back to their defaults.
                _data = null;
                return;
            }

            ParseIniFile(path);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void ParseIniFile(string filePath)
    {
        try
        {
            var parser = new FileIniDataParser();
            _data = parser.ReadFile(filePath);
        }
        catch (ParsingException e)
        {
            _logger.LogWarning(e, "Service Ini file could not be parsed.");
            // Rethrown after logging; _data keeps whatever the last successful load set.
            throw;
        }
    }

    public string? GetString(string key, string? def = null)
    {
        return this[key] ?? def;
    }

    public int GetInt(string key, int def = 0)
    {
        // Missing, empty or non-numeric values all give def; for example, abc yields 0 when the
        // default def is used.
        return int.TryParse(this[key], out var result) ? result : def;
    }
}
