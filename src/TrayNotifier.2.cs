using log4net;

using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.IO;

namespace DaldeLia
{
    /// <summary>
    /// Summary description for TrayNotifier.
    /// </summary>
    public class TrayNotifier : IDisposable
    {
        #region private Member
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string DefaultIconPrefix = "tellevex";
        private const string IconNameNormal = "-normal.ico";
        private const string IconNameError = "-error.ico";
        private const string IconNameNotify = "-notify.ico";
        private const string IconNameWorking = "-working.ico";

        private string mIconPrefix = null;
        private string mAppName = DefaultIconPrefix;

        private NotifyIcon mTrayIcon = null;

        private Icon mIconNormal = null;
        private Icon mIconError = null;
        private Icon mIconNotify = null;
        private Icon mIconWorking = null;

        private bool _disposed;
        #endregion

        #region public Member
        public event TrayIconLeftMouseClick TrayIconLeftMouseClick;
        public event TrayIconRightMouseClick TrayIconRightMouseClick;
        #endregion

        #region Constructor and Destructor

        public TrayNotifier() : this(null,null,null,false){}
        
        public TrayNotifier(string appName, string iconPrefix, Icon fallbackIcon, bool showBalloonTip)
        {
            Init(appName, iconPrefix, fallbackIcon, showBalloonTip);
        }
        #endregion

        #region private Methoden

        // gibt den Pfad zum tray icon aus, eines der beiden Pfade muss eine Datei ergeben
        // prefix: target
        // defaultPrefix: source
        string NotifyIconPath(string prefix, string defaultPrefix, string name, string defaultName)
        {
            string path = null;
            // Tries four paths in order: prefix+name, prefix+defaultName, defaultPrefix+name,
            // defaultPrefix+defaultName. Returns null when none exists, so callers must handle a
            // missing icon.
            if (!string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(name) && File.Exists(prefix + name))
            {
                path = prefix + name; // Prefix & Icon-Name
            }
            else if (!string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(defaultName) && File.Exists(prefix + defaultName))
            {
                path = prefix + defaultName; // Prefix & Default-Icon-Name
            }
            else if (!string.IsNullOrWhiteSpace(defaultPrefix) && !string.IsNullOrWhiteSpace(name) && File.Exists(defaultPrefix + name))
            {
                path = defaultPrefix + name; // Default-Prefix & Icon-Name
            }
            else if (!string.IsNullOrWhiteSpace(defaultPrefix) && !string.IsNullOrWhiteSpace(defaultName) && File.Exists(defaultPrefix + defaultName))
            {
                path = defaultPrefix + defaultName; // Default-Prefix & Default-Icon-Name
            }
            return path;
        }

        void Init(string appName, string iconPrefix, Icon fallbackIcon, bool showBalloonTip)
        {
            if (!string.IsNullOrEmpty(appName))
            {
                mAppName = appName;
            }

            if (!string.IsNullOrEmpty(iconPrefix))
                mIconPrefix = iconPrefix;
            else
                mIconPrefix = DefaultIconPrefix;

            // fallbackIcon stays the normal icon only when no normal icon file is found; it may be
            // null.
            mIconNormal = fallbackIcon;
            Size iconSize = SystemInformation.SmallIconSize;

            // No default name is passed here, so the normal icon never falls back to the error,
            // notify or working file.
            var normalPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameNormal, null);
            if (null != normalPath)
            {
                mIconNormal = new Icon(normalPath, iconSize);
            }

            // When no specific icon file exists, the search falls back to the normal icon file.
            // When that is missing too, the state shares the mIconNormal instance.
            var errorPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameError, IconNameNormal);
            mIconError = ((null == errorPath) ? mIconNormal : (new Icon(errorPath, iconSize)));

