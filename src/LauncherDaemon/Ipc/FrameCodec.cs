/*
 * Frames byte payloads on a stream as a 4-byte little-endian length followed by that many body
 * bytes, capped at MaxFrameBytes. Reads go through ReadExactAsync, which loops until the requested
 * count has arrived, so partial reads from the pipe are joined together. A close before any header
 * byte is reported as null, and a close part-way through a frame throws. Writes send header then
 * body and flush, while WriteJsonAsync and DecodeUtf8 convert between strings and bodies as UTF-8.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Chaos.LauncherDaemon.Ipc
{
    /// <summary>
    /// Length-prefix JSON frame codec.
    ///
    /// On the wire: 4-byte little-endian uint32 length, then `length`
    /// bytes of UTF-8 JSON. Max 64 KB to bound memory under attack.
    /// </summary>
    internal static class FrameCodec
    {
        /// <summary>
        /// 64 * 1024 = 65536 bytes, enforced on both sides: a 65537-byte body is refused by
        /// WriteFrameAsync and by ReadFrameAsync.
        /// </summary>
        public const int MaxFrameBytes = 64 * 1024;

        /// <summary>
        /// Read one frame. Returns null on clean stream close.
        /// Throws on stream error / malformed frame.
        /// </summary>
        public static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken ct)
        {
            var header = new byte[4];
            if (!await ReadExactAsync(stream, header, 0, 4, ct).ConfigureAwait(false))
                return null;

            // Header bytes 10 00 00 00 decode to 16, and 00 01 00 00 to 256.
            uint len = (uint)(header[0]
                            | (header[1] << 8)
                            | (header[2] << 16)
                            | (header[3] << 24));

            // A zero length is a valid empty frame and reads no body bytes.
            if (len == 0) return new byte[0];
            // Checked before the body is allocated, so a header claiming a huge length costs no
            // more than the 4-byte header buffer.
            if (len > MaxFrameBytes)
                throw new InvalidDataException("frame too large: " + len);

            var body = new byte[len];
            // The header has already been read, so running out of data here is an error rather
            // than a clean close.
            if (!await ReadExactAsync(stream, body, 0, (int)len, ct).ConfigureAwait(false))
                throw new EndOfStreamException("unexpected EOF in body");

            return body;
        }

        public static async Task WriteFrameAsync(Stream stream, byte[] body, CancellationToken ct)
        {
            // A null body goes out as an empty frame, which is a header of four zero bytes.
            if (body == null) body = new byte[0];
            if (body.Length > MaxFrameBytes)
                throw new InvalidDataException("frame too large: " + body.Length);

            var hdr = new byte[4];
            uint len = (uint)body.Length;
            hdr[0] = (byte)(len & 0xff);
            hdr[1] = (byte)((len >> 8) & 0xff);
            hdr[2] = (byte)((len >> 16) & 0xff);
            hdr[3] = (byte)((len >> 24) & 0xff);

            await stream.WriteAsync(hdr, 0, 4, ct).ConfigureAwait(false);
            if (body.Length > 0)
                await stream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
            // The flush follows each frame so the peer can read it without waiting for more
            // writes.
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        public static Task WriteJsonAsync(Stream stream, string json, CancellationToken ct)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json ?? string.Empty);
            return WriteFrameAsync(stream, bytes, ct);
        }

        public static string DecodeUtf8(byte[] body)
        {
            return System.Text.Encoding.UTF8.GetString(body);
        }

        private static async Task<bool> ReadExactAsync(Stream stream, byte[] buf, int offset, int count, CancellationToken ct)
        {
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buf, offset + read, count - read, ct).ConfigureAwait(false);
                if (n <= 0)
                {
                    // Only an end of stream before the first byte is a clean close; a header cut
                    // off after one to three bytes throws instead.
                    if (read == 0 && count > 0) return false; // clean EOF before any read
                    throw new EndOfStreamException("unexpected EOF");
                }
                read += n;
            }
            return true;
        }
    }
}
