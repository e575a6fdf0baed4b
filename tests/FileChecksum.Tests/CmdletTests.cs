/*
 * Runs the FileChecksum cmdlets end to end through a PowerShell runspace. xUnit builds a new
 * instance for each test, so every test gets its own temporary tree and runspace. The constructor
 * writes the files and imports the module, each test drives the cmdlets through Run, and Dispose
 * closes the runspace and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.CompilerServices;
using FileChecksum;
using Xunit;

namespace FileChecksum.Tests {
  /// <summary>
  /// Runs the cmdlets in a runspace that imported the built module, on a tree in a temporary folder
  /// that is the runspace's current location: a.txt ("hello") and sub/b.txt ("world").
  /// </summary>
  public class CmdletTests : IDisposable {
    private readonly string strDir = Directory.CreateTempSubdirectory("FileChecksum").FullName;
    private readonly PowerShell ps = PowerShell.Create();
    private static readonly string strB = System.IO.Path.Combine("sub", "b.txt");

    public CmdletTests() {
      Write("a.txt", "hello");
      Write(strB, "world");
      // Set-Location makes relative arguments such as "." and "a.txt" resolve inside the temporary
      // folder.
      Run("Import-Module '" + typeof(ChecksumData).Assembly.Location + "'; Set-Location '" + strDir + "'");
    }

    public void Dispose() {
      ps.Dispose();
      Directory.Delete(strDir, true);
    }

    private void Write(string strName, string strText) {
      string strFull = System.IO.Path.Combine(strDir, strName);
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(strFull));
      File.WriteAllText(strFull, strText);
    }

    private object[] Run(string strScript) {
      // The PowerShell object keeps the commands added to it, so without Clear each Run would also
      // run every earlier script again.
      ps.Commands.Clear();
      ps.AddScript(strScript);
      // BaseObject unwraps each PSObject so that tests can cast results to string, ChecksumData or
      // DifferenceItem.
      return(ps.Invoke().Select(o => o.BaseObject).ToArray());
    }

    private string[] Paths(string strScript) {
      // Keeps only the first line of each Print-Data entry, which is the path, and sorts the paths
      // so results do not depend on enumeration order; "sub/b.txt\n   -> ..." gives "sub/b.txt".
      return(Run(strScript + " | Print-Data").Cast<string>().Select(s => s.Split('\n')[0]).OrderBy(p => p).ToArray());
    }

    [Fact]
    public void CalculateChecksumPipedToPrintDataShowsEachFile() {
      string[] astrText = Run("Calculate-Checksum " + strDir + " | Print-Data").Cast<string>().ToArray();
      // The expected time is the file's local last-write time, in the format the output uses.
      string strTime = File.GetLastWriteTime(System.IO.Path.Combine(strDir, "a.txt")).ToString("dd.MM.yyyy HH:mm:ss");
      Assert.Equal(2, astrText.Length);
      Assert.Contains("a.txt\n   -> Größe 5 Bytes, Typ m, erstellt ", astrText[0]);
      Assert.Contains(", geändert " + strTime + ", Prüfsumme 5d41402abc4b2a76b9719d911017c592\n", astrText[0]);
      Assert.StartsWith(strB + "\n   -> ", astrText[1]);
      Assert.EndsWith("Prüfsumme 7d793037a0760186574b0282f2f435e7\n", astrText[1]);
    }

    [Fact]
    public void HiddenItemsStayOutUnlessHidden() {
      Write(".h.txt", "x");
      Write(System.IO.Path.Combine(".hid", "c.txt"), "x");
      // Without -Hidden, the dot-named file and everything under the dot-named folder are left
      // out.
      Assert.Equal(new[] { "a.txt", strB }, Paths("Calculate-Checksum ."));
      Assert.Equal(new[] { ".h.txt", System.IO.Path.Combine(".hid", "c.txt"), "a.txt", strB },
        Paths("Calculate-Checksum . -Hidden"));
    }

    [Fact]
    public void PathsAreTakenFromTheLocationAndAFileKeepsItsPath() {
      // A file argument keeps its own path, while files found under a folder argument are named
      // relative to that folder, so sub gives b.txt rather than sub/b.txt.
      Assert.Equal(new[] { "a.txt", "b.txt" }, Paths("Calculate-Checksum a.txt sub"));
    }

    [Fact]
    public void DisposeReleasesTheStateOnce() {
      var d = (ChecksumData)Run("Calculate-Checksum .")[0];
      d.Dispose();
      Assert.Equal(IntPtr.Zero, d.m_pState);
      // A second Dispose must not release the state again; the test passes as long as it does not
      // throw.
      d.Dispose();
    }

    /// <summary>
    /// The runspace holds a pipeline's objects until the next one runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private WeakReference DropASet() {
      var w = new WeakReference(Run("Calculate-Checksum . | Get-Items")[0]);
      // Running another pipeline makes the runspace drop the set, and only a weak reference is
      // returned.
      Run("$null = 0");
      return(w);
    }

    [Fact]
    public void TheFinalizerReleasesTheRecordsOfASetNeverDisposed() {
      WeakReference w = DropASet();
      GC.Collect();
      GC.WaitForPendingFinalizers();
      // The first collection queues the finalizer, and the second reclaims the object once it has
      // run.
      GC.Collect();
      Assert.False(w.IsAlive);
    }

    [Fact]
    public void GetItemsPipedToPrintItemsPrintsWhatPrintDataPrints() {
      Run("$d = Calculate-Checksum .");
      Assert.Equal(Run("Print-Data $d"), Run("Get-Items $d | Print-Items"));
    }

    [Fact]
    public void StoreDataThenLoadDataGivesEveryFieldBack() {
      Run("$d = Calculate-Checksum .");
      // Store-Data writes the count of stored records: 2, for a.txt and sub/b.txt.
      Assert.Equal(new object[] { 2 }, Run("Store-Data $d sums.dat"));
      Assert.True(File.Exists(System.IO.Path.Combine(strDir, "sums.dat")));
      // The strict comparison checks every field of each record that is loaded back.
      Assert.Equivalent(Run("Get-Items $d"), Run("Get-Items (Load-Data sums.dat)"), true);
    }

    [Fact]
    public void LoadDataOfAMissingFileIsAnErrorAndTheShellGoesOn() {
      // The missing file raises an error that does not stop the script, so 'goes on' is still
      // output.
      Assert.Equal(new object[] { "goes on" }, Run("Load-Data nope.dat; 'goes on'"));
      Assert.Contains("nope.dat", Assert.Single(ps.Streams.Error).Exception.Message);
    }

    [Fact]
    public void CompareDataFindsChangedMissingAndNewPaths() {
      Run("$a = Calculate-Checksum .");
      Write("a.txt", "HELLO");
      File.Delete(System.IO.Path.Combine(strDir, strB));
      Write("c.txt", "new");
      var aDiff = Run("$b = Calculate-Checksum .; Compare-Data -Data1 $a -Data2 $b").Cast<DifferenceItem>();
      // The leading mark gives the kind of difference: * for changed, - for a path missing from
      // the second set, and + for a new one.
      Assert.Equal(new[] { "*a.txt", "-" + strB, "+c.txt" }, aDiff.Select(d => d.Type + d.Path));
      Assert.Equal(new object[] { "a.txt\n   -> verändertes Element\n", strB + "\n   -> fehlendes Element\n",
        "c.txt\n   -> neues Element\n" }, Run("Compare-Data -Data1 $a -Data2 $b | Print-Differences"));
    }

    [Fact]
    public void CompareDataOfASetWithItselfGivesNothing() {
      Assert.Empty(Run("$a = Calculate-Checksum .; Compare-Data -Data1 $a -Data2 $a | Print-Differences"));
      Assert.False(ps.HadErrors);
    }
  } // CmdletTests
}
