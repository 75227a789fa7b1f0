extern alias service;

using System;
using System.Diagnostics;
using WindowsFirewallControl.Proxy;
using Xunit;
using FirewallHost = service::FirewallService.FirewallHost;

// The proxy clients keep their gRPC clients in static fields: one host and one pair of clients
// serve the whole run, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsFirewallControl.Tests
{
    /// <summary>
    /// The service stand-in in this process and the program's two proxy clients subscribed to it.
    /// The service's callbacks into ProxyClient reach WPF, which Mono lacks: they fail in the
    /// background and the service drops the callback channel, which no test depends on.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public FirewallHost Host { get; } = new FirewallHost();

        public ProxyClient Client { get; }

        public ProxyClientElevated Elevated { get; }

        public ServiceFixture()
        {
            Host.Start();
            var pid = Process.GetCurrentProcess().Id;
            Client = new ProxyClient(pid);
            if (!Client.Subscribe())
            {
                throw new InvalidOperationException("ProxyClient could not subscribe to the service stand-in.");
            }
            Elevated = new ProxyClientElevated(pid);
        }

        public void Dispose()
        {
            Client.Unsubscribe();
            Host.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
        public const string Name = "service";
    }
}
