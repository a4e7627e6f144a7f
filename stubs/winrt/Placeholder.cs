// PLACEHOLDER - replaced by the real WinRT OCR stand-in.
using System; using System.Collections.Generic;
namespace Windows.Foundation {
    public enum AsyncStatus { Started, Completed, Canceled, Error }
    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> op, AsyncStatus status);
    public interface IAsyncOperation<T> { AsyncOperationCompletedHandler<T> Completed { get; set; } T GetResults(); Exception ErrorCode { get; } }
}
namespace Windows.Globalization { public class Language { public Language(string t) { LanguageTag = t; } public string LanguageTag { get; } } }
namespace Windows.Storage.Streams {
    public interface IOutputStream { }
    public class InMemoryRandomAccessStream { public IOutputStream GetOutputStreamAt(ulong p) { return null; } public void Seek(ulong p) { } }
    public class DataWriter { public DataWriter(IOutputStream s) { } public void WriteBytes(byte[] b) { } public Windows.Foundation.IAsyncOperation<uint> StoreAsync() { return null; } public IOutputStream DetachStream() { return null; } }
}
namespace Windows.Graphics.Imaging {
    public enum BitmapPixelFormat { Bgra8 = 87 } public enum BitmapAlphaMode { Premultiplied }
    public class SoftwareBitmap : IDisposable { public void Dispose() { } }
    public class BitmapDecoder { public static Windows.Foundation.IAsyncOperation<BitmapDecoder> CreateAsync(Windows.Storage.Streams.InMemoryRandomAccessStream s) { return null; }
        public Windows.Foundation.IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat f, BitmapAlphaMode a) { return null; } }
}
namespace Windows.Media.Ocr {
    public class OcrLine { public string Text { get; set; } }
    public class OcrResult { public IReadOnlyList<OcrLine> Lines { get; set; } }
    public class OcrEngine { public static IReadOnlyList<Windows.Globalization.Language> AvailableRecognizerLanguages { get { return new Windows.Globalization.Language[0]; } }
        public static uint MaxImageDimension { get { return 10000; } }
        public static OcrEngine TryCreateFromLanguage(Windows.Globalization.Language l) { return null; }
        public Windows.Foundation.IAsyncOperation<OcrResult> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap b) { return null; } }
}
