/*
 * Provides two IUploadSource implementations for ServerClient uploads. One reads a file in place;
 * the other first copies a stream of unknown length into a temporary file so its length is known.
 * Each OpenReadAsync call opens a new read stream, which the caller disposes.
 */
namespace Reliquary.Core;

/// Загрузка файла с диска: длина известна заранее, поток открывается на каждую попытку.
public sealed class FileUploadSource(string path) : IUploadSource
{
    public string Name { get; } = Path.GetFileName(path);
    /// <summary>
    /// The length is read here, so constructing the source throws if the file does not exist.
    /// </summary>
    public long Length { get; } = new FileInfo(path).Length;
    public string? Bookmark => null;
    public Task<Stream> OpenReadAsync(CancellationToken ct = default) => Task.FromResult<Stream>(File.OpenRead(path));
}

/// Поток неизвестной длины, сохранённый во временный файл, чтобы длина стала известна;
/// файл удаляется при Dispose.
public sealed class SpooledUploadSource : IUploadSource, IDisposable
{
    readonly string _path;

    SpooledUploadSource(string path, string name, long length) { _path = path; Name = name; Length = length; }

    public string Name { get; }
    public long Length { get; }
    public string? Bookmark => null;

    public static async Task<SpooledUploadSource> CreateAsync(Stream source, string name, string spoolDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(spoolDir);
        // A random GUID name in N format (32 hex digits, no dashes) keeps spool files in the same
        // folder from colliding.
        var path = Path.Combine(spoolDir, Guid.NewGuid().ToString("N"));
        await using (var f = File.Create(path)) await source.CopyToAsync(f, ct);
        return new SpooledUploadSource(path, name, new FileInfo(path).Length);
    }

    public Task<Stream> OpenReadAsync(CancellationToken ct = default) => Task.FromResult<Stream>(File.OpenRead(_path));

    /// <summary>
    /// Errors while deleting are swallowed, so Dispose never throws.
    /// </summary>
    public void Dispose() { try { File.Delete(_path); } catch { } }
}
