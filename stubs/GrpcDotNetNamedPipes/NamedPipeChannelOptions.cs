// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using System.Threading;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// Options of a <see cref="NamedPipeChannel"/>.
    /// </summary>
    public class NamedPipeChannelOptions
    {
        /// <summary>
        /// How long a call waits for the server pipe, in milliseconds; <see cref="Timeout.Infinite"/> waits forever.
        /// </summary>
        public int ConnectionTimeout { get; set; } = Timeout.Infinite;
    }
}
