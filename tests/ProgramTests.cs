using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// Main changes the process's current directory, so every test stays in this one class.
public class ProgramTests : IDisposable
{
  readonly string root = Directory.CreateTempSubdirectory().FullName;

  [DllImport("libc")]
  static extern int mkdir(byte[] path, uint mode);
  [DllImport("libc")]
  static extern int rmdir(byte[] path);

  public void Dispose()
  {
    Directory.Delete(root, true);
  }

  // Runs the program's own entry point; printed paths come back with '/' as the separator.
  static (int code, string[] output, string error) Run(params string[] args)
  {
    var output = new StringWriter();
    var error = new StringWriter();
    var savedOut = Console.Out;
    var savedError = Console.Error;
    Console.SetOut(output);
    Console.SetError(error);
    try
    {
      int code = (int)Assembly.Load("Program").EntryPoint.Invoke(null, new object[] { args });
      string[] lines = output.ToString().Replace(Path.DirectorySeparatorChar, '/').Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
      return (code, lines, error.ToString());
    }
    finally
    {
      Console.SetOut(savedOut);
      Console.SetError(savedError);
    }
  }

  void Make(params string[] files)
  {
    foreach (string file in files)
    {
      string path = Path.Combine(root, file);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, file);
    }
  }

  IEnumerable<string> Tree()
  {
    return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)
      .Select(path => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/')).Order();
  }

  [Fact]
  public void RenamesEveryLevelAndPrintsEachRename()
  {
    Make("My Docs/sub dir/x y.data", "My Docs/Report (final).PDF", "a  b.txt");

    var (code, output, _) = Run(root);

    Assert.Equal(0, code);
    Assert.Equal(new[]
    {
      "./My Docs -> ./My_Docs",
      "./My_Docs/Report (final).PDF -> ./My_Docs/Report_final.pdf",
      "./My_Docs/sub dir -> ./My_Docs/sub_dir",
      "./My_Docs/sub_dir/x y.data -> ./My_Docs/sub_dir/x_y.data",
      "./a  b.txt -> ./a_b.txt",
    }.Order(), output.Order());
    Assert.Equal(new[] { "My_Docs", "My_Docs/Report_final.pdf", "My_Docs/sub_dir", "My_Docs/sub_dir/x_y.data", "a_b.txt" }.Order(), Tree());
  }

  [Fact]
  public void CountsTakenNamesKeepsShortExtensionsAndReducesDotsAndRuns()
  {
    // Where case is ignored, as on Windows, "Case.PDF" must not take its own new name.
    Make("a_b.txt", "a b.txt", "notes.backup", "__init__.py", "v1.2 (old)/ -dash- .md", "Case.PDF");
    var expected = new List<string> { "a_b-1.txt", "a_b.txt", "init.py", "notes_backup", "v1_2_old", "v1_2_old/dash-.md", "Case.pdf" };
    // Where '\' is no separator it is a weird character like any other.
    if (Path.DirectorySeparatorChar == '/')
    {
      Make("x\\y.txt");
      expected.Add("x_y.txt");
    }

    Assert.Equal(0, Run(root).code);

    Assert.Equal(expected.Order(), Tree());
  }

  [Fact]
  public void ReturnsOneWithoutArgumentsAndCountsFailedDirectories()
  {
    var (code, _, error) = Run();
    Assert.Equal(1, code);
    Assert.StartsWith("usage: ", error);

    Make("a b.txt");
    (code, _, error) = Run(Path.Combine(root, "missing"), root);

    Assert.Equal(1, code);
    Assert.Contains("missing", error);
    Assert.Equal(new[] { "a_b.txt" }, Tree());

    // A Latin-1 folder name can't be listed under its decoded name, so "first" fails partway; the
    // relative "second" must still be found from the starting folder.
    if (OperatingSystem.IsLinux())
    {
      Make("second/a b.txt", "first/ok.txt");
      byte[] latin1 = Encoding.Latin1.GetBytes(Path.Combine(root, "first", "caf\u00e9\0"));
      Assert.Equal(0, mkdir(latin1, 0x1ff));
      Environment.CurrentDirectory = root;
      (code, _, _) = Run(Path.Combine(root, "first"), "second");
      Assert.Equal(0, rmdir(latin1));

      Assert.Equal(1, code);
      Assert.Contains("second/a_b.txt", Tree());
    }
  }
}
