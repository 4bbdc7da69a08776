// Stand-in for WinRT Windows.Storage.Streams (and the IAsyncOperation of Windows.Foundation, with the AsTask of
// System.Runtime.WindowsRuntime): in-memory streams.
using System.IO;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    internal sealed class CompletedOperation<TResult>(TResult result) : IAsyncOperation<TResult>
    {
        public TResult GetResults() => result;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        // The operations here complete when they are created.
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation) => Task.FromResult(operation.GetResults());
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream : IDisposable
    {
    }

    public interface IRandomAccessStream : IOutputStream
    {
        ulong Size { get; }
        IOutputStream GetOutputStreamAt(ulong position);
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new();

        public ulong Size => (ulong)Data.Length;

        public IOutputStream GetOutputStreamAt(ulong position) => new OutputStreamAt(this, (long)position);

        public void Dispose() => Data.Dispose();
    }

    internal sealed class OutputStreamAt(InMemoryRandomAccessStream target, long position) : IOutputStream
    {
        internal void Write(byte[] bytes)
        {
            target.Data.Position = position;
            target.Data.Write(bytes, 0, bytes.Length);
            position += bytes.Length;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DataWriter(IOutputStream outputStream) : IDisposable
    {
        private readonly MemoryStream _buffer = new();

        public void WriteBytes(byte[] value) => _buffer.Write(value, 0, value.Length);

        // Commits the buffered bytes to the output stream; the result is the number of bytes stored.
        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] bytes = _buffer.ToArray();
            ((OutputStreamAt)outputStream).Write(bytes);
            _buffer.SetLength(0);
            return new CompletedOperation<uint>((uint)bytes.Length);
        }

        /// <summary>
        /// Does nothing and reports true, because StoreAsync has already written the bytes into
        /// memory. The WinRT call flushes the underlying stream.
        /// </summary>
        public IAsyncOperation<bool> FlushAsync() => new CompletedOperation<bool>(true);

        public void Dispose() => _buffer.Dispose();
    }

    public sealed class RandomAccessStreamReference
    {
        private RandomAccessStreamReference(IRandomAccessStream stream) => Stream = stream;

        internal IRandomAccessStream Stream { get; }

        public static RandomAccessStreamReference CreateFromStream(IRandomAccessStream stream) => new(stream);
    }
}
