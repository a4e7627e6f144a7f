// Stand-in for Windows.Storage.Streams and Windows.Graphics.Imaging (WinRT): an in-memory
// stream, a writer into it and a decoder that reads it with System.Drawing.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IOutputStream { }

    public class InMemoryRandomAccessStream : IOutputStream, System.IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public IOutputStream GetOutputStreamAt(ulong position) { Seek(position); return this; }

        public void Seek(ulong position) { Data.Position = (long)position; }

        public void Dispose() { Data.Dispose(); }
    }

    public class DataWriter
    {
        private InMemoryRandomAccessStream stream;
        private readonly MemoryStream buffer = new MemoryStream();

        public DataWriter(IOutputStream outputStream) { stream = (InMemoryRandomAccessStream)outputStream; }

        public void WriteBytes(byte[] value) { buffer.Write(value, 0, value.Length); }

        // Moves the buffered bytes into the stream; the result is their count.
        public IAsyncOperation<uint> StoreAsync()
        {
            var s = stream.Data;
            var bytes = buffer.ToArray();
            buffer.SetLength(0);
            return new Operation<uint>(delegate { s.Write(bytes, 0, bytes.Length); return (uint)bytes.Length; });
        }

        public IOutputStream DetachStream() { var s = stream; stream = null; return s; }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0 }

    // The pixels as a GDI+ bitmap, which the OCR stand-in hands to tesseract.
    public class SoftwareBitmap : System.IDisposable
    {
        internal readonly Bitmap Pixels;

        internal SoftwareBitmap(Bitmap pixels) { Pixels = pixels; }

        public void Dispose() { Pixels.Dispose(); }
    }

    public class BitmapDecoder
    {
        private byte[] image;

        // Reads the image from the stream's position to its end.
        public static IAsyncOperation<BitmapDecoder> CreateAsync(Windows.Storage.Streams.InMemoryRandomAccessStream stream)
        {
            return new Operation<BitmapDecoder>(delegate
            {
                var rest = new MemoryStream();
                stream.Data.CopyTo(rest);
                return new BitmapDecoder { image = rest.ToArray() };
            });
        }

        // Bgra8 is GDI+'s 32bpp ARGB layout; the alpha mode makes no difference to the opaque
        // captures Ocr sends.
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
        {
            return new Operation<SoftwareBitmap>(delegate
            {
                using (var src = new Bitmap(new MemoryStream(image)))
                    return new SoftwareBitmap(src.Clone(new Rectangle(Point.Empty, src.Size), PixelFormat.Format32bppArgb));
            });
        }
    }
}
