/*
 * Terminal settings bound through IOptions; TerminalManager copies BuildDate into every refreshed
 * terminal's capabilities.
 */
namespace Core.Core
{
    public class TerminalConfig
    {
        public int TerminalType { get; set; }
        public string? Brand { get; set; }
        public int ApiVersion { get; set; }
        public string? Version { get; set; }
        public bool OwnHttpServer { get; set; }
        public string? BuildDate { get; set; }
    }
}
