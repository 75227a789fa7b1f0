// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// The plain call context handed to handlers: no headers, no deadline, no authentication.
    /// </summary>
    internal class PipeServerCallContext : ServerCallContext
    {
        private readonly string _method;
        private readonly string _host;
        private readonly CancellationToken _cancellationToken;
        private readonly Metadata _requestHeaders = new Metadata();
        private readonly Metadata _responseTrailers = new Metadata();
        private readonly AuthContext _authContext =
            new AuthContext(null, new Dictionary<string, List<AuthProperty>>());

        public PipeServerCallContext(string method, string host, CancellationToken cancellationToken)
        {
            _method = method;
            _host = host;
            _cancellationToken = cancellationToken;
        }

        protected override string MethodCore => _method;

        protected override string HostCore => _host;

        protected override string PeerCore => "pipe:" + _host;

        /// <summary>
        /// Always DateTime.MaxValue, the value Grpc.Core uses for a call without a deadline.
        /// GrpcDotNetNamedPipes hands handlers the client's deadline, but this stub does not.
        /// </summary>
        protected override DateTime DeadlineCore => DateTime.MaxValue;

        /// <summary>
        /// Always an empty set here. GrpcDotNetNamedPipes passes the client's request metadata to
        /// the handler.
        /// </summary>
        protected override Metadata RequestHeadersCore => _requestHeaders;

        protected override CancellationToken CancellationTokenCore => _cancellationToken;

        protected override Metadata ResponseTrailersCore => _responseTrailers;

        protected override Status StatusCore { get; set; }

        protected override WriteOptions WriteOptionsCore { get; set; }

        protected override AuthContext AuthContextCore => _authContext;

        protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders)
        {
            return Task.CompletedTask;
        }

        protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions options)
        {
            throw new NotSupportedException("Context propagation is not supported.");
        }
    }
}
