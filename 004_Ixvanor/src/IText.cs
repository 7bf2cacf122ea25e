/*
 * Measures and shows on-screen text. The Show overloads narrow from foreground colour, background
 * colour and padding down to a single colour, and durationMs defaults to -1 in all three; Hide is
 * a separate call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ixvanor
{
    public interface IText : System.IDisposable
    {
        int MeasureWidth(string text);
        void Show(string text, Point location, Color foreColor, Color backColor, Padding backgndPadding, int durationMs = -1);
        void Show(string text, Point location, Color foreColor, Color backColor, int durationMs = -1);
        void Show(string text, Point location, Color color, int durationMs = -1);
        void Hide();
    }
}
