// PLACEHOLDER
namespace Copyless {
    internal class OcrBox : System.Windows.Forms.Form { public void ShowAt(System.Drawing.Rectangle r) { } }
}
