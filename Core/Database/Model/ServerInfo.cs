/*
 * Single-row record, keyed 1 by default, of server name, version, currency, project support, SSL
 * port and groups delimiter.
 */
using System.ComponentModel.DataAnnotations;

namespace Core.Database.Model;

public class ServerInfo
{
    [Key] public int Id { get; set; } = 1; // only 1 entry allowed -> set id to 1

    public string Name { get; set; }

    public string Version { get; set; }

    public string Currency { get; set; }

    public bool Projects { get; set; }
    
    public int SslPort { get; set; }

    public string GroupsDelimiter { get; set; }
}
