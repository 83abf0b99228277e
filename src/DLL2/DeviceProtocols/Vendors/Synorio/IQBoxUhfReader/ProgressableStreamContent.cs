/*
 * Builds an HTTP request body that writes an in-memory byte array to the request stream in chunks
 * of the configured buffer size, calling the progress callback after each chunk. Content-Length is
 * set in the constructor, and TryComputeLength reports the same array length.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;


namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader
{

    public class ProgressableStreamContent : HttpContent
    {
        private const int DefaultBufferSize = 4096; // Valor por defecto para el tamaño del buffer

        private readonly byte[] _content;
        private readonly int _bufferSize;
        private readonly Action<long, long> _progress;

        public ProgressableStreamContent(byte[] content, Action<long, long> progress, int bufferSize = DefaultBufferSize)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _progress = progress ?? throw new ArgumentNullException(nameof(progress));
            _bufferSize = bufferSize;
            Headers.ContentLength = content.Length;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // An empty array writes nothing and never calls the progress callback.
            long totalBytes = _content.Length;
            long bytesSent = 0;

            using (var ms = new MemoryStream(_content))
            {
                byte[] buffer = new byte[_bufferSize];
                int bytesRead;

                while ((bytesRead = await ms.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, bytesRead);
                    bytesSent += bytesRead;
                    // Arguments are bytes sent so far and the total; for example, 10000 bytes with
                    // a 4096 buffer report 4096, 8192, then 10000.
                    _progress(bytesSent, totalBytes);
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _content.Length;
            return true;
        }

    }

}
