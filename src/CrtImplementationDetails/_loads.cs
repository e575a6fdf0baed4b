/*
 * Keeps one stack of handlers and runs them when the application domain unloads or the process
 * exits. The static constructor makes the lock and then the single instance, whose constructor
 * subscribes SingletonDomainUnload to both events. AddHandler pushes under that lock and the
 * callback enumerates under it, so Stack order runs the newest handler first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace CrtImplementationDetails {
  internal class ModuleUninitializer : Stack {
    private static object @lock;
    internal static ModuleUninitializer _ModuleUninitializer;

    [System.Security.SecuritySafeCritical]
    internal void AddHandler(EventHandler handler) {
      bool lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
        Monitor.Enter(@lock, ref lockTaken);
        // Prepares the handler now so that it can run inside the constrained region at unload
        // time.
        RuntimeHelpers.PrepareDelegate(handler);
        this.Push(handler);
      }
      finally {
        // Monitor.Enter sets lockTaken only once it holds the lock, so Exit is called only when
        // the lock was really taken.
        if (lockTaken) {
          Monitor.Exit(@lock);
        }
      }
    }

    [System.Security.SecurityCritical]
    static ModuleUninitializer() {
      // The lock is assigned before the instance exists, since AddHandler on that instance locks
      // on it.
      @lock = new object();
      ModuleUninitializer._ModuleUninitializer=new ModuleUninitializer();
    }

    [System.Security.SecuritySafeCritical]
    private  ModuleUninitializer() {
      EventHandler eventHandler=new EventHandler(this.SingletonDomainUnload);
      AppDomain.CurrentDomain.DomainUnload+=eventHandler;
      AppDomain.CurrentDomain.ProcessExit+=eventHandler;
    }

    [PrePrepareMethod]
    [System.Security.SecurityCritical]
    private void SingletonDomainUnload(object source,EventArgs arguments) {
      bool lockTaken=false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
        Monitor.Enter(@lock, ref lockTaken);
        foreach(EventHandler current in this) {
          current(source,arguments);
        }
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(@lock);
        }
      }
    }
  }

  [Serializable]
  internal class OpenMPWithMultipleAppdomainsException : Exception {
    protected OpenMPWithMultipleAppdomainsException(SerializationInfo info,StreamingContext context) : base(info,context) { }
    public OpenMPWithMultipleAppdomainsException() { }
  }
}