            var notifyPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameNotify, IconNameNormal);
            mIconNotify = ((null == notifyPath) ? mIconNormal : (new Icon(notifyPath, iconSize)));

            var workingPath = NotifyIconPath(mIconPrefix, DefaultIconPrefix, IconNameWorking, IconNameNormal);
            mIconWorking = ((null == workingPath) ? mIconNormal : (new Icon(workingPath, iconSize)));

            mTrayIcon = new System.Windows.Forms.NotifyIcon();
            // The icon starts in the notify state, not the normal state, until the first
            // UpdateInfo call.
            mTrayIcon.Icon = mIconNotify;
            mTrayIcon.Visible = true;
            mTrayIcon.MouseClick += new MouseEventHandler(OnTrayIconMouseClick);
            mTrayIcon.Text = mAppName;
            // Set even without showBalloonTip, so a later ShowBalloonTip call with no new text
            // still shows this start message.
            mTrayIcon.BalloonTipText = mAppName + " started";
            mTrayIcon.BalloonTipIcon = ToolTipIcon.Info;
            if (showBalloonTip)
            {
                // The timeout argument is 1 ms, so the system's own minimum display time applies.
                mTrayIcon.ShowBalloonTip(1);
            }
        }

        void OnTrayIconMouseClick(object sender, MouseEventArgs args)
        {
            // Buttons other than left and right raise no event.
            if ((MouseButtons.Left == args.Button) && (null != TrayIconLeftMouseClick))
            {
                TrayIconLeftMouseClick(sender, args);
            }

            if ((MouseButtons.Right == args.Button) && (null != TrayIconRightMouseClick))
            {
                TrayIconRightMouseClick(sender, args);
            }
        }
        #endregion

        #region public Methoden

        /// <summary>
        /// showBalloonTip: zum kurzen testen des DS, will per Default nicht, nerven, denke mal, da muessen
        /// wir nochmal drueber reden, hin oder her
        /// </summary>
        /// <param name="msgtext"></param>
        /// <param name="state"></param>
        public void UpdateInfo(string msgtext, TrayNotifierState state, bool showBalloonTip)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("TrayNotifier");
            }

            // Any value outside the four states keeps the current icon.
            switch (state)
            {
                case TrayNotifierState.Normal:
                    mTrayIcon.Icon = mIconNormal;
                    break;
                case TrayNotifierState.Error:
                    mTrayIcon.Icon = mIconError;
                    break;
                case TrayNotifierState.Notify:
                    mTrayIcon.Icon = mIconNotify;
                    break;
                case TrayNotifierState.Working:
                    mTrayIcon.Icon = mIconWorking;
                    break;
            }

            if (string.IsNullOrEmpty(msgtext))
                msgtext = mAppName;
            string Tooltiptext;
            // The tray tooltip text is limited to 63 characters. Longer text keeps the first and
            // last 30 characters around "...". For example, 100 characters become 30 + 3 + 30 =
            // 63.
            if (msgtext.Length > 63)
                Tooltiptext = (msgtext.Substring(0, 30) + "..." + msgtext.Substring((msgtext.Length - 30), 30));
            else
                Tooltiptext = msgtext;

            log.Debug("TrayNotifier " + state.ToString() + ": " + msgtext);
            // The balloon is shown only when the shortened tooltip differs from the current one.
            // Repeating the same message never pops another balloon, even with showBalloonTip set.
            if (!Tooltiptext.Equals(mTrayIcon.Text))
            {
                mTrayIcon.Text = Tooltiptext;
                if (showBalloonTip)
                {
                    // The balloon gets the full, unshortened message.
                    mTrayIcon.BalloonTipText = msgtext;
                    mTrayIcon.ShowBalloonTip(1);
                    log.Debug("ShowBalloonTip " + state.ToString() + ": " + msgtext);
                }
            }
        }

        #endregion

        #region IDisposable Members

        ~TrayNotifier()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Protected Methoden

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Set first, so repeated Dispose calls do nothing and UpdateInfo then throws.
                _disposed = true;
                // On the finalizer path the NotifyIcon may already be finalized, so it is only
                // touched from Dispose(). The Icon objects are never disposed here.
                if (disposing)
                {
                    // free managed components
                    if (mTrayIcon != null)
                    {
                        mTrayIcon.Dispose();
                    }
                    mTrayIcon = null;
                }
            }
        }
        #endregion
    }
}
