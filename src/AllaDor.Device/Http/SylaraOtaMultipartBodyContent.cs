/*
 * Streams one file as a single multipart/form-data part: a header block, the file in fixed-size
 * chunks, then a closing boundary, so the whole file is never held in memory. The total length is
 * computed at construction from the encoded head and tail plus the file size, so the request can
 * carry a Content-Length. A byte counter updated while serializing lets another thread poll
 * progress during the upload.
 */
using System.Net;
using System.Text;

namespace AllaDor.Device.Http;

/// <summary>OTA 的流式 multipart，避免把整包读进内存。</summary>
internal sealed class SylaraOtaMultipartBodyContent : HttpContent
{
    private readonly string _filePath;
    private readonly string _fieldName;
    private readonly string _fileName;
    private readonly string _boundary;
    private readonly int _chunkSize;
    private readonly long _totalLength;
    private long _sentBytes;

    public SylaraOtaMultipartBodyContent(
        string filePath,
        string uploadFileName,
        string fieldName = "System",
        int chunkSize = 1024 * 1024)
    {
        _filePath = filePath;
        _fieldName = fieldName;
        // Directory parts are stripped from the upload name. If it is null or blank, the local
        // file's name is used instead.
        _fileName = Path.GetFileName((uploadFileName ?? string.Empty).Trim());
        if (_fileName.Length == 0)
        {
            _fileName = Path.GetFileName(filePath);
        }

        // A new GUID keeps the boundary distinct for each instance.
        _boundary = $"----RenlelinOtaBoundary{Guid.NewGuid():N}";
        // Chunk size is clamped to 64 KB–4 MB; for example, a request for 16 KB becomes 64 KB.
        _chunkSize = Math.Clamp(chunkSize, 64 * 1024, 4 * 1024 * 1024);
        var head = BuildHead().Length;
        var tail = BuildTail().Length;
        var file = new FileInfo(filePath).Length;
        _totalLength = head + file + tail;
        Headers.TryAddWithoutValidation("Content-Type",
            $"multipart/form-data; boundary={_boundary}");
    }

    /// <summary>
    /// A volatile read paired with the Interlocked updates lets progress be polled from another
    /// thread.
    /// </summary>
    public long SentBytes => Volatile.Read(ref _sentBytes);

    public double ProgressRatio =>
        _totalLength > 0 ? Math.Min(1.0, (double)SentBytes / _totalLength) : 0;

    /// <summary>
    /// Counts head and tail bytes as well, so this is true only after the closing boundary is
    /// written.
    /// </summary>
    public bool SentAll => SentBytes >= _totalLength;

    protected override bool TryComputeLength(out long length)
    {
        length = _totalLength;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        return SerializeToStreamAsync(stream, context, CancellationToken.None);
    }

    protected override async Task SerializeToStreamAsync(
        Stream stream,
        TransportContext? context,
        CancellationToken cancellationToken)
    {
        // Resetting the counter makes a resend start progress from zero instead of adding to it.
        _sentBytes = 0;
        await WriteBytesAsync(stream, BuildHead(), cancellationToken).ConfigureAwait(false);

        await using var file = new FileStream(
            _filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            _chunkSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[_chunkSize];
        int read;
        while ((read = await file.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                   .ConfigureAwait(false)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Bytes are counted after each write completes, so progress reflects data already
            // handed to the stream.
            Interlocked.Add(ref _sentBytes, read);
        }

        await WriteBytesAsync(stream, BuildTail(), cancellationToken).ConfigureAwait(false);
    }

    private byte[] BuildHead()
    {
        var lines = $"--{_boundary}\r\n" +
                    $"Content-Disposition: form-data; name=\"{_fieldName}\"; filename=\"{_fileName}\"\r\n" +
                    "Content-Type: application/octet-stream\r\n\r\n";
        return Encoding.UTF8.GetBytes(lines);
    }

    private byte[] BuildTail() =>
        Encoding.UTF8.GetBytes($"\r\n--{_boundary}--\r\n");

    private async Task WriteBytesAsync(Stream stream, byte[] bytes, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(bytes.AsMemory(), cancellationToken).ConfigureAwait(false);
        Interlocked.Add(ref _sentBytes, bytes.Length);
    }
}
