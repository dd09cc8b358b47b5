/*
 * Loads a native hosting library next to the assembly, starts AppKit, and serves binary-framed
 * requests from one client on a loopback TCP port that the operating system picks and that is
 * printed to standard output. BeginListening accepts a single socket and loops read,
 * HandleMessage, write until an exception ends it, then terminates the application. HandleMessage
 * unwraps SshRequest to get connection attributes and calls TryInitialize so the designer service
 * matches the requested Xcode. It answers initialize, attribute and conversion requests itself and
 * forwards the rest to a design server connection. TryInitialize rebuilds the shared
 * IPhoneDesignerService.Instance and records it in CurrentXcode whenever the Xcode root changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

using AppKit;
using Foundation;

using MonoTouch.Design;
using MonoTouch.Design.Client;
using MonoTouch.Design.Client.Mac;
using MonoTouch.Hosting;

using ObjCRuntime;

namespace CSProxyHost
{
    class MainClass
    {
        /// <summary>
        /// One formatter reads every request and writes every response on the single connection.
        /// </summary>
        static readonly BinaryMessageFormatter Formatter = new BinaryMessageFormatter();

        /// <summary>
        /// Stays null until the first successful rebuild in TryInitialize; later messages are
        /// compared against it to decide whether the service must be replaced.
        /// </summary>
        static XcodeInfo CurrentXcode = null;

        public static int Main(string[] args)
        {
            // No byte order mark is emitted, so the port line read from standard output starts
            // cleanly; the second false makes invalid bytes get replaced rather than throw.
            Console.InputEncoding = new UTF8Encoding(false, false);
            Console.OutputEncoding = new UTF8Encoding(false, false);

            Console.WriteLine("Initializing CSProxyHost");

            string HostingPath = Path.Combine(Path.GetDirectoryName(typeof(MainClass).Assembly.Location), "libmthosting.dylib");
            // A zero handle means the load failed; dlerror supplies the reason and Main exits with
            // code 1.
            var handle = Dlfcn.dlopen(HostingPath, 0);
            if (handle == IntPtr.Zero)
            {
                Console.WriteLine("Critical Failure - could not load {0}.", HostingPath);
                Console.WriteLine("Load failure reason: {0}", Dlfcn.dlerror());
                return 1;
            }

            // avoids a costly assembly scan during registration
            NSApplication.IgnoreMissingAssembliesDuringRegistration = true;
            // Must run before SharedApplication is used further down.
            NSApplication.Init();

            try
            {
                // Bind to a port
                var listener = new TcpListener(IPAddress.Loopback, 0);
                // Port 0 asks the operating system for any free port, and binding to loopback
                // accepts local connections only.
                listener.Start();

                // Tell the world where we bound.
                Console.WriteLine("CSProxyHost Port: {0}", ((IPEndPoint)listener.LocalEndpoint).Port);

                // Being async void, this returns at its first await, so Main goes on to Run; its
                // exceptions are handled inside it, and listener errors before that point give
                // exit code 2.
                BeginListening(listener);
            } catch(Exception e) {
                Console.WriteLine("Critical Failure - could not load initialize a socket listener.");
                Console.WriteLine(e);
                return 2;
            }

            // Blocks on the main run loop until BeginListening's finally block calls Terminate.
            NSApplication.SharedApplication.Run();

            return 0;
        }

        /// <summary>
        /// Accepts exactly one client and never calls accept again; once the loop ends, the finally
        /// block always terminates the application.
        /// </summary>
        static async void BeginListening(TcpListener listener)
        {
            try {
                var clientSocket = await listener.AcceptSocketAsync();
                using (var stream = new RobustifiedStream(new NetworkStream(clientSocket, true))) {
                    while (true) {
                        // Requests are handled strictly in order: the next one is not read until
                        // the previous response has been written.
                        var message = await Formatter.DeserializeAsync<CommandRequest>(stream);
                        var response = HandleMessage(message);
                        await Formatter.SerializeAsync(response, stream);
                    }
                }
            } catch (Exception e) {
                Console.WriteLine ("Unexpected exception while inside the message loop, terminating.{0}{1}", Environment.NewLine, e.ToString ());
                // Disposes native libraries before the application is terminated in the finally
                // block.
                Library64.DisposeAll();
                listener.Stop();
            } finally {
                NSApplication.SharedApplication.Terminate(NSApplication.SharedApplication);
            }
        }

        static CommandResponse HandleMessage(CommandRequest message)
        {
            CommandResponse response;

            ConnectionAttributes attributes = null;

            // An SshRequest wraps the real request; unwrapping it lets the type checks below see
            // the inner request, while attributes stay null for unwrapped messages.
            if (message is SshRequest)
            {
                attributes = ((SshRequest)message).Attributes;
                message = ((SshRequest)message).Request;
            }

            Console.WriteLine("I got the message {0} with attrs: {1}", message, attributes);

            ErrorResponse errResponse;
            // Runs before every request, so any message naming a different Xcode root replaces the
            // service before it is handled.
            if (!TryInitialize(message, attributes, out errResponse)) {
                return errResponse;
            }
            // Answered only after TryInitialize, so the reply means the service for that Xcode has
            // been built.
            if (message is InitializeRequest)
            {
                return new InitializeResponse();
            }

            if (message is FetchConnectionAttributesRequest)
            {
                return new FetchConnectionAttributesResponse
                {
                    Payload = IPhoneDesignerService.Instance.KnownAttributes.ToArray()
                };
            }

            if (message is ConvertDocumentRequest)
            {
                var req = (ConvertDocumentRequest)message;
                // The format string must resolve to a concrete FileFormat subclass; Activator then
                // needs a public parameterless constructor.
                var fmtType = Type.GetType(req.Format);
                if (fmtType == null || fmtType.IsAbstract || !typeof(FileFormat).IsAssignableFrom(fmtType))
                    throw new ArgumentException(String.Format("'{0}' is not a known document format.", req.Format));
                var fmt = (FileFormat)Activator.CreateInstance(fmtType);
                // Reads the Xcode root from this request's attributes rather than from
                // CurrentXcode.
                var config = new XcodeInfo (attributes.XcodeAppRoot);

                var xml = fmt.TryConvert (config.DeveloperRoot, config.IBToolPath, req.Xml);

                return new ConvertDocumentResponse
                {
                    Payload = xml
                };
            }

            try {
                if (message is RecycleRequest) {
                    Console.WriteLine ("Recycling: {0}", attributes);
                    ServerProcessConnection conn;
                    // Recycle and Kill act only on an existing connection; when none exists a
                    // success response is still returned.
                    if (IPhoneDesignerService.Instance.TryGetConnection (attributes, out conn)) {
                        conn.Recycle ();
                    }
                    response = new RecycleResponse ();
                } else if (message is KillRequest) {
                    Console.WriteLine ("Killing: {0}", attributes);
                    ServerProcessConnection conn;
                    if (IPhoneDesignerService.Instance.TryGetConnection (attributes, out conn)) {
                        conn.Kill ();
                    }
                    response = new KillResponse ();
                } else {
                    // The CreateSessionRequest is the only request we should launch the
                    // iphone simulator when it's missing
                    bool throwIfNotRunning = !(message is CreateSessionRequest);

                    Console.WriteLine ("Propagating {0} with throwIfNotRunning={1}", message, throwIfNotRunning);
                    var conn = IPhoneDesignerService.Instance.GetConnection (attributes, false);
                    response = conn.SendRequest (message, throwIfNotRunning);
                }
            } catch (InvalidSessionException) {
                response = new InvalidSessionErrorResponse ();
            } catch (PartialReloadFailedException) {
                response = new PartialReloadFailedErrorResponse ();
            } catch (CouldNotInitializeRendererException e) {
                LoggingService.LogError ("Could not initialize renderer", e);
                response = new CouldNotInitializeRendererResponse ();
            } catch (DesignerRemoteException e) {
                response = new ExceptionErrorResponse (e.ProxiedException);
            } catch (Exception e) {
                response = new ExceptionErrorResponse (e);
            }

            return response;
        }

        /// <summary>
        /// Returns false only when XcodeInfo cannot be built from the path; an empty path returns
        /// true with a null error and leaves the current service in place.
        /// </summary>
        static bool TryInitialize(CommandRequest msg, ConnectionAttributes attrs, out ErrorResponse err)
        {
            string xcode;
            if (msg is InitializeRequest) {
                xcode = ((InitializeRequest)msg).XcodePath;
            } else {
                xcode = attrs?.XcodeAppRoot;
            }

            // NOTE: initialize needs the xcode path
            if (String.IsNullOrEmpty(xcode)) {
                LoggingService.LogError ("A message with no XcodePath was received: {0}", msg.GetType().Name);
                err = null;
                return true;
            }

            XcodeInfo xc;
            try {
                xc = new XcodeInfo (xcode);
            } catch {
                LoggingService.LogError ("Could not create an XcodeInfo for {0}", xcode);
                err = new InvalidXcodeErrorResponse(xcode);
                return false;
            }

            // XcodeInfo compares by value, so a message naming the current Xcode keeps the
            // service and its design servers.
            if (CurrentXcode == xc) {
                err = null;
                return true;
            }

            LoggingService.LogInfo ("Changing from {0} -> {1}", CurrentXcode == null ? "<null>" : CurrentXcode.AppRoot, xc.AppRoot);

            // The old service and libraries are released before the replacement is created.
            IPhoneDesignerService.Dispose ();
            Library64.DisposeAll ();

            var hostpath = Path.GetDirectoryName (typeof(MainClass).Assembly.Location);
            // Connections are cached and created by launching MonoTouchDesignServer.app from the
            // assembly's folder.
            IPhoneDesignerService.Instance = new IPhoneDesignerServiceMac {
                ConnectionProvider = new CachedConnectionProvider (
                        new MacConnectionCreator (
                            Path.Combine (hostpath, "MonoTouchDesignServer.app"),
                            null
                        )
                    )
            };

            // These device targets become the attributes returned for
            // FetchConnectionAttributesRequest.
            foreach (var d in DeviceConfig.EnumerateTargets (xc)) {
                IPhoneDesignerService.Instance.AddKnownAttributes (d.ToConnectionAttributes());
            }

            // Recorded only after the rebuild succeeds, so if enumeration throws, the next message
            // with this Xcode repeats the whole rebuild.
            CurrentXcode = xc;
            LoggingService.LogInfo ("Initialized with {0}", xc.AppRoot);
            err = null;
            return true;
        }
    }
}
