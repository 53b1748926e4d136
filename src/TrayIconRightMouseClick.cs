/*
 * Declares a handler with the standard WinForms mouse event signature for right clicks.
 */
using System.Windows.Forms;

namespace DaldeLia
{
    public delegate void TrayIconRightMouseClick(object sender, MouseEventArgs args);
}
