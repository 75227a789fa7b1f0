// Replaces the GrpcDotNetNamedPipes library: a stand-in written for this project from its callers.

using Grpc.Core;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace GrpcDotNetNamedPipes
{
    /// <summary>
    /// Serves the unary methods bound through <see cref="ServiceBinder"/> on a named pipe. Every client
    /// connection gets its own pipe instance and may carry any number of calls, one after another.
    /// </summary>
    public class NamedPipeServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly NamedPipeServerOptions _options;
        private readonly PipeServiceBinder _binder = new PipeServiceBinder();
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        private readonly ConcurrentDictionary<NamedPipeServerStream, byte> _connections =
            new ConcurrentDictionary<NamedPipeServerStream, byte>();
        private readonly object _lock = new object();
        private NamedPipeServerStream _listener;
        private Thread _acceptThread;
        private bool _started;
        private bool _disposed;

        public NamedPipeServer(string pipeName, NamedPipeServerOptions options)
        {
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _options = options ?? new NamedPipeServerOptions();
        }

        /// <summary>
        /// Records the service's unary handlers; bind before <see cref="Start"/>.
        /// </summary>
        public ServiceBinderBase ServiceBinder => _binder;

        /// <summary>
        /// Creates the first pipe instance (so clients can connect once this returns) and starts accepting.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(NamedPipeServer));
                }

                if (_started)
                {
                    throw new InvalidOperationException("The server is already started.");
                }

                _listener = CreateStream();
                _started = true;
            }

            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "NamedPipeServer " + _pipeName };
            _acceptThread.Start();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _listener?.Dispose();
                _listener = null;
            }

            _shutdown.Cancel();

            foreach (var connection in _connections.Keys)
            {
                connection.Dispose();
            }

            // Once the accept loop is gone, a new server may take the same pipe name.
            _acceptThread?.Join(1000);
        }

        private NamedPipeServerStream CreateStream()
        {
            const int max = NamedPipeServerStream.MaxAllowedServerInstances;

            // Mono on Unix (pipes over Unix domain sockets) has no pipe ACLs: its constructor with
            // PipeSecurity throws PlatformNotSupportedException after taking a share of the listening
            // socket, which then stays open. So the ACL is only tried on Windows.
            if (_options.PipeSecurity != null && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, max, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 0, 0, _options.PipeSecurity);
                }
                catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NotImplementedException)
                {
                    // A runtime without pipe ACLs: the pipe gets the default access.
                }
            }

            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, max, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        private void AcceptLoop()
        {
            while (!_shutdown.IsCancellationRequested)
            {
                NamedPipeServerStream stream;
                lock (_lock)
                {
                    stream = _listener;
                }

                if (stream == null)
                {
                    return;
                }

                try
                {
                    stream.WaitForConnectionAsync(_shutdown.Token).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    stream.Dispose();
                    if (_shutdown.IsCancellationRequested)
                    {
                        return;
                    }

                    // A client that gave up while connecting: go on with a fresh instance.
                    ReplaceListener(stream);
                    continue;
                }

                ReplaceListener(stream);
                _connections.TryAdd(stream, 0);
                if (_shutdown.IsCancellationRequested)
                {
                    // Accepted while disposing (on Mono a pending accept outlives its instance).
                    _connections.TryRemove(stream, out _);
                    stream.Dispose();
                    return;
                }

                // A thread of its own: handlers may block, and the thread pool must stay free for I/O.
                new Thread(() => Serve(stream)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Puts a new pipe instance in place of the one just used, retrying while creation fails.
        /// </summary>
        private void ReplaceListener(NamedPipeServerStream used)
        {
            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    var next = CreateStream();
                    lock (_lock)
                    {
                        if (_disposed || _listener != used)
                        {
                            next.Dispose();
                            return;
                        }

                        _listener = next;
                        return;
                    }
                }
                catch (Exception)
                {
                    _shutdown.Token.WaitHandle.WaitOne(100);
                }
            }
        }

        /// <summary>
        /// Answers the requests of one connection in order until the client closes it.
        /// </summary>
        private void Serve(NamedPipeServerStream stream)
        {
            try
            {
                while (PipeFraming.TryReadRequest(stream, out var method, out var payload))
                {
                    var (code, body) = Handle(method, payload);
                    PipeFraming.WriteResponse(stream, code, body);
                }
            }
            catch (Exception)
            {
                // A broken or malformed connection only ends that connection.
            }
            finally
            {
                // Disposed before it leaves the set, so Dispose() never returns with it still open.
                stream.Dispose();
                _connections.TryRemove(stream, out _);
            }
        }

        private (StatusCode Code, byte[] Body) Handle(string method, byte[] payload)
        {
            if (!_binder.Handlers.TryGetValue(method, out var handler))
            {
                return Error(StatusCode.Unimplemented, $"Method '{method}' is not implemented.");
            }

            var context = new PipeServerCallContext(method, _pipeName, _shutdown.Token);
            try
            {
                var response = handler(payload, context).GetAwaiter().GetResult();
                if (context.Status.StatusCode != StatusCode.OK)
                {
                    return Error(context.Status.StatusCode, context.Status.Detail);
                }

                return (StatusCode.OK, response);
            }
            catch (RpcException ex)
            {
                return Error(ex.StatusCode, ex.Status.Detail);
            }
            catch (Exception ex)
            {
                return Error(StatusCode.Unknown, "Exception was thrown by handler. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static (StatusCode, byte[]) Error(StatusCode code, string detail)
        {
            return (code, Encoding.UTF8.GetBytes(detail ?? string.Empty));
        }
    }
}
