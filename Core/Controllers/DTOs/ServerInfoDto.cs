/*
 * Server description: name, version, currency, project support, SSL port, group delimiter and
 * supported formats.
 */
namespace Core.Controllers.DTOs;

public class ServerInfoDto
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Currency { get; set; }
    public bool Projects { get; set; }
    public int SslPort { get; set; }
    public string GroupsDelimiter { get; set; }
    public List<string> SupportedFormats { get; set; }
}
