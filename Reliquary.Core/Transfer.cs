namespace Reliquary.Core;

/// <summary>
/// The phase a client tells the server an upload is in, via the
/// "phase" query parameter on the blob part.
///
/// Hashing is the client's SHA-256 pass over the source, the batch push's
/// sequential hash phase. The server doesn't
/// act on the phases — they are client-side intent made visible — so it
/// ignores the value rather than rejecting an unknown one.
/// </summary>
public enum TransferPhase
{
    /// <summary>
    /// Sequential pass before any bytes go up; the server only records the value, so adding a phase
    /// needs no server change.
    /// </summary>
    Hashing,
    Uploading,
    Storing,
    Downloading,
    /// <summary>Проверка скачанного файла (размер и SHA-256).</summary>
    Verifying,
    /// <summary>Все байты отправлены, сервер проверяет и сохраняет.</summary>
    ServerProcessing,
    CloudUploading,
}

/// <summary>
/// A source a caller pushes up: staged bytes plus the name the reliquary
/// should file it under. Bytes are opened lazily, once per attempt, so
/// there is no long-lived handle to leak while retries wait out a backoff.
/// </summary>
public interface IUploadSource
{
    string Name { get; }
    /// <summary>
    /// Staged byte count, known before any stream is opened.
    /// </summary>
    long Length { get; }

    /// <summary>
    /// A platform file-access bookmark (security-scoped or
    /// <c>content://</c> URI), or null. Recorded as the pending upload's Bookmark
    /// so the file can be re-fetched later.
    /// </summary>
    string? Bookmark { get; }

    /// <summary>
    /// A fresh stream of the staged bytes. The caller disposes it —
    /// <c>StreamContent</c> owns it for the single attempt that reads it.
    /// </summary>
    Task<Stream> OpenReadAsync(CancellationToken ct = default);
}
