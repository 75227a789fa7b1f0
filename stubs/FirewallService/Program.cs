// Stand-in for the firewall service (and the Windows firewall) that the client talks to,
// written for local runs and tests. This file: the console start; connections come from stdin.
using System;
using WindowsFirewallControl;

namespace FirewallService
{
    internal static class Program
    {
        private static int Main()
        {
            using (var host = new FirewallHost())
            {
                host.Start();
                Console.WriteLine($"Serving RpcServer on pipe {FirewallHost.ServerPipeName}");
                Console.WriteLine($"Serving RpcElevatedServer on pipe {FirewallHost.ElevatedServerPipeName}");
                Console.WriteLine("Type connections as '<out|in> <program path> <local address> <local port> <remote address> <remote port> <pid> [protocol]'"
                    + " (a path with spaces in double quotes), 'exit' to stop.");

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if (line.Equals("exit", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    try
                    {
                        var entry = host.Connect(line, out var notified);
                        var verdict = entry.Action == RuleAction.Block ? "BLOCK" : "ALLOW";
                        var direction = entry.Direction == RuleDirection.Out ? "out" : "in";
                        Console.WriteLine($"{verdict} {direction} {entry.Program} {entry.LocalAddresses}:{entry.LocalPorts} -> {entry.RemoteAddresses}:{entry.RemotePorts} (pid {entry.ProcessId})"
                            + (notified ? ", notified" : string.Empty));
                    }
                    catch (FormatException ex)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                    }
                }
            }
            return 0;
        }
    }
}
