/*
 * Tests TrayNotifier's NotifyIcon. The tests read four private icons by reflection and check that
 * they are distinct and that the icon follows each state. A new notifier starts on the notify
 * icon, and Unchanged keeps the last one. Long tooltip text is cut in the middle and empty text
 * restores the title. Left and right clicks raise their own events, and UpdateInfo throws after
 * Dispose.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DaldeLia.Tests
{
    public class TrayNotifierTests
    {
        /// <summary>
        /// Reads a private instance field by its name, so renaming the icon fields in TrayNotifier
        /// breaks these tests.
        /// </summary>
        private static Icon IconOf(TrayNotifier notifier, string field)
        {
            return (Icon)typeof(TrayNotifier).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notifier);
        }

        [Fact]
        public void UpdateInfoShowsTheIconAndTooltipOfEachState()
        {
            using (var notifier = new TrayNotifier("DaldeLia test", null, null, false))
            {
                var fields = new[] { "mIconNormal", "mIconError", "mIconNotify", "mIconWorking" };
                var states = new[] { TrayNotifierState.Normal, TrayNotifierState.Error, TrayNotifierState.Notify, TrayNotifierState.Working };
                // Four distinct icons in the set prove that no two states share an icon object.
                Assert.Equal(4, new System.Collections.Generic.HashSet<Icon>(Array.ConvertAll(fields, f => IconOf(notifier, f))).Count);
                Assert.Same(IconOf(notifier, "mIconNotify"), notifier.TrayIcon.Icon);

                for (int i = 0; i < states.Length; i++)
                {
                    notifier.UpdateInfo("state " + i, states[i], false);
                    Assert.Same(IconOf(notifier, fields[i]), notifier.TrayIcon.Icon);
                }
                // After the loop the working icon is shown, and Unchanged must leave it there.
                notifier.UpdateInfo("unchanged", TrayNotifierState.Unchanged, false);
                Assert.Same(IconOf(notifier, "mIconWorking"), notifier.TrayIcon.Icon);

                // 100 characters with true as the last argument become 30 'a', "...", 30 'z' (63
                // characters): the 40 'm' in the middle are dropped.
                notifier.UpdateInfo(new string('a', 30) + new string('m', 40) + new string('z', 30), TrayNotifierState.Normal, true);
                Assert.Equal(new string('a', 30) + "..." + new string('z', 30), notifier.TrayIcon.Text);
                // Empty text falls back to the title passed to the constructor.
                notifier.UpdateInfo("", TrayNotifierState.Normal, false);
                Assert.Equal("DaldeLia test", notifier.TrayIcon.Text);
            }
        }

        [Fact]
        public void ClicksRaiseTheirEvents()
        {
            using (var notifier = new TrayNotifier())
            {
                int left = 0, right = 0;
                notifier.TrayIconLeftMouseClick += (sender, args) => left++;
                notifier.TrayIconRightMouseClick += (sender, args) => right++;
                // OnMouseClick is not public, so reflection calls it to raise clicks without a
                // real mouse.
                var onMouseClick = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);

                onMouseClick.Invoke(notifier.TrayIcon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
                onMouseClick.Invoke(notifier.TrayIcon, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0) });

                Assert.Equal(1, left);
                Assert.Equal(1, right);
            }
        }

        [Fact]
        public void UpdateInfoAfterDisposeThrows()
        {
            var notifier = new TrayNotifier();
            notifier.Dispose();
            Assert.Throws<ObjectDisposedException>(() => notifier.UpdateInfo("x", TrayNotifierState.Normal, false));
        }
    }
}
