/*
 * Runs the program end to end through its entry point, on a temporary tree of zero-filled files,
 * while capturing the console and grouping the printed lines under each "Running" header. The
 * constructor builds the tree, Deny strips all permissions from extra folders, and Dispose
 * restores them before deleting the tree. The expected totals are the file sizes: 1000 + 234 +
 * 5000 + 7 = 6241 from the root, and 234 + 5000 = 5234 from folder a.
 */
namespace filesize.Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Runtime.Versioning;
  using Xunit;

  /// <summary>
  /// Runs the program through its entry point on a folder tree written here. The tests share the
  /// console and the current folder, so they stay in this one class and run one at a time.
  /// </summary>
  [UnsupportedOSPlatform("windows")]
  public sealed class ProgramTests : IDisposable
  {
    /// <summary>
    /// The runs in the order the tests expect the program to print them; the key assertions compare
    /// against this order.
    /// </summary>
    private static readonly string[] Runs =
    {
      "SerialRecursiveDirectorySize",
      "ParallelDirectorySize",
      "SerialRecursiveDirectorySizeErrorHandling",
      "ParallelDirectorySizeWithErrorHandler",
    };

    private readonly string root = Directory.CreateTempSubdirectory("filesize").FullName;

    private readonly List<string> denied = new List<string>();

    public ProgramTests()
    {
      Write("top.bin", 1000);
      Write("a/middle.bin", 234);
      Write("a/b/deep.bin", 5000);
      Write("c/other.bin", 7);
    }

    public void Dispose()
    {
      foreach (string folder in denied)
      {
        // A folder with mode None cannot be listed, so the recursive delete below would fail
        // unless access is given back first.
        File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
      }

      Directory.Delete(root, true);
    }

    [Fact]
    public void EachRunMeasuresTheGivenPath()
    {
      Dictionary<string, List<string>> output = Run(root);

      Assert.Equal(Runs, output.Keys);
      foreach (string run in Runs)
      {
        Assert.Equal(new[] { Size(6241) }, output[run]);
      }
    }

    [Fact]
    public void WithoutArgumentTheCurrentFolderIsMeasured()
    {
      string previous = Directory.GetCurrentDirectory();
      Directory.SetCurrentDirectory(Path.Combine(root, "a"));
      try
      {
        Dictionary<string, List<string>> output = Run();

        Assert.All(Runs, run => Assert.Equal(new[] { Size(5234) }, output[run]));
      }
      finally
      {
        Directory.SetCurrentDirectory(previous);
      }
    }

    [Fact]
    public void DeniedFoldersStopThePlainRunsAndAreListedByTheOthers()
    {
      Deny("c/shut");
      Deny("a/b/shut");
      string[] messages = denied.Select(folder => $"Access to the path '{folder}' is denied.").ToArray();

      Dictionary<string, List<string>> output = Run(root);

      Assert.Equal(Runs, output.Keys);
      foreach (string run in Runs.Take(2))
      {
        // The plain runs stop at the first denied folder they reach, so the single line may be
        // either message.
        Assert.Contains(Assert.Single(output[run]), messages);
      }

      foreach (string run in Runs.Skip(2))
      {
        // The error-handling runs still total 6241: the 100-byte hidden files inside denied
        // folders are never counted. They then list every denied folder, in any order.
        Assert.Equal(Size(6241), output[run][0]);
        Assert.Equal(messages.OrderBy(m => m), output[run].Skip(1).OrderBy(m => m));
      }
    }

    /// <summary>
    /// N0 adds the current culture's group separators, so 6241 reads as "6,241" under a
    /// comma-separating culture.
    /// </summary>
    private static string Size(long bytes) => $"Directory Size = {bytes:N0} Bytes.";

    /// <summary>
    /// Runs the program and gives the lines that follow each "Running" line, with the time cut off.
    /// </summary>
    private static Dictionary<string, List<string>> Run(params string[] args)
    {
      TextWriter console = Console.Out;
      var captured = new StringWriter();
      Console.SetOut(captured);
      try
      {
        typeof(PortExtension).Assembly.EntryPoint.Invoke(null, new object[] { args });
      }
      finally
      {
        Console.SetOut(console);
      }

      var output = new Dictionary<string, List<string>>();
      List<string> lines = null;
      foreach (string line in captured.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
      {
        if (line.StartsWith("Running "))
        {
          // Each header starts a new list, which the lines that follow it fill.
          output.Add(line.Substring("Running ".Length), lines = new List<string>());
        }
        else
        {
          // Keeps only the text before " TimeSpan", so elapsed times, which vary between runs,
          // never reach the comparisons.
          lines.Add(line.Split(" TimeSpan")[0]);
        }
      }

      return output;
    }

    private void Write(string file, int bytes)
    {
      string path = Path.Combine(root, file);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, new byte[bytes]);
    }

    private void Deny(string folder)
    {
      string path = Path.Combine(root, folder);
      Write(Path.Combine(folder, "hidden.bin"), 100);
      // The hidden file is written first, so the denied folder exists and has content but cannot
      // be opened.
      File.SetUnixFileMode(path, UnixFileMode.None);
      denied.Add(path);
    }
  }
}
