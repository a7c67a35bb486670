/*
 * Event handler delegate that receives only the sender and carries no event data.
 */
namespace Core
{
    public delegate void ActiveTerminalsStatusChangedEventHandler(object sender);
}
