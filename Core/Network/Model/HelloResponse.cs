/*
 * Pairs an optional Id string with a nested HelloResult wrapper.
 */
namespace Core.Network.Model
{
    public class HelloResponse
    {
        public string? Id { get; set; }
        public HelloResult Result { get; set; }
    }
}
