// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using Grpc.Core;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// Records unary handlers keyed by method full name, working on serialized bytes.
    /// </summary>
    internal class PipeServiceBinder : ServiceBinderBase
    {
        public ConcurrentDictionary<string, Func<byte[], ServerCallContext, Task<byte[]>>> Handlers { get; } =
            new ConcurrentDictionary<string, Func<byte[], ServerCallContext, Task<byte[]>>>();

        public override void AddMethod<TRequest, TResponse>(
            Method<TRequest, TResponse> method, UnaryServerMethod<TRequest, TResponse> handler)
        {
            if (handler == null)
            {
                return;
            }

            Handlers[method.FullName] = async (payload, context) =>
            {
                var request = PipeSerialization.Deserialize(method.RequestMarshaller, payload);
                var response = await handler(request, context).ConfigureAwait(false);
                return PipeSerialization.Serialize(method.ResponseMarshaller, response);
            };
        }
    }
}
