// Stand-ins for static members that net48 lacks and Polyfill does not provide: double.IsFinite
// and FileAttributes.None, as C# extension members so the callers keep their modern form.
namespace System;

using System.IO;

internal static class FrameworkExtensions
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(FileAttributes)
    {
        public static FileAttributes None => 0;
    }
}
