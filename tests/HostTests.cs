/*
 * Integration tests that start the built CSProxyHost.dll under dotnet as a child process and read
 * its standard output until it announces a port. They then connect over loopback TCP and exchange
 * length-prefixed JSON frames through BinaryMessageFormatter. A request sent with
 * ConnectionAttributes is wrapped in an SshRequest, and one sent without them goes bare. The tests
 * cover a failed start, Initialize and device listing, ibtool conversion, and the create, forward,
 * recycle and kill cycle of a design server session, all against the Xcode.app bundle under stubs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

using MonoTouch.Design;

using Xunit;

namespace CSProxyHost.Tests
{
    public class HostTests
    {
        static readonly BinaryMessageFormatter Formatter = new BinaryMessageFormatter();
        /// <summary>
        /// From a build folder such as tests/bin/Debug/&lt;framework&gt;/, going up four levels
        /// reaches the folder that holds both tests and stubs.
        /// </summary>
        static readonly string Xcode = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Xcode.app"));

        // Starts the built CSProxyHost.dll as the IDE does and talks to it over loopback.
        sealed class Client : IDisposable
        {
            public readonly Process Host = Start(AppContext.BaseDirectory);
            readonly Stream stream;

            public Client()
            {
                string line;
                // Skips any earlier output lines. A line such as "CSProxyHost Port: 50123" ends
                // the loop, and the split below yields "50123".
                while (!(line = Host.StandardOutput.ReadLine()).StartsWith("CSProxyHost Port: ")) { }
                stream = new RobustifiedStream(new TcpClient("127.0.0.1", int.Parse(line.Split(": ")[1])).GetStream());
            }

            public async Task<CommandResponse> Send(CommandRequest request, ConnectionAttributes attributes = null)
            {
                // SerializeAsync writes every request as the CommandRequest base type, so the
                // frame carries the type tag and SshRequest arrives as itself.
                await Formatter.SerializeAsync(attributes == null ? request : new SshRequest { Attributes = attributes, Request = request }, stream);
                return await Formatter.DeserializeAsync<CommandResponse>(stream);
            }

            public void Dispose()
            {
                // Closing the connection is what ends the host, as the Initialize test checks
                // through the exit code, so WaitForExit must come after it.
                stream.Dispose();
                Host.WaitForExit();
            }
        }

        static Process Start(string folder)
        {
            // Standard output is redirected so the constructor can read the port line and the
            // failure test can read the error text.
            return Process.Start(new ProcessStartInfo("dotnet", Path.Combine(folder, "CSProxyHost.dll")) { RedirectStandardOutput = true });
        }

        [Fact]
        public void WithoutTheHostingLibraryStartFails()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Only top-level files are copied, so the copy holds everything in the build folder
            // except the hosting library.
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !f.EndsWith("libmthosting.dylib")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var host = Start(folder);
            // ReadToEnd returns only once the host closes its output, so it runs before
            // WaitForExit.
            Assert.Contains("Critical Failure - could not load", host.StandardOutput.ReadToEnd());
            host.WaitForExit();
            Assert.Equal(1, host.ExitCode);
        }

        [Fact]
        public async Task InitializeListsDevicesAndClosingEndsTheHost()
        {
            using var client = new Client();
            var invalid = Assert.IsType<InvalidXcodeErrorResponse>(await client.Send(new InitializeRequest { XcodePath = "/no/Xcode.app" }));
            Assert.Equal("/no/Xcode.app", invalid.XcodePath);
            Assert.IsType<InitializeResponse>(await client.Send(new InitializeRequest { XcodePath = Xcode }));

            var devices = Assert.IsType<FetchConnectionAttributesResponse>(await client.Send(new FetchConnectionAttributesRequest())).Payload;
            // The names are sorted before comparing, so the order in which the host lists devices
            // does not matter.
            Assert.Equal(new[] { "iPad Air", "iPhone 6" }, devices.Select(d => d.Device).OrderBy(d => d));
            Assert.All(devices, d => Assert.Equal(Xcode, d.XcodeAppRoot));
            // The using declaration disposes the client a second time at the end, but ExitCode
            // needs the process to have exited now.
            client.Dispose();
            Assert.Equal(0, client.Host.ExitCode);
        }

        [Fact]
        public async Task ConvertRunsTheXcodesIbtool()
        {
            using var client = new Client();
            // Only XcodeAppRoot is set and Device is left null, so this conversion names no
            // device.
            var attributes = new ConnectionAttributes { XcodeAppRoot = Xcode };
            var request = new ConvertDocumentRequest { Format = typeof(StoryboardFormat).AssemblyQualifiedName, Xml = "<document toolsVersion=\"1\"/>" };
            var converted = Assert.IsType<ConvertDocumentResponse>(await client.Send(request, attributes));
            // The ibtool inside the stubs Xcode.app is expected to rewrite toolsVersion as shown.
            // Trim drops whitespace such as a trailing newline.
            Assert.Equal("<document toolsVersion=\"StandInXcode-1.0\"/>", converted.Payload.Trim());

            // A Format that names no FileFormat ends the host.
            request.Format = typeof(string).AssemblyQualifiedName;
            // EndOfStreamException from ReadExactlyAsync and a reset socket both derive from
            // IOException, so ThrowsAnyAsync accepts either.
            await Assert.ThrowsAnyAsync<IOException>(() => client.Send(request, attributes));
        }

        [Fact]
        public async Task DesignServerSessionIsCreatedForwardedRecycledAndKilled()
        {
            using var client = new Client();
            await client.Send(new InitializeRequest { XcodePath = Xcode });
            var device = ((FetchConnectionAttributesResponse)await client.Send(new FetchConnectionAttributesRequest())).Payload[0];

            // Assert.IsType matches the exact type, so the plain CommandResponse checks below
            // would fail on any ErrorResponse subclass. Until CreateSessionRequest, a forwarded
            // command gets InvalidSessionErrorResponse.
            Assert.IsType<InvalidSessionErrorResponse>(await client.Send(new CommandRequest(), device));
            Assert.IsType<CommandResponse>(await client.Send(new CreateSessionRequest(), device));
            Assert.IsType<CommandResponse>(await client.Send(new CommandRequest(), device));
            Assert.IsType<RecycleResponse>(await client.Send(new RecycleRequest(), device));
            Assert.IsType<CommandResponse>(await client.Send(new CommandRequest(), device));
            Assert.IsType<KillResponse>(await client.Send(new KillRequest(), device));
            Assert.IsType<InvalidSessionErrorResponse>(await client.Send(new CommandRequest(), device));
            // Without attributes the request is sent bare rather than in an SshRequest, and the
            // host answers with an exception response.
            Assert.IsType<ExceptionErrorResponse>(await client.Send(new CreateSessionRequest()));
        }
    }
}
