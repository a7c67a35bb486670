/*
 * Command-line options; Mode defaults to "service", and IsDebug is true only for the exact,
 * case-sensitive value "debug".
 */
using CommandLine;

namespace Core.Application
{
    public class Options
    {
        [Option('m', "Mode", Default = "service")]
        public string Mode { get; set; }

        [Option('p', "Port", Default = 8040)]
        public int Port { get; set; }

        [Option('i', "PackageId", Default = "default")]
        public string PackageId { get; set; }

        public bool IsDebug()
        {
            return Mode.Equals("debug");
        }
    }
}
