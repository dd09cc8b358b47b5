using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;

using MonoTouch.Design.Client.Mac;

namespace MonoTouch.Design.Client
{
    public class IPhoneDesignerService
    {
        public static IPhoneDesignerService Instance { get; set; }

        // Kills the design servers of the current service and clears Instance.
        public static void Dispose()
        {
            Instance?.ConnectionProvider.Dispose();
            Instance = null;
        }

        public CachedConnectionProvider ConnectionProvider { get; set; }

        public List<ConnectionAttributes> KnownAttributes { get; } = new List<ConnectionAttributes>();

        public void AddKnownAttributes(ConnectionAttributes attributes)
        {
            KnownAttributes.Add(attributes);
        }

        public bool TryGetConnection(ConnectionAttributes attributes, out ServerProcessConnection conn)
        {
            return (conn = ConnectionProvider.GetConnection(attributes, false)) != null;
        }

        // The device's connection, made on first use; SendRequest starts its server.
        public ServerProcessConnection GetConnection(ConnectionAttributes attributes, bool launch)
        {
            return ConnectionProvider.GetConnection(attributes, true);
        }
    }

    public class CachedConnectionProvider : IDisposable
    {
        readonly MacConnectionCreator creator;
        readonly Dictionary<ConnectionAttributes, ServerProcessConnection> connections = new();

        public CachedConnectionProvider(MacConnectionCreator creator)
        {
            this.creator = creator;
        }

        internal ServerProcessConnection GetConnection(ConnectionAttributes attributes, bool create)
        {
            ServerProcessConnection conn;
            if (!connections.TryGetValue(attributes, out conn) && create)
                connections[attributes] = conn = creator.CreateConnection(attributes);
            return conn;
        }

        public void Dispose()
        {
            foreach (var conn in connections.Values)
                conn.Kill();
        }
    }

    // Talks to one design server over its standard input and output, a line of JSON each way.
    public class ServerProcessConnection
    {
        readonly ProcessStartInfo startInfo;
        Process process;

        internal ServerProcessConnection(ProcessStartInfo startInfo)
        {
            this.startInfo = startInfo;
        }

        bool IsRunning => process != null && !process.HasExited;

        void Start()
        {
            process = Process.Start(startInfo);
        }

        public CommandResponse SendRequest(CommandRequest request, bool throwIfNotRunning)
        {
            if (!IsRunning) {
                if (throwIfNotRunning)
                    throw new InvalidSessionException();
                Start();
            }
            process.StandardInput.WriteLine(JsonSerializer.Serialize(request, BinaryMessageFormatter.Options));
            return JsonSerializer.Deserialize<CommandResponse>(process.StandardOutput.ReadLine(), BinaryMessageFormatter.Options);
        }

        public void Recycle()
        {
            if (IsRunning) {
                Kill();
                Start();
            }
        }

        public void Kill()
        {
            if (IsRunning) {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    public class InvalidSessionException : Exception { }

    // A real renderer raises these; nothing here does.
    public class PartialReloadFailedException : Exception { }
    public class CouldNotInitializeRendererException : Exception { }

    public class DesignerRemoteException : Exception
    {
        public Exception ProxiedException { get; }
    }
}

namespace MonoTouch.Design.Client.Mac
{
    public class IPhoneDesignerServiceMac : IPhoneDesignerService { }

    public class MacConnectionCreator
    {
        readonly string serverAppPath;
        readonly string arguments;

        public MacConnectionCreator(string serverAppPath, string arguments)
        {
            this.serverAppPath = serverAppPath;
            this.arguments = arguments;
        }

        // Starts the server with the device's name first, then the extra arguments, if any.
        internal ServerProcessConnection CreateConnection(ConnectionAttributes attributes)
        {
            var args = String.Format("\"{0}\" {1}", attributes.Device, arguments);
            return new ServerProcessConnection(new ProcessStartInfo(serverAppPath, args) { RedirectStandardInput = true, RedirectStandardOutput = true });
        }
    }
}
