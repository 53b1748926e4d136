/*
 * Lists five tray notifier states; values run 0 through 4 in declaration order.
 */
namespace DaldeLia
{
    public enum TrayNotifierState
    {
        Unchanged,
        Normal,
        Error,
        Notify,
        Working
    }
}
