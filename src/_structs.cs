/*
 * Declares opaque fixed-size value types that stand for native blocks, plus State, the block
 * behind each checksum set. Most types name only their first field, raw, and let StructLayout Size
 * fix the full byte count, so sizeof and pointer arithmetic see the whole block while managed code
 * can read only its leading bytes. Nested types are declarations only and add nothing to their
 * outer type's size. State is the one type here with behavior: it is allocated through
 * Module1.@new with sizeof(State), holds a GCHandle to the item list, and is released by
 * ChecksumData.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using FileChecksum;

/// <summary>
/// The long covers bytes 0 to 7 of the 36; bytes 8 to 35 have no field and can be reached only
/// through a pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 36, CharSet = CharSet.Unicode)]
[UnsafeValueType]
[NativeCppClass]
unsafe struct NativeRecord36
{
  internal	long	raw;	// Offset:0, SizeConst:0
} // NativeRecord36

[StructLayout(LayoutKind.Sequential, Size = 40, CharSet = CharSet.Unicode)]
[NativeCppClass]
[UnsafeValueType]
unsafe struct NativeRecord40
{
  internal	long	raw;	// Offset:0, SizeConst:0
} // NativeRecord40

[StructLayout(LayoutKind.Sequential, Size = 42, CharSet = CharSet.Unicode)]
[UnsafeValueType]
[NativeCppClass]
unsafe struct NativeRecord42
{
  internal	long	raw;	// Offset:0, SizeConst:0
} // NativeRecord42

/// <summary>
/// CharSet affects only string and char fields when marshaling, and this struct has none, so Ansi
/// here and Unicode in some neighbours give the same layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 43, CharSet = CharSet.Ansi)]
[NativeCppClass]
[UnsafeValueType]
unsafe struct NativeRecord43
{
  internal	long	raw;	// Offset:0, SizeConst:0
} // NativeRecord43

[StructLayout(LayoutKind.Sequential, Size = 47, CharSet = CharSet.Ansi)]
[UnsafeValueType]
[NativeCppClass]
unsafe struct NativeRecord47
{
  internal	long	raw;	// Offset:0, SizeConst:0
} // NativeRecord47

[StructLayout(LayoutKind.Sequential, Size = 59, CharSet = CharSet.Unicode)]
[NativeCppClass]
[UnsafeValueType]
unsafe struct NativeRecord59
{
  internal	long	raw;	// Offset:0, SizeConst:0
} // NativeRecord59

/// <summary>
/// The field here is an int, so only bytes 0 to 3 of the 20 are named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20, CharSet = CharSet.Ansi)]
[NativeCppClass]
unsafe struct NativeRecord20
{
  internal int  raw;    // Offset: 0, SizeConst: 0
} // NativeRecord20

[StructLayout(LayoutKind.Sequential, Size = 28, CharSet = CharSet.Ansi)]
[NativeCppClass]
unsafe struct NativeRecord28
{
  internal int  raw;    // Offset: 0, SizeConst: 0
} // NativeRecord28

[StructLayout(LayoutKind.Sequential, Size = 12, CharSet = CharSet.Ansi)]
[NativeCppClass]
unsafe struct NativeRecord12
{
  internal int  raw;    // Offset: 0, SizeConst: 0
} // NativeRecord12

/// <summary>
/// NativeRecord24A through NativeRecord24F share size and shape but are distinct types, so a
/// pointer to one does not convert to another without a cast.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24, CharSet = CharSet.Ansi)]
[NativeCppClass]
unsafe struct NativeRecord24A
{
  internal long raw;  // Offset: 0, SizeConst: 0
} // NativeRecord24A

/// <summary>
/// sizeof(CHashMD5) is 104, and a local of this type reserves all 104 bytes even though raw spans
/// only the first 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=104, CharSet=CharSet.Ansi)][NativeCppClass][UnsafeValueType]
unsafe struct CHashMD5
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=64, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct EHExceptionRecord
{
    internal long raw;   // Offset:0, SizeConst:0

    /// <summary>
    /// Declaring EHParameters inside EHExceptionRecord only scopes its name; an EHExceptionRecord
    /// holds no EHParameters field and stays 64 bytes.
    /// </summary>
    [CLSCompliant(false)][StructLayout(LayoutKind.Sequential, Size=32, CharSet=CharSet.Ansi)][NativeCppClass]
    public unsafe struct EHParameters
    {
        internal long raw;   // Offset:0, SizeConst:0
    } // EHParameters
}

/// <summary>
/// Here the int fills all 4 bytes, so unlike the larger blocks nothing lies beyond raw.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct HDC__
{
  internal		int	raw;	// Offset:0, SizeConst:0
} // HDC__

[StructLayout(LayoutKind.Sequential, Size = 4, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct HINSTANCE__
{
  internal		int	raw;	// Offset:0, SizeConst:0
} // HINSTANCE__

[StructLayout(LayoutKind.Sequential, Size = 4, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct HRSRC__
{
  internal		int	raw;	// Offset:0, SizeConst:0
} // HRSRC__

[StructLayout(LayoutKind.Sequential, Size = 4, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct HWND__
{
  internal		int	raw;	// Offset:0, SizeConst:0
} // HWND__

/// <summary>
/// Eight bytes, the width of one long, so the field spans the whole struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8, CharSet = CharSet.Unicode)][NativeCppClass]
unsafe struct IBindCtx
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // IBindCtx

[StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct ICLRRuntimeHost
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct ICorRuntimeHost
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size = 8, CharSet = CharSet.Unicode)][NativeCppClass]
unsafe struct IShellItem
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // IShellItem

[StructLayout(LayoutKind.Sequential, Size = 8, CharSet = CharSet.Unicode)][NativeCppClass]
unsafe struct IShellLibrary
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // IShellLibrary

[StructLayout(LayoutKind.Sequential, Size = 8, CharSet = CharSet.Unicode)][NativeCppClass]
unsafe struct IUnknown
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // IUnknown

[StructLayout(LayoutKind.Sequential, Size = 24, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord24F
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // NativeRecord24F

[StructLayout(LayoutKind.Sequential, Size = 24, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord24B
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // NativeRecord24B

[StructLayout(LayoutKind.Sequential, Size = 24, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord24C
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // NativeRecord24C

[StructLayout(LayoutKind.Sequential, Size = 24, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord24D
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // NativeRecord24D

[StructLayout(LayoutKind.Sequential, Size = 24, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord24E
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // NativeRecord24E

/// <summary>
/// Copying a value of this type copies all 408 bytes, not just raw, because assignment copies the
/// struct's full declared size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=408, CharSet=CharSet.Unicode)][NativeCppClass][UnsafeValueType]
unsafe struct ODirectoryParserA
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=48, CharSet=CharSet.Unicode)][NativeCppClass]
unsafe struct ODirectoryParserExA
{
    internal long raw;   // Offset:0, SizeConst:0

    /// <summary>
    /// stcSubParser is declared separately in ODirectoryParserExA and ODirectoryParserExW; the two
    /// have the same size but are different types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Unicode)][NativeCppClass]
    internal unsafe struct stcSubParser
    {
        internal long raw;   // Offset:0, SizeConst:0
    } // stcSubParser
}

[StructLayout(LayoutKind.Sequential, Size=48, CharSet=CharSet.Unicode)][NativeCppClass]
unsafe struct ODirectoryParserExW
{
    internal long raw;   // Offset:0, SizeConst:0

    [StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Unicode)][NativeCppClass]
    internal unsafe struct stcSubParser
    {
        internal long raw;   // Offset:0, SizeConst:0
    } // stcSubParser
}

[StructLayout(LayoutKind.Sequential, Size=48, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord48A
{
    internal long raw;   // Offset:0, SizeConst:0
}

/// <summary>
/// At 680 bytes this block is larger than the 408-byte ODirectoryParserA.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=680, CharSet=CharSet.Unicode)][NativeCppClass][UnsafeValueType]
unsafe struct ODirectoryParserW
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord8B
{
    internal long raw;   // Offset:0, SizeConst:0

    /// <summary>
    /// The nested _stcStringData is 8 bytes like its outer type, but its int names only the first
    /// 4.
    /// </summary>
    [CLSCompliant(false)][StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
    public unsafe struct _stcStringData
    {
        internal int raw;    // Offset:0, SizeConst:0
    } // _stcStringData
}

[StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord8A
{
    internal long raw;   // Offset:0, SizeConst:0

    [StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass][CLSCompliant(false)]
    public unsafe struct _stcStringData
    {
        internal int raw;    // Offset:0, SizeConst:0
    } // _stcStringData
}

[StructLayout(LayoutKind.Sequential, Size = 8, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct NativeRecord8C
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // NativeRecord8C

/// <summary>
/// The four nested unions use explicit layout, so each union's raw sits at offset 0 and spans its
/// full 4 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Unicode)][NativeCppClass][UnsafeValueType]
unsafe struct _EVENT_DATA_DESCRIPTOR
{
    internal long raw;   // Offset:0, SizeConst:0

    [StructLayout(LayoutKind.Explicit, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
    internal unsafe struct EventDataUnionA
    {
        [FieldOffset(0)] internal int raw;     // Offset:0, SizeConst:0

        /// <summary>
        /// The short covers bytes 0 and 1; Size pads this part to 4 bytes, the same as the union
        /// that declares it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
        internal unsafe struct EventDataPartA
        {
            internal short raw;  // Offset:0, SizeConst:0
        } // EventDataPartA
    } // EventDataUnionA

    [StructLayout(LayoutKind.Explicit, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
    internal unsafe struct EventDataUnionB
    {
        [FieldOffset(0)] internal int raw;     // Offset:0, SizeConst:0

        [StructLayout(LayoutKind.Sequential, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
        internal unsafe struct EventDataPartB
        {
            internal short raw;  // Offset:0, SizeConst:0
        } // EventDataPartB
    } // EventDataUnionB

    [StructLayout(LayoutKind.Explicit, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
    internal unsafe struct EventDataUnionC
    {
        [FieldOffset(0)] internal int raw;     // Offset:0, SizeConst:0

        [StructLayout(LayoutKind.Sequential, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
        internal unsafe struct EventDataPartC
        {
            internal short raw;  // Offset:0, SizeConst:0
        } // EventDataPartC
    } // EventDataUnionC

    [StructLayout(LayoutKind.Explicit, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
    internal unsafe struct EventDataUnionD
    {
        [FieldOffset(0)] internal int raw;     // Offset:0, SizeConst:0

        [StructLayout(LayoutKind.Sequential, Size=4, CharSet=CharSet.Ansi)][NativeCppClass]
        internal unsafe struct EventDataPartD
        {
            internal short raw;  // Offset:0, SizeConst:0
        } // EventDataPartD
    } // EventDataUnionD
} // _EVENT_DATA_DESCRIPTOR

[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Ansi)][NativeCppClass][UnsafeValueType]
unsafe struct _EVENT_DESCRIPTOR
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct _EXCEPTION_POINTERS
{
    internal long raw;   // Offset:0, SizeConst:0
}

/// <summary>
/// Sixteen bytes with only a leading int named; code that needs the other 12 bytes must read them
/// through a pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Unicode)][NativeCppClass][UnsafeValueType]
unsafe struct _GUID
{
    internal int raw;    // Offset:0, SizeConst:0
} // _GUID

[StructLayout(LayoutKind.Sequential, Size=32, CharSet=CharSet.Unicode)][NativeCppClass]
unsafe struct _OVERLAPPED
{
    internal long raw;   // Offset:0, SizeConst:0

    /// <summary>
    /// OverlappedUnion is 8 bytes with raw at offset 0; its nested OverlappedDetail is a separate
    /// 8-byte type, not a field of the union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
    internal unsafe struct OverlappedUnion
    {
        [FieldOffset(0)] internal long raw;    // Offset:0, SizeConst:0

        [StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
        internal unsafe struct OverlappedDetail
        {
            internal int raw;    // Offset:0, SizeConst:0
        } // OverlappedDetail
    } // OverlappedUnion
}

[StructLayout(LayoutKind.Sequential, Size=24, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct _SECURITY_ATTRIBUTES
{
    internal long raw;   // Offset:0, SizeConst:0
} // _SECURITY_ATTRIBUTES

[StructLayout(LayoutKind.Sequential, Size=592, CharSet=CharSet.Unicode)][NativeCppClass][UnsafeValueType]
unsafe struct _WIN32_FIND_DATAW
{
    internal int raw;    // Offset:0, SizeConst:0
} // _WIN32_FIND_DATAW

/// <summary>
/// At 65,580 bytes a single local of this type uses that much stack, and copying it moves the full
/// block.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=65580, CharSet=CharSet.Ansi)][NativeCppClass][UnsafeValueType]
unsafe struct _WIN32_FIND_DATA_EXW
{
    internal int raw;    // Offset:0, SizeConst:0
} // _WIN32_FIND_DATA_EXW

[StructLayout(LayoutKind.Sequential, Size=72, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct _TP_CALLBACK_ENVIRON_V3
{
    internal long raw;   // Offset:0, SizeConst:0
} // _TP_CALLBACK_ENVIRON_V3

[StructLayout(LayoutKind.Sequential, Size = 16, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct __crt_locale_data_public
{
    internal long raw;   // Offset:0, SizeConst:0
} // __crt_locale_data_public

[StructLayout(LayoutKind.Sequential, Size = 16, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct __crt_locale_pointers
{
  internal		long	raw;	// Offset:0, SizeConst:0
} // __crt_locale_pointers

[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Ansi)][NativeCppClass][UnsafeValueType]
unsafe struct __s_GUID
{
    internal int raw;    // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct __std_exception_data
{
    internal long raw;   // Offset:0, SizeConst:0
}

[StructLayout(LayoutKind.Sequential, Size=8, CharSet=CharSet.Ansi)][NativeCppClass]
unsafe struct _iobuf
{
    internal long raw;   // Offset:0, SizeConst:0
} // _iobuf

/// <summary>
/// Eight bytes with an int field, so bytes 4 to 7 have no name.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8, CharSet = CharSet.Ansi)][NativeCppClass]
unsafe struct _ldiv_t
{
  internal		int	raw;	// Offset:0, SizeConst:0
} // _ldiv_t

/// <summary>
/// Unlike _ldiv_t, the named field here is a long, covering the first 8 of 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=16, CharSet=CharSet.Ansi)][NativeCppClass][UnsafeValueType]
unsafe struct _lldiv_t
{
    internal long raw;   // Offset:0, SizeConst:0
} // _lldiv_t

/// <summary>
/// The 96-byte native block behind a checksum set, reached by pointer only. Its records, the
/// ChecksumItem objects, are held by a GCHandle kept here as an IntPtr; Module1.DestroyState frees it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 96)]
unsafe struct State
{
  /// <summary>
  /// The list is held as a raw handle value because code takes State* pointers, and a struct with a
  /// managed reference field could not be pointed to; the handle fills the first IntPtr-sized bytes
  /// of the 96, and the code here uses none of the rest.
  /// </summary>
  internal IntPtr hItems;  // Offset:0, GCHandle of the List<ChecksumItem>

  /// <summary>
  /// hItems must come from the setter before any read; EndProcessing and LoadData assign Items
  /// right after Module1.@new, and every reader in Print-Data, Store-Data, Get-Items and
  /// Compare-Data relies on that order.
  /// </summary>
  internal List<ChecksumItem> Items {
    // GCHandle.FromIntPtr rebuilds the handle from the stored value and Target returns the object
    // it keeps alive, cast to List<ChecksumItem>; a zero hItems makes FromIntPtr throw.
    get { return((List<ChecksumItem>)GCHandle.FromIntPtr(hItems).Target); }
    // GCHandle.Alloc without a type argument makes a normal, unpinned handle, which keeps the list
    // reachable while only native memory refers to it; the list may move, but the handle value
    // stays valid.
    set { hItems = GCHandle.ToIntPtr(GCHandle.Alloc(value)); }
  }
} // State
