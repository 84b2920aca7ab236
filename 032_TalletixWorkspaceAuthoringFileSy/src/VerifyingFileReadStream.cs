/*
 * Wraps a file stream so that every byte handed to the caller is counted and fed into a SHA-256
 * hash, letting a folder import confirm that the file still has the length and hash it declared.
 * Each Read or ReadAsync overload ends in Account, which throws as soon as the running total would
 * pass the declared length. After reading to the end, the caller must call RequireCompleteAsync,
 * which checks the count, probes for one more byte and compares the lowercase hex digest.
 */
using System.Security.Cryptography;

namespace Talletix.Workspace.Authoring.FileSystem;

/// <summary>
/// Read-only stream over one file that hashes what it passes on and refuses to pass more than the
/// declared length; RequireCompleteAsync then proves the whole declared content was read.
/// </summary>
public sealed class VerifyingFileReadStream : Stream
{
    private readonly Stream _inner;
    private readonly long _expectedLength;
    private readonly string _expectedSha256;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    /// <summary>
    /// Bytes handed out so far; Position reports this value, and it is compared with the declared
    /// length.
    /// </summary>
    private long _read;

    public VerifyingFileReadStream(Stream inner, long expectedLength, string expectedSha256)
    {
        _inner = inner;
        _expectedLength = expectedLength;
        _expectedSha256 = expectedSha256;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Reports the declared length rather than the inner stream's length.
    /// </summary>
    public override long Length => _expectedLength;
    public override long Position { get => _read; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) => Account(buffer, _inner.Read(buffer));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var count = await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Account(buffer.Span, count);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private int Account(ReadOnlySpan<byte> buffer, int count)
    {
        // Checked before anything is hashed, so a file that grew fails on the read that crosses
        // the limit: with 10 declared and 8 already read, a read that returns 4 throws instead of
        // returning.
        if (_read + count > _expectedLength) throw Changed();
        _read += count;
        // Only the first count bytes of the buffer were filled by this read.
        _hash.AppendData(buffer[..count]);
        return count;
    }

    /// <summary>Fails unless the file ended exactly at the declared length with the declared hash.</summary>
    public async ValueTask RequireCompleteAsync(CancellationToken cancellationToken = default)
    {
        var probe = new byte[1];
        // A 0 from the one-byte probe is the only proof that the file ended exactly at the count;
        // a file that grew after the last read would return 1 here. The digest is lowercase hex
        // compared ordinally, so the declared hash must also be lowercase.
        if (_read != _expectedLength || await _inner.ReadAsync(probe, cancellationToken).ConfigureAwait(false) != 0 ||
            !string.Equals(Convert.ToHexStringLower(_hash.GetHashAndReset()), _expectedSha256, StringComparison.Ordinal))
            throw Changed();
    }

    private static FolderImportException Changed() =>
        new("folder-import-source-changed", "A folder-import file no longer matches its declared length and hash.");

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _inner.Dispose(); _hash.Dispose(); }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        _hash.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
