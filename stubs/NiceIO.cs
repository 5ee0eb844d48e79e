// Stand-in for NiceIO, Unity's path library.
namespace NiceIO;

/// <summary>
/// Keeps the path text exactly as given and passes each operation to System.IO, so equality and
/// hashing compare that exact text, and Copy overwrites files and copies a directory file by file.
/// </summary>
public class NPath(string _path)
{
    public static explicit operator string(NPath path) => path?.ToString();
    public override string ToString() => _path;
    public override bool Equals(object obj) => obj is NPath other && other.ToString() == _path;
    public override int GetHashCode() => _path.GetHashCode();

    public NPath MakeAbsolute() => new NPath(Path.GetFullPath(_path));
    public NPath Combine(params string[] parts) => new NPath(Path.Combine(parts.Prepend(_path).ToArray()));
    public string FileName => Path.GetFileName(_path);
    public NPath Parent => new NPath(Path.GetDirectoryName(Path.GetFullPath(_path)));
    public bool Exists() => File.Exists(_path) || Directory.Exists(_path);

    public NPath Copy(NPath dest)
    {
        if (Directory.Exists(_path))
        {
            foreach (var file in Directory.GetFiles(_path, "*", SearchOption.AllDirectories))
                file.ToNPath().Copy(dest.Combine(Path.GetRelativePath(_path, file)));
            return dest;
        }
        dest.EnsureParentDirectoryExists();
        File.Copy(_path, dest.ToString(), true);
        return dest;
    }

    public void DeleteIfExists()
    {
        if (Directory.Exists(_path))
            Directory.Delete(_path, true);
        else if (File.Exists(_path))
            File.Delete(_path);
    }

    public NPath EnsureParentDirectoryExists()
    {
        Directory.CreateDirectory(Parent.ToString());
        return this;
    }
}

public static class Extensions
{
    public static NPath ToNPath(this string path) => new NPath(path);
}
