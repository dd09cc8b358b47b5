// Stand-in for the macOS Cocoa bindings and the native hosting library (a host, not rebuilt here):
// no macOS loader, so dlopen only looks for the library; Run blocks until Terminate exits.
using System;
using System.IO;
using System.Threading;

namespace Foundation
{
    public class NSObject
    {
    }
}

namespace AppKit
{
    public class NSApplication : Foundation.NSObject
    {
        public static bool IgnoreMissingAssembliesDuringRegistration;

        public static NSApplication SharedApplication { get; private set; }

        public static void Init()
        {
            SharedApplication = new NSApplication();
        }

        public void Run()
        {
            Thread.Sleep(Timeout.Infinite);
        }

        public void Terminate(Foundation.NSObject sender)
        {
            Environment.Exit(0);
        }
    }
}

namespace ObjCRuntime
{
    public static class Dlfcn
    {
        static string error;

        public static IntPtr dlopen(string path, int mode)
        {
            error = File.Exists(path) ? null : String.Format("{0}: no such file", path);
            return error == null ? new IntPtr(1) : IntPtr.Zero;
        }

        public static string dlerror()
        {
            return error;
        }
    }
}

namespace MonoTouch.Hosting
{
    public static class Library64
    {
        public static void DisposeAll()
        {
            // Nothing in this program loads a native library, so there is nothing to release.
        }
    }
}
