using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Management.Automation;

namespace FileChecksum {
  using pState = System.IntPtr;

  /*
  --------------
  Classes
  --------------
  */

  /*
    Checksum
    */
  public class ChecksumData : IDisposable {
    /// <summary>
    /// This is a raw pointer to a native State block owned by this object. A zero pointer means
    /// there is nothing to free.
    /// </summary>
    internal pState m_pState;
    public ChecksumData(pState p_pState) { m_pState = p_pState; }
    // ---------------------------------
    void clear() { }

    /// <summary>
    /// This tears down the native state first and then releases its memory, passing the block size
    /// of 96 bytes. The order matters because the block is gone after the delete call. A null
    /// pointer skips both steps, and the pointer is zeroed once freed, so a second call frees nothing.
    /// </summary>
    unsafe void dispose() {
      State* s = (State*)m_pState.ToPointer();
      if (s != null) {
        Module1.DestroyState(s);
        Module1.delete(s, (ulong)sizeof(State));
        m_pState = pState.Zero;
      }
    }

    /// <summary>
    /// This attribute lets corrupted-state exceptions thrown by the native teardown reach this
    /// method rather than bypassing it.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
      // Native state is released on both paths: from Dispose() and from the finalizer.
      dispose();
    }

    ~ChecksumData() {
      Dispose(false);
    }

