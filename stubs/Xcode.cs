using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MonoTouch.Design
{
    // A record, so two XcodeInfos for the same AppRoot are ==.
    public record XcodeInfo
    {
        public XcodeInfo(string appRoot)
        {
            AppRoot = appRoot;
            DeveloperRoot = Path.Combine(appRoot, "Contents", "Developer");
            IBToolPath = Path.Combine(DeveloperRoot, "usr", "bin", "ibtool");
            if (!Directory.Exists(DeveloperRoot))
                throw new DirectoryNotFoundException(DeveloperRoot);
        }

        public string AppRoot { get; }
        public string DeveloperRoot { get; }
        public string IBToolPath { get; }
    }

    public class DeviceConfig
    {
        readonly ConnectionAttributes attributes;

        DeviceConfig(ConnectionAttributes attributes)
        {
            this.attributes = attributes;
        }

        public static IEnumerable<DeviceConfig> EnumerateTargets(XcodeInfo xcode)
        {
            var types = Path.Combine(xcode.DeveloperRoot, "Platforms/iPhoneSimulator.platform/Developer/Library/CoreSimulator/Profiles/DeviceTypes");
            if (!Directory.Exists(types))
                return Enumerable.Empty<DeviceConfig>();
            return Directory.GetDirectories(types, "*.simdevicetype").Select(d => new DeviceConfig(new ConnectionAttributes { XcodeAppRoot = xcode.AppRoot, Device = Path.GetFileNameWithoutExtension(d) }));
        }

        public ConnectionAttributes ToConnectionAttributes()
        {
            return attributes with { };
        }
    }

    public abstract class FileFormat
    {
        protected abstract string Extension { get; }

        // Returns the document as ibtool upgraded it, or null when ibtool fails.
        public string TryConvert(string developerRoot, string ibtoolPath, string xml)
        {
            var name = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var input = name + Extension;
            var output = name + ".out" + Extension;
            try {
                File.WriteAllText(input, xml);
                var info = new ProcessStartInfo(ibtoolPath) { ArgumentList = { "--upgrade", input, "--write", output } };
                info.Environment["DEVELOPER_DIR"] = developerRoot;
                using (var ibtool = Process.Start(info)) {
                    ibtool.WaitForExit();
                    return ibtool.ExitCode == 0 ? File.ReadAllText(output) : null;
                }
            } finally {
                File.Delete(input);
                File.Delete(output);
            }
        }
    }

    public class XibFormat : FileFormat
    {
        protected override string Extension => ".xib";
    }

    public class StoryboardFormat : FileFormat
    {
        protected override string Extension => ".storyboard";
    }
}
