/*
 * Gives the 16-byte native exception_ptr block copy and destroy helpers, each forwarding raw
 * pointers to Module1, so the struct itself reads and writes nothing.
 */
namespace std {
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Xml.Serialization;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Win32;

#pragma warning disable 0102, 0103, 0114, 0162, 0219, 0414, 1570, 1591

[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Ansi)][NativeCppClass]
internal unsafe struct exception_ptr
{
    internal long raw;   // Offset:0, SizeConst:0

    public static unsafe void CopyFrom([In][Out] exception_ptr* @this, exception_ptr* _Right)
    {
        Module1.__std_exception_copy(@this, _Right);
    }

    public static unsafe void Destroy([In][Out] exception_ptr* @this)
    {
        Module1.__std_exception_destroy(@this);
    }
} // exception_ptr

#pragma warning restore 0102, 0103, 0114, 0162, 0219, 0414, 1570, 1591
}