    /// <summary>
    /// This suppresses finalization after disposal, so the finalizer queue does not process this
    /// object a second time.
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  } // ChecksumData

  public enum ChecksumType {
    md5 = 'm'    // the value is the char that a record stores for its type
  } // ChecksumType

  /// <summary>
  /// The cmdlet is invoked as Calculate-Checksum. It collects the paths and options below, and its
  /// output is typed as ChecksumData.
  /// </summary>
  [Cmdlet("Calculate", "Checksum")]
  [OutputType(typeof(ChecksumData))]
  public  class CalculateChecksum : PSCmdlet {
    /// <summary>
    /// Null until PowerShell binds the mandatory Path parameter.
    /// </summary>
    private string[] astrPath = null;
    private SwitchParameter bSystem = new SwitchParameter(false);
    private SwitchParameter bHidden = new SwitchParameter(false);
    private ChecksumType  cChecksumType = ChecksumType.md5;
    private List<ChecksumItem> aItems = new List<ChecksumItem>();

    /// <summary>
    /// ValueFromRemainingArguments lets unnamed trailing arguments bind here as extra paths.
    /// </summary>
    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromRemainingArguments=true)]
    public string[] Path {
      get { return(astrPath); }
      set { astrPath = value; }
    }

    /// <summary>
    /// Both switches default to off, so items flagged System or Hidden are left out unless the
    /// caller asks for them.
    /// </summary>
    [Parameter(ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public SwitchParameter System {
      get { return(bSystem); }
      set { bSystem = value; }
    }

    [Parameter(ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public SwitchParameter Hidden {
      get { return(bHidden); }
      set { bHidden = value; }
    }

    /// <summary>
    /// MD5 is used when Type is not given.
    /// </summary>
    [Parameter(ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public ChecksumType Type {
      get { return(cChecksumType); }
      set { cChecksumType = value; }
    }

    /// <summary>
    /// Each path, a file or a folder with all its subfolders, adds one record per file. Below a
    /// folder the record's path is relative to it; a file given directly keeps the path as given.
    /// </summary>
    protected override void ProcessRecord() {
      var options = new EnumerationOptions { RecurseSubdirectories = true,
        AttributesToSkip = (bHidden ? 0 : FileAttributes.Hidden) | (bSystem ? 0 : FileAttributes.System) };
      foreach (string strPath in astrPath) {
        string strFull = GetUnresolvedProviderPathFromPSPath(strPath);
        if (Directory.Exists(strFull)) {
          foreach (FileInfo f in new DirectoryInfo(strFull).EnumerateFiles("*", options)) {
            aItems.Add(Checksum(f, global::System.IO.Path.GetRelativePath(strFull, f.FullName)));
          }
        } else {
          aItems.Add(Checksum(new FileInfo(strFull), strPath));
        }
      }
    }

    /// <summary>
    /// One call writes one set with the records of all its paths.
    /// </summary>
    protected override unsafe void EndProcessing() {
      State* s = (State*)Module1.@new((ulong)sizeof(State));
      s->Items = aItems;
      WriteObject(new ChecksumData((pState)s));
    }

    /// <summary>
    /// The times are Windows file times; the MD5 digest is kept as four words read big-endian, so
    /// that their hex digits in order give the digest as md5sum prints it.
    /// </summary>
    private ChecksumItem Checksum(FileInfo f, string strPath) {
      byte[] abHash;
      using (FileStream fs = f.OpenRead()) {
        abHash = MD5.HashData(fs);
      }
      var d = new ChecksumItem();
      d.Path = strPath;
      d.Size = (UInt64)f.Length;
      d.ChecksumType = (char)cChecksumType;
      d.TimeCreated = (UInt64)f.CreationTimeUtc.ToFileTimeUtc();
      d.TimeModified = (UInt64)f.LastWriteTimeUtc.ToFileTimeUtc();
      d.Checksum = new UInt32[abHash.Length / 4];
      for (int i = 0; i < d.Checksum.Length; i++) {
        d.Checksum[i] = BinaryPrimitives.ReadUInt32BigEndian(abHash.AsSpan(4 * i));
      }
      return(d);
    }
  } // CalculateChecksum

  /*
    Data
    */
  public class ChecksumItem {
    /// <summary>
    /// One record per file in a checksum set. Checksum holds the hash as 32-bit words.
    /// </summary>
    public string         Path;
    public UInt64         Size;
    /// <summary>
    /// The hash type is stored as a single character, not as the ChecksumType enum.
    /// </summary>
    public char           ChecksumType;
    public UInt64         TimeCreated;
    public UInt64         TimeModified;
    public UInt32[]       Checksum;

    public ChecksumItem() { }
  } // ChecksumItem

  [Cmdlet("Print", "Data")]
  [OutputType(typeof(string))]
  public class PrintData : PSCmdlet {
    /// <summary>
    /// The native fields below start out null. The typed Data value is what PowerShell binds.
    /// </summary>
    private ChecksumData pData = null;
    private unsafe State* pState = null;
    private unsafe char* strPath = null;

    [ValidateNotNullOrEmpty]
    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public ChecksumData Data {
      get { return(pData); }
      set { pData = value; }
    }

    protected override unsafe void ProcessRecord() {
      pState = (State*)pData.m_pState.ToPointer();
      foreach (ChecksumItem d in pState->Items) {
        WriteObject(Text(d));
      }
    }

    /// <summary>
    /// A record as text, in the layout of PrintDifferences. Print-Items writes records the same way.
    /// </summary>
    internal static string Text(ChecksumItem d) {
      return(d.Path + "\n   -> Größe " + d.Size + " Bytes, Typ " + d.ChecksumType
        + ", erstellt " + DateTime.FromFileTime((long)d.TimeCreated).ToString("dd.MM.yyyy HH:mm:ss")
        + ", geändert " + DateTime.FromFileTime((long)d.TimeModified).ToString("dd.MM.yyyy HH:mm:ss")
        + ", Prüfsumme " + string.Concat(Array.ConvertAll(d.Checksum, w => w.ToString("x8"))) + "\n");
    }
  } // PrintData

  [OutputType(typeof(int))]
  [Cmdlet("Store", "Data")]
  public class StoreData : PSCmdlet {
    /// <summary>
    /// Data and Path are both mandatory and must be non-empty. PowerShell rejects null or empty
    /// values before the cmdlet body runs.
    /// </summary>
    private ChecksumData pData = null;
    private String strPath = null;
    private unsafe State* pState = null;

    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    [ValidateNotNullOrEmpty]
    public ChecksumData Data {
      get { return(pData); }
      set { pData = value; }
    }

    /// <summary>
    /// Position 1 lets the call be written as Store-Data $data file.
    /// </summary>
    [Parameter(Position=1,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    [ValidateNotNullOrEmpty]
    public String Path {
      get { return(strPath); }
      set { strPath = value; }
    }

    /// <summary>
    /// The file holds the number of records, then each record's fields in turn.
    /// </summary>
    protected override unsafe void ProcessRecord() {
      pState = (State*)pData.m_pState.ToPointer();
      List<ChecksumItem> aItems = pState->Items;
      using (var w = new BinaryWriter(File.Create(GetUnresolvedProviderPathFromPSPath(strPath)))) {
        w.Write(aItems.Count);
        foreach (ChecksumItem d in aItems) {
          w.Write(d.Path);
          w.Write(d.Size);
          w.Write(d.ChecksumType);
          w.Write(d.TimeCreated);
          w.Write(d.TimeModified);
          w.Write(d.Checksum.Length);
          foreach (UInt32 u in d.Checksum) {
            w.Write(u);
          }
        }
      }
      WriteObject(aItems.Count);
    }
  } // StoreData

  [Cmdlet("Load", "Data")]
  [OutputType(typeof(ChecksumData))]
  public class LoadData : PSCmdlet {
    private string strPath = null;
    private unsafe State* pState = null;

    [ValidateNotNullOrEmpty]
    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public string Path {
      get { return(strPath); }
      set { strPath = value; }
    }

    /// <summary>
    /// Reads a file that Store-Data wrote.
    /// </summary>
    protected override unsafe void ProcessRecord() {
      var aItems = new List<ChecksumItem>();
      using (var r = new BinaryReader(File.OpenRead(GetUnresolvedProviderPathFromPSPath(strPath)))) {
        for (int n = r.ReadInt32(); n > 0; n--) {
          var d = new ChecksumItem();
          d.Path = r.ReadString();
          d.Size = r.ReadUInt64();
          d.ChecksumType = r.ReadChar();
          d.TimeCreated = r.ReadUInt64();
          d.TimeModified = r.ReadUInt64();
          d.Checksum = new UInt32[r.ReadInt32()];
          for (int i = 0; i < d.Checksum.Length; i++) {
            d.Checksum[i] = r.ReadUInt32();
          }
          aItems.Add(d);
        }
      }
      pState = (State*)Module1.@new((ulong)sizeof(State));
      pState->Items = aItems;
      WriteObject(new ChecksumData((IntPtr)pState));
    }
  } // LoadData

  [Cmdlet("Get", "Items")]
  [OutputType(typeof(ChecksumItem[]))]
  public class GetItems : PSCmdlet {
    private ChecksumData pData = null;
    private unsafe State* pState = null;
    private unsafe char* strPath = null;

    [ValidateNotNullOrEmpty]
    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public ChecksumData Data {
      get { return(pData); }
      set { pData = value; }
    }

    protected override unsafe void ProcessRecord() {
      pState = (State*)pData.m_pState.ToPointer();
      WriteObject(pState->Items, true);
    }
  } // GetItems

  [OutputType(typeof(string))]
  [Cmdlet("Print", "Items")]
  public class PrintItems : PSCmdlet {
    private ChecksumItem[] aItems = null;

    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    [ValidateNotNullOrEmpty]
    public ChecksumItem[] Items {
      get { return(aItems); }
      set { aItems = value; }
    }

    protected override void ProcessRecord() {
      foreach (ChecksumItem d in aItems) {
        WriteObject(PrintData.Text(d));
      }
    }
  } // PrintItems

  /*
    Compare
    */
  public class DifferenceItem {
    /// <summary>
    /// Type is one of '*', '+' or '-', as PrintDifferences interprets them below.
    /// </summary>
    public string       Path;
    public char         Type;

    public DifferenceItem() { }
  } // DifferenceItem

  [Cmdlet("Compare", "Data")]
  [OutputType(typeof(DifferenceItem[]))]
  public class CompareData : PSCmdlet {
    /// <summary>
    /// Data1 is the source set and Data2 is the target set. New and missing are judged from source
    /// to target.
    /// </summary>
    private ChecksumData pData1 = null;     // Quelle
    private ChecksumData pData2 = null;     // Ziel
    private unsafe State* pState1 = null;
    private unsafe State* pState2 = null;
    private unsafe char* strPath1 = null;
    private unsafe char* strPath2 = null;

    /// <summary>
    /// Neither parameter is positional, so both must be named on the command line.
    /// </summary>
    [ValidateNotNullOrEmpty]
    [Parameter(Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public ChecksumData Data1 {
      get { return(pData1); }
      set { pData1 = value; }
    }

    [ValidateNotNullOrEmpty]
    [Parameter(Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public ChecksumData Data2 {
      get { return(pData2); }
      set { pData2 = value; }
    }

    /// <summary>
    /// Records are matched by Path: '*' for a changed checksum and '-' for a missing path, in the
    /// source's order, then '+' for each path that only the target holds.
    /// </summary>
    protected override unsafe void ProcessRecord() {
      pState1 = (State*)pData1.m_pState.ToPointer();
      pState2 = (State*)pData2.m_pState.ToPointer();
      var target = new Dictionary<string, ChecksumItem>();
      foreach (ChecksumItem d in pState2->Items) {
        target[d.Path] = d;
      }
      var source = new HashSet<string>();
      foreach (ChecksumItem d in pState1->Items) {
        source.Add(d.Path);
        ChecksumItem t;
        if (!target.TryGetValue(d.Path, out t)) {
          WriteObject(new DifferenceItem { Path = d.Path, Type = '-' });
        } else if (!d.Checksum.AsSpan().SequenceEqual(t.Checksum)) {
          WriteObject(new DifferenceItem { Path = d.Path, Type = '*' });
        }
      }
      foreach (ChecksumItem d in pState2->Items) {
        if (!source.Contains(d.Path)) {
          WriteObject(new DifferenceItem { Path = d.Path, Type = '+' });
        }
      }
    }
  } // CompareData

  [OutputType(typeof(string))]
  [Cmdlet("Print", "Differences")]
  public class PrintDifferences : PSCmdlet {
    private DifferenceItem[] aItems = null;

    [ValidateNotNullOrEmpty]
    [Parameter(Position=0,Mandatory=true,ValueFromPipeline=true,ValueFromPipelineByPropertyName=true)]
    public DifferenceItem[] Items {
      get { return(aItems); }
      set { aItems = value; }
    }

    /// <summary>
    /// Each difference is written as the path plus a German label: '*' changed, '+' new, '-'
    /// missing. Any other Type character writes nothing.
    /// </summary>
    protected override void  ProcessRecord() {
      foreach(var d in aItems) {
        switch (d.Type) {
          case '*': WriteObject(d.Path + "\n   -> verändertes Element\n"); break;
          case '+': WriteObject(d.Path + "\n   -> neues Element\n"); break;
          case '-': WriteObject(d.Path + "\n   -> fehlendes Element\n"); break;
          }
        }
      }
  } // PrintDifferences
}
