/*
 * Stand-in for the parts of the Windows Runtime base API that the BLE code uses (Mono has no
 * Windows Runtime): the typed event handler, the async operation with its AsTask() extension, the
 * byte buffer with byte[].AsBuffer() and CryptographicBuffer.CopyToByteArray. An async operation
 * here wraps a .NET Task; a buffer wraps a byte array.
 */
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An operation that gives one result; callers wait on it through AsTask().</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;

        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        /// <summary>An operation whose work is already done.</summary>
        internal static AsyncOperation<TResult> Done(TResult result)
        {
            return new AsyncOperation<TResult>(System.Threading.Tasks.Task.FromResult(result));
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task;
        }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes handed to and from the Bluetooth API.</summary>
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>Wraps the array without copying it.</summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new ByteBuffer(source);
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        /// <summary>Copies the buffer's bytes into a new array; a null buffer gives null.</summary>
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer == null ? null : (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}
