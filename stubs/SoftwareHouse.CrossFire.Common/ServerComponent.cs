// Stand-in for the server framework's ServerComponent base class, which cannot be had here: only
// the members that the service calls.
namespace SoftwareHouse.CrossFire.Common.Core
{
    public abstract class ServerComponent
    {
        /// <summary>
        /// Starts the component.
        /// </summary>
        public abstract void Connect();

        /// <summary>
        /// Stops the component.
        /// </summary>
        public abstract void Shutdown();
    }
}
