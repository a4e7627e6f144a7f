// PLACEHOLDER
using System; using System.Drawing;
namespace Copyless {
    internal class SnipForm : System.Windows.Forms.Form { public SnipForm(Bitmap shot, Rectangle area, Action<Bitmap, Rectangle> done) { } }
}
