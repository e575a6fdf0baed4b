using System;
using System.Runtime.InteropServices;

/// <summary>
/// The module's native helpers: a State block's allocation, teardown and release, and the copy
/// and clear of an exception_ptr, whose raw field holds a GCHandle of the exception or zero.
/// </summary>
internal static unsafe class Module1 {
  internal static void* @new(ulong size) {
    return(NativeMemory.AllocZeroed((nuint)size));
  }

  internal static void delete(void* p, ulong size) {
    NativeMemory.Free(p);
  }

  /// <summary>
  /// Releases what the State holds: the handle of its records.
  /// </summary>
  internal static void DestroyState(State* s) {
    if (s->hItems != IntPtr.Zero) {
      GCHandle.FromIntPtr(s->hItems).Free();
      s->hItems = IntPtr.Zero;
    }
  }

  /// <summary>
  /// The copy takes a handle of its own, so that each exception_ptr is cleared on its own.
  /// </summary>
  internal static void __std_exception_copy(std.exception_ptr* @this, std.exception_ptr* _Right) {
    @this->raw = 0;
    if (_Right->raw != 0) {
      @this->raw = (long)GCHandle.ToIntPtr(GCHandle.Alloc(GCHandle.FromIntPtr((IntPtr)_Right->raw).Target));
    }
  }

  internal static void __std_exception_destroy(std.exception_ptr* @this) {
    if (@this->raw != 0) {
      GCHandle.FromIntPtr((IntPtr)@this->raw).Free();
      @this->raw = 0;
    }
  }
} // Module1
