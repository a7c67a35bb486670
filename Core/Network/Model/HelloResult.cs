/*
 * Wraps a single HelloResultResult, the type ConnectionStatus.Hello stores.
 */
namespace Core.Network.Model
{
    public class HelloResult
    {
        public HelloResultResult Result { get; set; }
    }
}
