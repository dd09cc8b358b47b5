using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;

namespace MonoTouch.Design
{
    public class BinaryMessageFormatter
    {
        // Tags each message with its type name, so it arrives as the type that was sent.
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { AddSubclasses } }
        };

        static void AddSubclasses(JsonTypeInfo info)
        {
            if (info.Type != typeof(CommandRequest) && info.Type != typeof(CommandResponse))
                return;
            info.PolymorphismOptions = new JsonPolymorphismOptions();
            foreach (var type in info.Type.Assembly.GetTypes().Where(t => t.IsSubclassOf(info.Type)))
                info.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(type, type.Name));
        }

        // A frame is the length of the body as 4 bytes, then the body.
        public async Task SerializeAsync(object message, Stream stream)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(message, message is CommandRequest ? typeof(CommandRequest) : typeof(CommandResponse), Options);
            await stream.WriteAsync(BitConverter.GetBytes(body.Length));
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }

        public async Task<T> DeserializeAsync<T>(Stream stream)
        {
            var length = new byte[4];
            await stream.ReadExactlyAsync(length);
            var body = new byte[BitConverter.ToInt32(length)];
            await stream.ReadExactlyAsync(body);
            return JsonSerializer.Deserialize<T>(body, Options);
        }
    }

    // Reads return the whole count asked for, or throw EndOfStreamException once the peer has closed.
    public class RobustifiedStream : Stream
    {
        readonly Stream inner;

        public RobustifiedStream(Stream inner)
        {
            this.inner = inner;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            for (int done = 0; done < count;) {
                int read = inner.Read(buffer, offset + done, count - done);
                if (read == 0)
                    throw new EndOfStreamException();
                done += read;
            }
            return count;
        }

        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override void Flush() => inner.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public static class LoggingService
    {
        public static void LogInfo(string format, params object[] args) => Console.Error.WriteLine("INFO: " + format, args);
        public static void LogError(string format, params object[] args) => Console.Error.WriteLine("ERROR: " + format, args);
        public static void LogError(string message, Exception e) => Console.Error.WriteLine("ERROR: {0}{1}{2}", message, Environment.NewLine, e);
    }
}
