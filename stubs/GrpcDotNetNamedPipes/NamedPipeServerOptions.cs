// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using System.IO.Pipes;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// Options of a <see cref="NamedPipeServer"/>.
    /// </summary>
    public class NamedPipeServerOptions
    {
        /// <summary>
        /// Access control for every pipe instance; null keeps the system default.
        /// </summary>
        public PipeSecurity PipeSecurity { get; set; }
    }
}
