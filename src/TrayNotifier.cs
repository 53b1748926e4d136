/*
 * Shows an application icon in the system tray and switches its image and tooltip text according
 * to a state. Init resolves four icon files from a prefix plus fixed suffixes, falls back to a
 * default prefix and then to the normal icon or the caller's fallback icon, and creates the
 * NotifyIcon. Left and right clicks are passed on as separate events. UpdateInfo changes the icon,
 * shortens long text for the tooltip, and shows a balloon only when that text changes. Dispose
 * releases the tray icon and every file-loaded icon while leaving the caller's fallback icon
 * alone.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DaldeLia
{
    public class TrayNotifier : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        const String DefaultIconPrefix = "tellevex";
        const String IconNameNormal = "-normal.ico";
        const String IconNameError = "-error.ico";
        const String IconNameNotify = "-notify.ico";
        const String IconNameWorking = "-working.ico";

        String mAppName = "tellevex";
        String mIconPrefix;

        private NotifyIcon mTrayIcon;
        private Icon mIconNormal;
        private Icon mIconError;
        private Icon mIconNotify;
        private Icon mIconWorking;
        private Icon mFallbackIcon;

        private bool _disposed = false;

        public event TrayIconLeftMouseClick TrayIconLeftMouseClick;
        public event TrayIconRightMouseClick TrayIconRightMouseClick;

        public TrayNotifier()
        {
            Init(null, null, null, false);

        }

        public NotifyIcon TrayIcon
        {
            get { return mTrayIcon; }
        }

        public TrayNotifier(String appName, String iconPrefix, Icon fallbackIcon, bool showBalloonTip)
        {
            Init(appName, iconPrefix, fallbackIcon, showBalloonTip);
        }

        /// <summary>
        /// Tries four paths in order and returns the first that exists, or null. For prefix "app"
        /// and name "-error.ico" the order is app-error.ico, app-normal.ico, tellevex-error.ico,
        /// tellevex-normal.ico. Relative paths resolve against the current directory.
        /// </summary>
        private String NotifyIconPath(String prefix, String defaultPrefix, string name, string defaultName)
        {
            string result = null;
            if (!string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(name) && File.Exists(prefix + name))
            {
              result = prefix + name;
            }
            else if (!string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(defaultName) && File.Exists(prefix + defaultName))
            {
              result = prefix + defaultName;
            }
            else if (!string.IsNullOrWhiteSpace(defaultPrefix) && !string.IsNullOrWhiteSpace(name) && File.Exists(defaultPrefix + name))
            {
              result = defaultPrefix + name;
            }
            else if (!string.IsNullOrWhiteSpace(defaultPrefix) && !string.IsNullOrWhiteSpace(defaultName) && File.Exists(defaultPrefix + defaultName))
            {
              result = defaultPrefix + defaultName;
            }
            return result;
        }

        private void Init(String appName, String iconPrefix, Icon fallbackIcon, bool showBalloonTip)
        {
            if (!String.IsNullOrEmpty(appName))
            {
                this.mAppName = appName;
            }

            if (!String.IsNullOrEmpty(iconPrefix))
            {
                this.mIconPrefix = iconPrefix;
            }
            else
            {
                this.mIconPrefix = DefaultIconPrefix;
            }

            //images
            mIconNormal = mFallbackIcon = fallbackIcon;

            System.Drawing.Size dim = System.Windows.Forms.SystemInformation.SmallIconSize;
            String iconPath;
            
            // A null default name leaves only two candidates. If neither exists, mIconNormal stays
            // the fallback icon, which may be null.
            iconPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameNormal, null);
            if (iconPath != null)
            {
              mIconNormal = new Icon(iconPath, dim);
            }

            iconPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameError, IconNameNormal);
            // Without a file, the state icons reuse the mIconNormal object itself. Several fields
            // can therefore share one Icon, which is why Dispose de-duplicates them.
            mIconError = (iconPath == null) ? mIconNormal : new Icon(iconPath, dim);
            
            iconPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameNotify, IconNameNormal);
            mIconNotify = (iconPath == null) ? mIconNormal : new Icon(iconPath, dim);

            iconPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameWorking, IconNameNormal);
            mIconWorking = (iconPath == null) ? mIconNormal : new Icon(iconPath, dim);

            //system tray
            mTrayIcon = new NotifyIcon();
            mTrayIcon.Icon = mIconNotify; //first priority
            mTrayIcon.Visible = true;
            mTrayIcon.MouseClick += new MouseEventHandler(OnTrayIconMouseClick);

            mTrayIcon.Text = mAppName;
            mTrayIcon.BalloonTipText = mAppName + " started";
            mTrayIcon.BalloonTipIcon = ToolTipIcon.Info;

            if (showBalloonTip)
            {
                mTrayIcon.ShowBalloonTip(1);
            }
        }

        /// <summary>
        /// Only left and right buttons are forwarded; any other button is ignored.
        /// </summary>
        private void OnTrayIconMouseClick(Object sender, MouseEventArgs args)
        {        
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
              if (TrayIconLeftMouseClick != null)
              {
                this.TrayIconLeftMouseClick(sender, args);
              }
            }
            if (args.Button == System.Windows.Forms.MouseButtons.Right)
            {
              if (TrayIconRightMouseClick != null)
              {
                this.TrayIconRightMouseClick(sender, args);
              }
            }
        }

        /// <summary>
        /// Throws once disposed. A state outside the four handled values leaves the current icon
        /// unchanged.
        /// </summary>
        public void UpdateInfo(string msgtext, TrayNotifierState state, bool showBalloonTip)
        {
            if(_disposed)
              throw new ObjectDisposedException(nameof(TrayNotifier));

            // adapt the tray notifier to the state
            switch(state)
            {
            case TrayNotifierState.Normal: mTrayIcon.Icon = mIconNormal; break;
            case TrayNotifierState.Error: mTrayIcon.Icon = mIconError; break;
            case TrayNotifierState.Notify: mTrayIcon.Icon = mIconNotify; break;
            case TrayNotifierState.Working: mTrayIcon.Icon = mIconWorking; break;
            }

            if (string.IsNullOrEmpty(msgtext))
            {
                msgtext = mAppName;
            }

            String trayText;
            // Longer text is cut to its first 30 and last 30 characters around "...". A
            // 100-character message therefore becomes 63 characters.
            if (msgtext.Length > 63) //Systemsteuerung-Windows-Info-Infobereichelement, Text
            {
                trayText = msgtext.Substring(0, 30) + "..." + msgtext.Substring(msgtext.Length - 30, 30);
            }
            else
            {
                trayText = msgtext;
            }

            log.Debug($"TrayNotifier {state}: {msgtext}");

            //info balloon, only when changed
            if (!trayText.Equals(mTrayIcon.Text))
            {
                mTrayIcon.Text = trayText;
                if (showBalloonTip)
                {
                    mTrayIcon.BalloonTipText = msgtext;
                    mTrayIcon.ShowBalloonTip(1);

                    log.Debug($"ShowBalloonTip {state}: {msgtext}");
                }
            }
        }

        /// <summary>
        /// Only marks the object disposed; managed objects are not touched from the finalizer
        /// thread.
        /// </summary>
        ~TrayNotifier()
        {
            // Do not re-create Dispose clean-up code here.                
            // Calling Dispose(false) is optimal for readability and maintainability.                
            Dispose(false);
        }

        /// <summary>
        /// Disposes the TrayNotifier object, finalizing associated resources
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) below.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the TrayNotifier object
        /// </summary>
        /// <param name="disposing">Flag whether the disposal was explicit (true) or by GC (false)</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Set before releasing anything, so repeat calls do nothing and a later UpdateInfo
                // throws.
                _disposed = true;

                if (disposing)
                {
                    if (mTrayIcon != null)
                      mTrayIcon.Dispose();
                    mTrayIcon = null;
                    // Icons loaded from files are released; the caller's fallback icon stays its own.
                    foreach (Icon icon in new[] { mIconNormal, mIconError, mIconNotify, mIconWorking }.Distinct())
                      if (icon != mFallbackIcon) icon?.Dispose();
                }
            }
        }
    }
}
