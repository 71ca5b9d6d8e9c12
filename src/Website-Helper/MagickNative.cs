using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace WebsiteHelper
{
    /// <summary>
    /// Magick.NET's native library for Linux carries its own GLib and fontconfig, which Mono's libgdiplus loads from the system too.
    /// Mono opens native libraries into the global namespace, where the two copies clash (an abort when the library starts, or lost fonts).
    /// Opened first bound to itself (RTLD_DEEPBIND), the library keeps to its own copies.
    /// </summary>
    static class MagickNative
    {
        private const int RTLD_LAZY = 0x1, RTLD_DEEPBIND = 0x8;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [ModuleInitializer]
        internal static void Load()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            string architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            dlopen(Path.Combine(Path.GetDirectoryName(typeof(MagickNative).Assembly.Location), $"libMagick.Native-Q8-{architecture}.dll.so"), RTLD_LAZY | RTLD_DEEPBIND);
        }
    }
}
