// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using Grpc.Core;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// Makes unary gRPC calls to a <see cref="NamedPipeServer"/>, one pipe connection per call.
    /// </summary>
    public class NamedPipeChannel : CallInvoker
    {
        private readonly string _serverName;
        private readonly string _pipeName;
        private readonly NamedPipeChannelOptions _options;

        /// <param name="serverName">The machine that serves the pipe; "." is the local machine.</param>
        public NamedPipeChannel(string serverName, string pipeName, NamedPipeChannelOptions options)
        {
            _serverName = serverName ?? throw new ArgumentNullException(nameof(serverName));
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _options = options ?? new NamedPipeChannelOptions();
        }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            var payload = PipeSerialization.Serialize(method.RequestMarshaller, request);
            byte[] response;
            if (options.Deadline == null && !options.CancellationToken.CanBeCanceled)
            {
                response = Exchange(CreatePipe(), method.FullName, payload);
            }
            else
            {
                response = ExchangeAsync(method.FullName, payload, options).GetAwaiter().GetResult();
            }

            return PipeSerialization.Deserialize(method.ResponseMarshaller, response);
        }

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            var responseTask = CallAsync(method, options, request);
            // This stub always gives empty response headers and trailers, whereas the
            // GrpcDotNetNamedPipes channel passes on the metadata the server sends.
            return new AsyncUnaryCall<TResponse>(
                responseTask,
                Task.FromResult(new Metadata()),
                () => GetStatus(responseTask),
                () => new Metadata(),
                () => { });
        }

        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            // This stub throws for every streaming call, whereas the GrpcDotNetNamedPipes library
            // carries server, client and duplex streaming calls over the pipe.
            throw new NotSupportedException("Only unary calls are supported.");
        }

        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string host, CallOptions options)
        {
            throw new NotSupportedException("Only unary calls are supported.");
        }

        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string host, CallOptions options)
        {
            throw new NotSupportedException("Only unary calls are supported.");
        }

        private async Task<TResponse> CallAsync<TRequest, TResponse>(
            Method<TRequest, TResponse> method, CallOptions options, TRequest request)
        {
            var payload = PipeSerialization.Serialize(method.RequestMarshaller, request);
            var response = await ExchangeAsync(method.FullName, payload, options).ConfigureAwait(false);
            return PipeSerialization.Deserialize(method.ResponseMarshaller, response);
        }

        /// <summary>
        /// Runs the exchange on a thread of its own (it blocks on the pipe) and gives up on it at the
        /// deadline or on cancellation, closing the pipe so the exchange ends too.
        /// </summary>
        private async Task<byte[]> ExchangeAsync(string method, byte[] payload, CallOptions options)
        {
            var token = options.CancellationToken;
            var timeout = Timeout.InfiniteTimeSpan;
            if (options.Deadline.HasValue && options.Deadline.Value != DateTime.MaxValue)
            {
                timeout = options.Deadline.Value.ToUniversalTime() - DateTime.UtcNow;
                if (timeout <= TimeSpan.Zero)
                {
                    throw new RpcException(new Status(StatusCode.DeadlineExceeded, "Deadline exceeded."));
                }

                if (timeout.TotalMilliseconds > int.MaxValue)
                {
                    timeout = Timeout.InfiniteTimeSpan;
                }
            }

            if (token.IsCancellationRequested)
            {
                throw new RpcException(new Status(StatusCode.Cancelled, "Call cancelled."));
            }

            var pipe = CreatePipe();
            var exchange = Task.Factory.StartNew(() => Exchange(pipe, method, payload), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            using (var waitCancel = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var wait = Task.Delay(timeout, waitCancel.Token);
                var finished = await Task.WhenAny(exchange, wait).ConfigureAwait(false);
                waitCancel.Cancel();
                if (finished == exchange)
                {
                    return await exchange.ConfigureAwait(false);
                }
            }

            pipe.Dispose();
            _ = exchange.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw token.IsCancellationRequested
                ? new RpcException(new Status(StatusCode.Cancelled, "Call cancelled."))
                : new RpcException(new Status(StatusCode.DeadlineExceeded, "Deadline exceeded."));
        }

        private NamedPipeClientStream CreatePipe()
        {
            return new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Connects, sends one request and reads its response; any transport failure becomes Unavailable.
        /// </summary>
        private byte[] Exchange(NamedPipeClientStream pipe, string method, byte[] payload)
        {
            StatusCode code;
            byte[] body;
            using (pipe)
            {
                try
                {
                    pipe.Connect(_options.ConnectionTimeout);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new RpcException(new Status(StatusCode.Unavailable,
                        $"Can't connect to pipe '{_pipeName}': {ex.Message}"));
                }

                try
                {
                    PipeFraming.WriteRequest(pipe, method, payload);
                    code = PipeFraming.ReadResponse(pipe, out body);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    throw new RpcException(new Status(StatusCode.Unavailable,
                        $"Connection to pipe '{_pipeName}' lost: {ex.Message}"));
                }
            }

            if (code != StatusCode.OK)
            {
                throw new RpcException(new Status(code, Encoding.UTF8.GetString(body)));
            }

            return body;
        }

        private static Status GetStatus(Task task)
        {
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return Status.DefaultSuccess;
            }

            if (task.IsFaulted && task.Exception.InnerException is RpcException rpcException)
            {
                return rpcException.Status;
            }

            if (task.IsCompleted)
            {
                return new Status(StatusCode.Unknown, task.Exception?.InnerException?.Message ?? "Call failed.");
            }

            throw new InvalidOperationException("The call has not completed yet.");
        }
    }
}
