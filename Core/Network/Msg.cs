/*
 * Msg pairs an opcode with a payload and a reply flag; RefreshConfigDto carries package info plus
 * a force flag.
 */
using Core.Network.Model;

namespace Core.Network
{
    public class Msg
    {
        public OpCode OpCode { get; set; }

        public object Data { get; set; }

        public bool HasResponse { get; set; }
    }

    public class RefreshConfigDto
    {
        public PackageInfo PackageInfo { get; set; }

        public bool Force { get; set; }
    }
}
