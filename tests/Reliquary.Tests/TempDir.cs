/*
 * Creates a unique temp folder per instance and deletes it recursively on dispose, ignoring IO and
 * access errors.
 */
namespace Reliquary.Tests;

/// A temp folder removed at the end of the test.
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("reliquary-test-").FullName;

    public string Sub(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;

    public void Dispose()
    {
        try
        {
            // Read-only files would fail the recursive delete, so attributes are reset first.
            foreach (var f in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(Path, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
