/*
 * Keeps one running instance per named semaphore and forwards a later instance's command-line
 * arguments to it. IsFirstInstance either creates the semaphore and starts a background listener
 * on a named pipe, or, when the semaphore already exists, sends its arguments joined by "|" over
 * that pipe and returns false. The listener raises OnArgumentsReceived with each received string
 * and then waits for the next sender.
 */
#region Using Directives

using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WindowsFirewallControl.Logger;

#endregion

namespace WindowsFirewallControl.Utils;

internal class SingleInstanceManager
{
    /// <summary>
    /// Runs on a thread-pool thread, not the UI thread, and receives the arguments as one
    /// "|"-joined string.
    /// </summary>
    internal Action<string> OnArgumentsReceived;
    private readonly string[] _args;
    private readonly string _semaphoreName;
    private readonly string _pipeName;
    /// <summary>
    /// Static, so it is shared by every instance of this class; its existence under the name marks
    /// a running first instance.
    /// </summary>
    private static Semaphore _semaphore;

    internal SingleInstanceManager(string semaphoreName, string[] args)
    {
        _args = args;
        _semaphoreName = semaphoreName;
        _pipeName = "MB.WFC.SingleInstanceManager.PipeStream";
    }

    internal bool IsFirstInstance()
    {
        try
        {
            if (Semaphore.TryOpenExisting(_semaphoreName, out _semaphore))
            {
                SendArguments();
                return false;
            }

            // Created as a named marker that exists for as long as this handle is open; Cancel
            // releases it.
            _semaphore = new(0, 1, _semaphoreName);
            _ = Task.Run(() => ListenForArguments());
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // A semaphore that exists but can't be opened, for example one created under another
            // account, also counts as not first.
            return false;
        }
    }

    internal void Cancel()
    {
        _semaphore.Close();
        _semaphore.Dispose();
    }

    private void ListenForArguments()
    {
        try
        {
            PipeSecurity pipeSecurity = new();
            using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
            {
                // Only the current user gets access, so processes running under other accounts
                // can't connect.
                pipeSecurity.AddAccessRule(new(currentIdentity.User,
                    PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            using (NamedPipeServerStream namedPipeServer = new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity))
            {
                namedPipeServer.WaitForConnection();

                byte[] buffer = new byte[1024];
                using (MemoryStream ms = new())
                {
                    // In message mode this reads 1024-byte chunks until the whole message is in;
                    // for example, 2500 bytes take reads of 1024, 1024 and 452.
                    do
                    {
                        int read = namedPipeServer.Read(buffer, 0, buffer.Length);
                        ms.Write(buffer, 0, read);
                    }
                    while (!namedPipeServer.IsMessageComplete);

                    string args = Encoding.UTF8.GetString(ms.ToArray());
                    OnArgumentsReceived.Invoke(args);
                    namedPipeServer.Disconnect();
                }
            }
            // Calls itself to open a fresh server for the next sender. Any exception is logged and
            // ends listening.
            ListenForArguments();
        }
        catch (Exception ex)
        {
            Log.Error(177, "Unexpected error while waiting for connections from a second instance.", ex);
        }
    }

    private void SendArguments()
    {
        // Example: the arguments "/a" and "b" are sent as "/a|b"; empty or whitespace-only
        // arguments send nothing.
        string args = string.Join("|", _args);

        if (string.IsNullOrWhiteSpace(args))
        {
            return;
        }
        try
        {
            using NamedPipeClientStream namedPipeClient = new(".", _pipeName, PipeDirection.Out, PipeOptions.None);
            // Waits up to 2000 ms for the first instance's pipe, so a first instance that stopped
            // listening doesn't keep this one from exiting.
            namedPipeClient.Connect(2000);
            if (namedPipeClient.IsConnected)
            {
                byte[] buffer = Encoding.UTF8.GetBytes(args);
                namedPipeClient.Write(buffer, 0, buffer.Length);
            }
        }
        catch (Exception ex)
        {
            Log.Error(178, "Unexpected error while signaling first instance.", ex);
        }
    }
}
