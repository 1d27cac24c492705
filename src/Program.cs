using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

class Program
{
  struct Pattern
  {
    public string from;
    public string to;
  }
  static readonly string Separator = Path.DirectorySeparatorChar.ToString();
  static bool moveFailed;
  /// <summary>
  /// Each path is relative and starts with "." and the Separator (".\" on Windows, "./" elsewhere),
  /// so that pair is parked as "^" while every other dot becomes "_", then restored. A '^' in a
  /// name never reaches this, since IsValid turns it into '_'.
  /// </summary>
  static Pattern[] Patterns = {
    new Pattern() { from="_-", to="-" },
    new Pattern() { from="-_", to="-" },
    new Pattern() { from="." + Separator, to="^" },
    new Pattern() { from=".", to="_" },
    new Pattern() { from="^", to="." + Separator },
    new Pattern() { from="__", to="_" },
    new Pattern() { from="--", to="-" },
    new Pattern() { from="-" + Separator, to=Separator },
    new Pattern() { from=Separator + "-", to=Separator },
    new Pattern() { from="_" + Separator, to=Separator },
    new Pattern() { from=Separator + "_", to=Separator },
  };

  static int Usage()
  {
    string name = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
    Console.Error.WriteLine("usage: {0} <directory>...", name);
    Console.Error.WriteLine("Renames files and directories in <directory> to remove weird characters.");
    return 1;
  }

  static int Main(string[] args)
  {
    try
    {
      if (args.Length == 0)
        return Usage();

      int exitcode = 0;
      string cwd = Environment.CurrentDirectory;
      foreach (string dir in args)
      {
        try
        {
          moveFailed = false;
          Directory.SetCurrentDirectory(dir);
          VisitDirectory(".");
          if (moveFailed)
            exitcode++;
        }
        catch (Exception x)
        {
          Console.Error.WriteLine(x.Message);
          exitcode++;
        }
        finally
        {
          Environment.CurrentDirectory = cwd;
        }
      }
      return exitcode;
    }
    catch (Exception x)
    {
      Console.Error.WriteLine(x.Message);
      return 1;
    }
  }

  static bool IsValid(char ch)
  {
    if (ch < '!' || ch > '\x7f') return false;
    if (ch >= 'a' && ch <= 'z') return true;
    if (ch >= 'A' && ch <= 'Z') return true;
    if (ch >= '0' && ch <= '9') return true;
    if (".-_:".Contains(ch) || ch == Path.DirectorySeparatorChar) return true;
    return false;
  }

  /// <summary>
  /// Applies the patterns repeatedly until a pass changes nothing, so "___" ends as "_" and "_-_"
  /// as "-".
  /// </summary>
  static string Reduce(string name)
  {
    while (true)
    {
      string before = name;
      foreach (Pattern p in Patterns)
        name = name.Replace(p.from, p.to);
      if (before == name)
        return name;
    }
  }

  /// <summary>
  /// The whole relative path is sanitized, which is why IsValid keeps the Separator and ':'. An
  /// extension with a character that IsValid refuses is sanitized with the name; only extensions
  /// of one to four characters after the dot are kept.
  /// </summary>
  static string Sanitize(string name, bool dir)
  {
    string ext = dir ? "" : Path.GetExtension(name);
    if (!ext.All(IsValid)) ext = "";
    if (ext.Length > 0 && ext.Length <= 5) // .data etc.
      name = name.Remove(name.Length - ext.Length);
    else
      ext = "";
    var sb = new StringBuilder();
    // A run of invalid characters becomes a single '_', so "a  b" turns into "a_b".
    var sep = true;
    foreach (char ch in name)
    {
      if (IsValid(ch))
      {
        sb.Append(ch);
        sep = true;
      }
      else
      {
        if (sep) sb.Append("_");
        sep = false;
      }
    }
    return Reduce(sb.ToString().Trim('_')) + ext.ToLower(); // too many random named .DATA files
  }

  /// <summary>
  /// Adds a counter before the extension until the name is free, e.g. ".\a\b.txt" -&gt;
  /// ".\a\b-1.txt", then "b-2.txt".
  /// Where the platform ignores case, the entry <paramref name="from"/> itself does not take the
  /// name, so "b.TXT" becomes "b.txt".
  /// </summary>
  static string UniqueName(string name, string from)
  {
    var newname = name;
    int count = 1;
    while ((File.Exists(name) || Directory.Exists(name)) && !(string.Equals(name, from, StringComparison.OrdinalIgnoreCase) && Directory.GetFileSystemEntries(Path.GetDirectoryName(name), Path.GetFileName(name)).Contains(from)))
      name = string.Format("{0}{1}{2}-{3}{4}", Path.GetDirectoryName(newname), Separator, Path.GetFileNameWithoutExtension(newname), count++, Path.GetExtension(newname));
    return name;
  }

  static void Move(string from, string to)
  {
    try
    {
      Console.WriteLine("{0} -> {1}", from, to);
      // Directory.Move is used for files as well as folders.
      Directory.Move(from, to);
    }
    catch (Exception x)
    {
      Console.Error.WriteLine("Failed: \"{0}\" -> \"{1}\" : {2}", from, to, x.Message);
      moveFailed = true;
    }
  }

  static void VisitDirectory(string dir)
  {
    foreach (string subdir in Directory.GetDirectories(dir))
    {
      string newname = Sanitize(subdir, true);
      if (newname != subdir)
        Move(subdir, UniqueName(newname, subdir));
    }
    foreach (string file in Directory.GetFiles(dir))
    {
      string newname = Sanitize(file, false);
      if (newname != file)
        Move(file, UniqueName(newname, file));
    }
    // Lists the subfolders again so that recursion follows their new names.
    foreach (string subdir in Directory.GetDirectories(dir))
      VisitDirectory(subdir);
  }
}
