/*
 * Declares a handler with the standard WinForms mouse event signature for left clicks.
 */
using System.Windows.Forms;

namespace DaldeLia
{
    public delegate void TrayIconLeftMouseClick(object sender, MouseEventArgs args);
}
