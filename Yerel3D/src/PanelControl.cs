/*
 * Provides a WPF side panel for CorelDRAW that manages an account session and licence state, runs
 * external image and 3D tools on the current selection, and applies nesting layouts. Network work
 * runs on ThreadPool threads, and every UI change is sent back through the Dispatcher. The panel
 * shares several resources: the host Application object in _corelApp, an account file under
 * LocalApplicationData, and a Yerel3D folder in the temp directory that carries settings, exported
 * images and nesting JSON between the panel and the external processes. Each constructor reads the
 * session first. The Loaded event then starts the licence, announcement, update and
 * support-message checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using Microsoft.Win32;

namespace Yerel3D
{
    public partial class PanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which is why
        /// RegisterCorelInRot wraps the call in try/catch. The cookie returned in pdwRegister
        /// identifies the registration.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object punk, ref Guid rclsid, uint dwFlags, out int pdwRegister);

        /// <summary>
        /// Takes the cookie produced by RegisterActiveObject. PreserveSig = false again reports
        /// failure as an exception rather than a return value.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void RevokeActiveObject(int dwRegister, IntPtr pvReserved);

        /// <summary>
        /// With a null class name, FindWindowW matches on the window title alone and returns
        /// IntPtr.Zero when no top-level window has exactly that title.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
        private static extern IntPtr FindWindowNative(string lpClassName, string lpWindowName);

        /// <summary>
        /// The caller supplies the show command; the 3D handler passes the restore command so a
        /// minimised viewer comes back to normal size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Used right after ShowWindowNative to bring the existing 3D viewer in front of CorelDRAW.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindowNative(IntPtr hWnd);

        /// <summary>
        /// A return value of 0 means the file's signature verified under the given policy. LPStruct
        /// marshals the Guid as a pointer to a GUID, which is the form the native function expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Mirrors the native file-info block that WinVerifyTrust reads through WinTrustData.pFile.
        /// Sequential layout and Unicode marshalling make the path arrive as a wide-string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            /// <summary>
            /// Must hold the byte size of this struct, which IsSignedBySamePublisher sets from
            /// Marshal.SizeOf.
            /// </summary>
            public uint cbStruct;
            public string pcwszFilePath;
            /// <summary>
            /// Both stay IntPtr.Zero, so the verifier opens the file from pcwszFilePath itself.
            /// </summary>
            public IntPtr hFile, pgKnownSubject;
        }

        /// <summary>
        /// Field order and types must match the native trust-data layout exactly, because
        /// sequential layout is marshalled field by field; reordering or removing a field would
        /// shift every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            /// <summary>
            /// dwUIChoice and dwUnionChoice are the only nonzero values set here.
            /// fdwRevocationChecks stays 0.
            /// </summary>
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            /// <summary>
            /// Left at zero, so no state handle is kept and hWVTStateData never needs closing after
            /// the call.
            /// </summary>
            public uint dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// True when newFile carries a valid Authenticode signature from the publisher that signed
        /// currentFile, the module it would replace; an unsigned or missing module never matches.
        /// </summary>
        private static bool IsSignedBySamePublisher(string newFile, string currentFile)
        {
            // WinTrustData stores pFile as a raw pointer, so the file-info struct has to live in
            // unmanaged memory for the length of the call. The finally block releases it.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // StructureToPtr allocates a native copy of the path string inside the block.
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // free yet.
                Marshal.StructureToPtr(new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = newFile }, pFile, false);
                // No UI, a file choice, and the generic Authenticode policy.
                var data = new WinTrustData { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile };
                // Any nonzero result (unsigned, tampered or untrusted file) rejects the download
                // before the certificates are compared.
                if (WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) != 0) return false;
                // The match is decided by equal certificate Subject strings. CreateFromSignedFile
                // throws when currentFile is missing or unsigned, and the catch turns that into
                // false, so a module can only replace an existing signed one.
                return System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(newFile).Subject ==
                       System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(currentFile).Subject;
            }
            catch { return false; }
            finally
            {
                // DestroyStructure frees the marshalled path string held inside the block. It must
                // run before FreeHGlobal, which releases the block that stores that pointer.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }
        /// <summary>
        /// The host application object. It comes from the constructor argument or, when that is
        /// null, from GetActiveObject inside the image and 3D handlers. Most CorelDRAW work checks
        /// it for null first.
        /// </summary>
        private Corel.Interop.VGCore.Application _corelApp;
        /// <summary>
        /// Extrusion depth written into settings.json. The slider handler rounds it to a whole
        /// number.
        /// </summary>
        private double _thickness = 15.0;
        /// <summary>
        /// Second value in settings.json, also rounded to a whole number by its slider handler.
        /// </summary>
        private double _offset = 5.0;
        /// <summary>
        /// Written as a quoted string into settings.json next to thickness and offset.
        /// </summary>
        private string _material = "default";
        /// <summary>
        /// Either "smart" or "ultra2x", chosen by EnhanceMode_Checked and passed unquoted as the
        /// last argument to the enhance tool.
        /// </summary>
        private string _enhanceMode = "smart";
        /// <summary>
        /// Static, so one viewer process is tracked for the whole host process rather than per
        /// panel instance. BtnOneClick3D_Click reuses it or replaces it.
        /// </summary>
        private static Process _viewerProcess = null;
        /// <summary>
        /// Filled only when a valid licence result carries a referral code. While it is empty,
        /// BtnCopyReferral_Click shows a hint instead of copying.
        /// </summary>
        private string _currentReferralCode = "";
        /// <summary>
        /// Plan name from the last valid licence result. The value "monthly" switches on the ACM
        /// usage quota.
        /// </summary>
        private string _currentPlan = "trial";
        /// <summary>
        /// Target opened by PnlAnnouncement_Click. When it is empty, the click does nothing.
        /// </summary>
        private string _announcementLink = "";
        /// <summary>
        /// Replaced by ApplyUpdateResult only when the server sends a non-empty download_url, so
        /// this default stays in place otherwise.
        /// </summary>
        private string _latestDownloadUrl = "https://vendor-portal.example/Ixbetra3D_Setup.exe";
        /// <summary>
        /// Overwritten on every update check, falling back to the installed version when the server
        /// omits latest_version.
        /// </summary>
        private string _latestVersion = "1.0.0";
        /// <summary>
        /// File name that decides between in-place module replacement and running the full setup.
        /// It keeps its previous value when the server sends none.
        /// </summary>
        private string _latestTargetFile = "Ixbetra3D_Setup.exe";
        /// <summary>
        /// Overwritten on every check, possibly with an empty string, which hides the changelog
        /// section of the upgrade message.
        /// </summary>
        private string _latestChangelog = "";
        /// <summary>
        /// Set from has_update by ApplyUpdateResult. While it is false, the update button only
        /// triggers a fresh check.
        /// </summary>
        private bool _hasUpdateReady = false;
        /// <summary>
        /// Set from the eligible flag. When an update is ready, it chooses between downloading and
        /// sending the user to the pricing page.
        /// </summary>
        private bool _canAutoUpdate = false;
        /// <summary>
        /// Static cookie from RegisterActiveObject. Zero means not yet registered, which keeps
        /// RegisterCorelInRot from registering twice in one process.
        /// </summary>
        private static int _corelRotCookie = 0;
        /// <summary>
        /// Created once by InitSupportPolling, so later Loaded events do not stack extra timers.
        /// </summary>
        private DispatcherTimer _supportPollTimer = null;
        /// <summary>
        /// Highest unread count that has already opened the dialog automatically. It is reset to 0
        /// when the dialog closes, so messages that are still unread can open it again.
        /// </summary>
        private int _lastNotifiedSupportUnread = 0;
        /// <summary>
        /// True while the modal support dialog is shown. It blocks a second dialog and makes the
        /// poll skip its request.
        /// </summary>
        private bool _isSupportDialogOpen = false;
        /// <summary>
        /// Set on the UI thread before a poll is queued and cleared in the worker's finally block,
        /// so overlapping timer ticks do not send parallel requests.
        /// </summary>
        private bool _isCheckingSupport = false;
        /// <summary>
        /// Created lazily by StartNestingWatcher; StopNestingWatcher only pauses it.
        /// </summary>
        private DispatcherTimer _nestingWatcherTimer = null;
        /// <summary>
        /// Static lock guarding _isApplyingNesting. It is held only while the nesting file is
        /// claimed and during flag updates, not during the document edits.
        /// </summary>
        private static readonly object _nestingApplyLock = new object();
        /// <summary>
        /// Static busy flag shared by all panel instances: while a nesting layout is being applied,
        /// any further ApplyNestingFromJson call returns false at once.
        /// </summary>
        private static bool _isApplyingNesting = false;
        /// <summary>
        /// Ensures the ECut tab content is built only on the first visit.
        /// </summary>
        private bool _ecutTabInitialized = false;
        /// <summary>
        /// Wraps the native lookup so a P/Invoke failure reads as "no window" instead of throwing
        /// into the 3D handler.
        /// </summary>
        private static IntPtr FindWindowByTitle(string title)
        {
            try { return FindWindowNative(null, title); }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Sends one usage event without blocking the caller. The request runs on a pool thread and
        /// every failure is swallowed, so callers never see an error or a delay. The email comes
        /// from the account file, and an empty string is sent when no one is signed in.
        /// </summary>
        private static void SendTelemetry(string feature, string eventType = "use", string status = "success", string errorMsg = "")
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Same account file that InitAccountSession reads and BtnAccountAction_Click
                    // writes or deletes.
                    string accountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia", "user_account.txt");
                    string email = File.Exists(accountPath) ? File.ReadAllText(accountPath).Trim().ToLowerInvariant() : "";
                    // Only errorMsg is altered: quotes become apostrophes and line breaks become
                    // spaces, so its text stays inside one JSON string. The other values are
                    // inserted as given.
                    string safeError = (errorMsg ?? "").Replace("\"", "'").Replace("\r", " ").Replace("\n", " ");
                    // Doubled braces are literal braces in string.Format; the single-brace {0} to
                    // {4} placeholders are filled in order.
                    string payload = string.Format(
                        "{{\"email\":\"{0}\",\"feature\":\"{1}\",\"event_type\":\"{2}\",\"status\":\"{3}\",\"error_msg\":\"{4}\",\"corel_ver\":\"CorelDRAW\",\"os\":\"Windows\"}}",
                        email, feature, eventType, status, safeError);

                    // ServicePointManager.SecurityProtocol is process-wide, so this assignment,
                    // repeated before each request in this class, affects every later .NET request
                    // in the host process.
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D-Telemetry");
                        wc.UploadString("https://vendor-portal.example/api/telemetry/log", "POST", payload);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Opens the announcement link through the shell (default browser). Launch failures are
        /// ignored.
        /// </summary>
        public void PnlAnnouncement_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!string.IsNullOrEmpty(_announcementLink))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(_announcementLink) { UseShellExecute = true });
                }
                catch { }
            }
        }

        /// <summary>
        /// Fetches the current announcement on a pool thread and shows the panel only when the
        /// response is active and carries a non-empty message. The JSON is read by substring
        /// search, not by a parser, and any failure leaves the panel unchanged.
        /// </summary>
        private void CheckAnnouncementAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D");
                        wc.Encoding = System.Text.Encoding.UTF8;
                        string resStr = wc.DownloadString("https://vendor-portal.example/api/announcement/active");

                        // Accepts the flag with no space or exactly one space after the colon; any
                        // other spacing counts as inactive.
                        if (resStr.IndexOf("\"active\":true") >= 0 || resStr.IndexOf("\"active\": true") >= 0)
                        {
                            string msg = "";
                            // 11 is the length of the "message":" key prefix. For
                            // {"message":"Hi"}, the key starts at index 1, so reading starts at 12
                            // and stops at the next quote, giving Hi.
                            int msgIdx = resStr.IndexOf("\"message\":\"");
                            if (msgIdx != -1)
                            {
                                int startM = msgIdx + 11;
                                int endIdx = resStr.IndexOf("\"", startM);
                                if (endIdx != -1) msg = resStr.Substring(startM, endIdx - startM);
                            }
                            string link = "";
                            // 12 is the length of the "link_url":" prefix, read the same way as
                            // the message. A missing key leaves the link empty.
                            int linkIdx = resStr.IndexOf("\"link_url\":\"");
                            if (linkIdx != -1)
                            {
                                int startL = linkIdx + 12;
                                int endIdx = resStr.IndexOf("\"", startL);
                                if (endIdx != -1) link = resStr.Substring(startL, endIdx - startL);
                            }

                            // The link may be empty; the panel is shown as long as there is
                            // message text.
                            if (!string.IsNullOrEmpty(msg))
                            {
                                // Invoke runs the lambda on the UI thread and blocks this worker
                                // until it finishes. The null checks cover a panel whose named
                                // elements are not available.
                                this.Dispatcher.Invoke(() =>
                                {
                                    if (TxtAnnouncement != null && PnlAnnouncement != null)
                                    {
                                        TxtAnnouncement.Text = msg;
                                        _announcementLink = link;
                                        PnlAnnouncement.Visibility = System.Windows.Visibility.Visible;
                                    }
                                });
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Builds a share URL from the cached referral code, copies it to the clipboard and shows a
        /// two-second confirmation on the button. Clipboard errors are shown in the status line.
        /// </summary>
        private void BtnCopyReferral_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The code only exists after a successful licence check, so the user is pointed to
                // the sync button instead of copying an incomplete link.
                if (string.IsNullOrEmpty(_currentReferralCode))
                {
                    TxtStatus.Text = "⚠️ Davet kodunuz yükleniyor, lütfen '🔄 Eşitle' butonuna basın.";
                    return;
                }

                string shareUrl = "https://vendor-portal.example/?ref=" + _currentReferralCode;
                System.Windows.Clipboard.SetText(shareUrl);
                TxtStatus.Text = "✅ Davet linki kopyalandı! Arkadaşınız farklı PC'ye kurunca +3 gün (Max 15 gün) kazanırsınız.";

                if (BtnCopyReferral != null)
                {
                    BtnCopyReferral.Content = "✓ Kopyalandı!";
                    // One-shot timer: the handler stops it on the first tick and puts the button's
                    // label back after two seconds.
                    var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    t.Tick += (s2, e2) =>
                    {
                        t.Stop();
                        BtnCopyReferral.Content = "📋 Davet Linki";
                    };
                    t.Start();
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Kopyalama hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads the installed version from version.txt in the add-in's settings folder. A missing
        /// file, an empty file or any read error all give "1.0.0", so callers always receive a
        /// non-empty string.
        /// </summary>
        private static string GetInstalledVersion()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string versionFile = Path.Combine(appData, "LorneTia", "version.txt");
                if (File.Exists(versionFile))
                {
                    string v = File.ReadAllText(versionFile).Trim();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return "1.0.0";
        }

        /// <summary>
        /// Writes the version with a leading v or V removed and null treated as "1.0.0", so "
        /// v2.3.1 " is stored as 2.3.1. The folder is created if needed, and errors are ignored.
        /// </summary>
        private static void SaveInstalledVersion(string ver)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(appData, "LorneTia");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "version.txt"), (ver ?? "1.0.0").Trim().TrimStart('v', 'V'));
            }
            catch { }
        }

        /// <summary>
        /// InitializeComponent must come first so the named elements exist before
        /// InitAccountSession and ApplyLanguage touch them. Network checks wait for Loaded, which
        /// can fire again if the control is re-added, so they may run more than once.
        /// </summary>
        public PanelControl(object app)
        {
            InitializeComponent();
            InitAccountSession();
            ApplyLanguage();
            _corelApp = app as Corel.Interop.VGCore.Application;
            this.Loaded += (s, e) =>
            {
                // Translating again after load covers elements that only exist once the visual
                // tree is complete.
                ApplyLanguage();
                CheckLicenseAsync();
                CheckAnnouncementAsync();
                // Silent, so a startup check never opens a dialog; it only updates the
                // update-button state.
                CheckUpdateAsync(silent: true);
                InitSupportPolling();
            };
        }

        /// <summary>
        /// Leaves _corelApp null; the image and 3D handlers then try to find a running CorelDRAW
        /// instance through GetActiveObject.
        /// </summary>
        public PanelControl()
        {
            InitializeComponent();
            InitAccountSession();
            ApplyLanguage();
            this.Loaded += (s, e) =>
            {
                ApplyLanguage();
                CheckLicenseAsync();
                CheckAnnouncementAsync();
                CheckUpdateAsync(silent: true);
                InitSupportPolling();
            };
        }

        /// <summary>
        /// Applies the current language to the whole element tree and shows the language badge on
        /// the switch button. Errors are swallowed so a translation problem never stops
        /// construction.
        /// </summary>
        private void ApplyLanguage()
        {
            try
            {
                IxbetraLang.TranslateTree(this);
                if (BtnLangSwitch != null)
                    BtnLangSwitch.Content = IxbetraLang.DisplayBadge;
            }
            catch { }
        }

        /// <summary>
        /// Moves to the next language and translates the panel again at once.
        /// </summary>
        private void BtnLangSwitch_Click(object sender, RoutedEventArgs e)
        {
            IxbetraLang.CycleNext();
            ApplyLanguage();
        }

        /// <summary>
        /// Runs one poll right away and then every 20 seconds. The timer is created only once, so a
        /// repeated Loaded event adds an immediate poll but no second timer.
        /// </summary>
        private void InitSupportPolling()
        {
            try
            {
                CheckSupportMessagesAsync();
                if (_supportPollTimer == null)
                {
                    _supportPollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                    _supportPollTimer.Tick += (s, e) => CheckSupportMessagesAsync();
                    _supportPollTimer.Start();
                }
            }
            catch { }
        }

        private void BtnSupportChat_Click(object sender, RoutedEventArgs e)
        {
            OpenSupportDialog();
        }

        /// <summary>
        /// Shows the support dialog modally with the linked email and hardware fingerprint. The
        /// open flag prevents re-entry and pauses polling. In the finally block, the button goes
        /// back to its idle colours and label, whether the dialog closed normally or failed.
        /// </summary>
        private void OpenSupportDialog()
        {
            if (_isSupportDialogOpen) return;
            try
            {
                _isSupportDialogOpen = true;
                string email = IxbetraLicenseGuard.GetLinkedEmail();
                string hwid = IxbetraLicenseGuard.GetHardwareFingerprint();
                var dialog = new IxbetraSupportDialog(email, hwid);
                dialog.ShowDialog();
            }
            catch { }
            finally
            {
                _isSupportDialogOpen = false;
                _lastNotifiedSupportUnread = 0; // Reset count so it re-highlights if new messages arrive later
                if (BtnSupportChat != null && TxtSupportBtnLabel != null)
                {
                    BtnSupportChat.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
                    BtnSupportChat.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(167, 243, 208));
                    TxtSupportBtnLabel.Text = "💬 Destek & Öneri Hattı (Mesaj Yaz)";
                }
            }
        }

        /// <summary>
        /// Asks the server how many support replies are unread, without marking them read
        /// (mark_read is 0). When the count is positive, it highlights the button and may open the
        /// dialog. The guard flags are checked and set on the UI thread before the work is queued.
        /// </summary>
        private void CheckSupportMessagesAsync()
        {
            if (_isCheckingSupport || _isSupportDialogOpen) return;
            _isCheckingSupport = true;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string email = IxbetraLicenseGuard.GetLinkedEmail();
                    string hwid = IxbetraLicenseGuard.GetHardwareFingerprint();
                    // Nothing identifies the user, so there is nothing to ask about. The finally
                    // block still clears _isCheckingSupport.
                    if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(hwid)) return;

                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var wc = new System.Net.WebClient())
                    {
                        wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D-Support");
                        wc.Encoding = System.Text.Encoding.UTF8;

                        // Backslashes are escaped before quotes so the backslashes added for
                        // quotes are not doubled: a"b becomes a\"b, and a\b becomes a\\b.
                        string emailSafe = (email ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                        string hwidSafe = (hwid ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                        string reqJson = string.Format(
                            "{{\"email\":\"{0}\",\"hwid\":\"{1}\",\"mark_read\":0}}",
                            emailSafe, hwidSafe);

                        string resStr = wc.UploadString("https://vendor-portal.example/api/support/my-messages", "POST", reqJson);

                        int unread = 0;
                        int unreadIdx = resStr.IndexOf("\"unread_count\":");
                        if (unreadIdx != -1)
                        {
                            // 15 is the length of the "unread_count": prefix. Digits and spaces
                            // are collected, so ' 3,' gives "3". A sign or any other character
                            // ends the scan, and an empty or unparsable result leaves unread at 0.
                            int start = unreadIdx + 15;
                            int end = start;
                            while (end < resStr.Length && (char.IsDigit(resStr[end]) || resStr[end] == ' '))
                                end++;
                            int.TryParse(resStr.Substring(start, end - start).Trim(), out unread);
                        }

                        this.Dispatcher.Invoke(() =>
                        {
                            // A count of zero leaves the button as it is; only the dialog's close
                            // path resets the highlight.
                            if (unread > 0)
                            {
                                if (BtnSupportChat != null && TxtSupportBtnLabel != null)
                                {
                                    BtnSupportChat.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                                    BtnSupportChat.Foreground = System.Windows.Media.Brushes.White;
                                    TxtSupportBtnLabel.Text = string.Format("🔔 Destek Yanıtınız Var! ({0} Yeni Mesaj)", unread);
                                }
                                // Opens the dialog only when the count rises above the last one
                                // that already did. With last 0 and unread 2, it opens and stores
                                // 2, and a later poll returning 2 does nothing. Closing the dialog
                                // resets the value to 0, so two still-unread messages open it
                                // again on the next poll.
                                if (unread > _lastNotifiedSupportUnread && !_isSupportDialogOpen)
                                {
                                    _lastNotifiedSupportUnread = unread;
                                    // ShowDialog runs inside Invoke, so this worker stays blocked
                                    // until the dialog closes. _isCheckingSupport stays true all
                                    // that time, and timer ticks skip anyway because the dialog
                                    // flag is set.
                                    OpenSupportDialog();
                                }
                            }
                        });
                    }
                }
                catch { }
                finally
                {
                    _isCheckingSupport = false;
                }
            });
        }

        /// <summary>
        /// Shows a syncing message and then re-runs the full licence check, which replaces the
        /// message when it finishes.
        /// </summary>
        private void BtnSyncLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TxtLicenseStatus != null)
                    TxtLicenseStatus.Text = "Web sunucusuyla eşitleniyor...";
                CheckLicenseAsync();
            }
            catch { }
        }

        private void BtnRenewLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://vendor-portal.example/#pricing") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Web tarayıcısı açılamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the licence badge, status text, referral bar and feature buttons from the license
        /// guard. With no linked email, everything is locked at once on the calling thread.
        /// Otherwise ValidateLicense runs on a pool thread and the result is applied through the
        /// Dispatcher.
        /// </summary>
        private void CheckLicenseAsync()
        {
            string sessionEmail = IxbetraLicenseGuard.GetLinkedEmail();
            if (string.IsNullOrEmpty(sessionEmail))
            {
                // When called from the UI thread, Dispatcher.Invoke runs the lambda inline, so the
                // features are disabled before this method returns.
                this.Dispatcher.Invoke(() =>
                {
                    if (TxtLicenseBadge != null)
                    {
                        TxtLicenseBadge.Text = "🔒 Giriş Gerekli";
                        TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                    }
                    if (TxtLicenseStatus != null) TxtLicenseStatus.Text = "3 Günlük Ücretsiz Deneme için Giriş Yapın";
                    SetFeaturesEnabled(false);
                });
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    LicenseValidationResult res = IxbetraLicenseGuard.ValidateLicense(sessionEmail);
                    this.Dispatcher.Invoke(() =>
                    {
                        // A ban overrides everything else, including the hardware-ID display, and
                        // leaves the features disabled.
                        if (res.IsBanned)
                        {
                            if (TxtLicenseBadge != null)
                            {
                                TxtLicenseBadge.Text = "🚫 HESAP ASKIYA ALINDI";
                                TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                            }
                            if (TxtLicenseStatus != null) TxtLicenseStatus.Text = res.ErrorMessage ?? "Hesabınız askıya alınmıştır.";
                            SetFeaturesEnabled(false);
                            return;
                        }

                        if (TxtHwidShort != null && !string.IsNullOrEmpty(res.Hwid))
                        {
                            // IDs longer than 14 characters are cut to their first 14 plus "...";
                            // shorter ones are shown whole.
                            TxtHwidShort.Text = res.Hwid.Length > 14 ? res.Hwid.Substring(0, 14) + "..." : res.Hwid;
                        }

                        if (res.IsValid)
                        {
                            _currentPlan = res.Plan;
                            if (res.IsTrial)
                            {
                                // These branches use the badge and status elements without null
                                // checks. An exception here is rethrown from Invoke on the worker
                                // and swallowed by the catch below.
                                TxtLicenseBadge.Text = string.Format("⚡ Deneme Sürümü ({0} Gün Kaldı)", res.DaysLeft);
                                TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                                // The cached-licence flag only changes the wording; trial access
                                // is granted either way.
                                TxtLicenseStatus.Text = res.IsOfflineCached ? "Kasa Doğrulandı (Offline) • Aktif" : "Cihaz Doğrulandı • Tüm Özellikler Aktif";
                            }
                            else
                            {
                                string planName = "Profesyonel Lisans";
                                // Maps the plan code to a display name. "annual" and "yearly" are
                                // treated the same, and any unknown code keeps the generic
                                // professional label.
                                if (res.Plan == "monthly") planName = "Aylık Profesyonel";
                                else if (res.Plan == "annual" || res.Plan == "yearly") planName = "Yıllık Profesyonel";
                                else if (res.Plan == "lifetime") planName = "Ömür Boyu Profesyonel";

                                // More than 9000 remaining days is shown as unlimited, the same as
                                // a lifetime plan.
                                if (res.Plan == "lifetime" || res.DaysLeft > 9000)
                                {
                                    TxtLicenseBadge.Text = "👑 " + planName + " (Sınırsız)";
                                    TxtLicenseStatus.Text = "Limitsiz Erişim • Tam Sürüm Aktif";
                                }
                                else
                                {
                                    TxtLicenseBadge.Text = string.Format("🌟 {0} ({1} Gün Kaldı)", planName, res.DaysLeft);
                                    TxtLicenseStatus.Text = string.Format("Kalan Süre: {0} Gün • Tam Erişim", res.DaysLeft);
                                }
                                TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
                            }
                            BtnRenewLicense.Visibility = System.Windows.Visibility.Collapsed;

                            // The referral bar appears only when the server returned a code. A
                            // maximum of 0 or less is shown as 15, so a result with bonus 6,
                            // maximum 0 and 2 referrals reads 6/15 days (2 people).
                            if (PnlReferralBar != null && !string.IsNullOrEmpty(res.ReferralCode))
                            {
                                _currentReferralCode = res.ReferralCode;
                                int limitDays = res.ReferralMaxDays > 0 ? res.ReferralMaxDays : 15;
                                TxtReferralInfo.Text = string.Format("🎁 Davet: {0}/{1} Gün ({2} kişi)", res.ReferralBonusDays, limitDays, res.ReferralCount);
                                PnlReferralBar.Visibility = System.Windows.Visibility.Visible;
                            }

                            // Enabled only after a valid, unbanned result; every other path leaves
                            // the tools disabled.
                            SetFeaturesEnabled(true);
                        }
                        else
                        {
                            TxtLicenseBadge.Text = "🔒 Lisans Süreniz Sona Erdi!";
                            TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                            TxtLicenseStatus.Text = res.ErrorMessage ?? "Deneme süresi bitti. Lütfen lisans satın alınız.";
                            BtnRenewLicense.Visibility = System.Windows.Visibility.Visible;
                            SetFeaturesEnabled(false);
                        }
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Applies a licence reply given as raw JSON text. Keys are found by exact substring, each
        /// with one space after the colon. Trial or paid state comes from the plan key, days
        /// default to 3 and the hardware ID is shortened like in CheckLicenseAsync. Any exception
        /// leaves the UI unchanged.
        /// </summary>
        private void ApplyLicenseResult(string jsonOutput)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonOutput)) return;
                // Only the exact form with one space after the colon counts; "valid":true without
                // the space is treated as inactive.
                bool isActive = jsonOutput.IndexOf("\"valid\": true") >= 0;

                string hwidStr = "";
                int hwidIdx = jsonOutput.IndexOf("\"hwid\": \"");
                if (hwidIdx != -1)
                {
                    // 9 is the length of the "hwid": " prefix, so reading starts at the first
                    // character of the value and stops at its closing quote.
                    int start = hwidIdx + 9;
                    int endIdx = jsonOutput.IndexOf("\"", start);
                    if (endIdx != -1) hwidStr = jsonOutput.Substring(start, endIdx - start);
                }
                if (!string.IsNullOrEmpty(hwidStr) && TxtHwidShort != null)
                {
                    TxtHwidShort.Text = hwidStr.Length > 14 ? hwidStr.Substring(0, 14) + "..." : hwidStr;
                }

                if (isActive)
                {
                    int daysLeft = 3;
                    int daysIdx = jsonOutput.IndexOf("\"days_left\": ");
                    if (daysIdx != -1)
                    {
                        // 13 is the length of the "days_left": prefix. The number ends at the next
                        // comma, brace or line break, so "days_left": 12} gives "12".
                        int start = daysIdx + 13;
                        int endIdx = jsonOutput.IndexOfAny(new char[] { ',', '}', '\r', '\n' }, start);
                        if (endIdx != -1)
                        {
                            string daysStr = jsonOutput.Substring(start, endIdx - start).Trim();
                            // When parsing fails, TryParse sets daysLeft to 0, so a present but
                            // non-numeric value shows 0 days rather than the default 3.
                            int.TryParse(daysStr, out daysLeft);
                        }
                    }

                    // Only an exact trial plan string shows the trial badge. Any other active plan
                    // gets the generic professional badge, and its day count is not shown.
                    if (jsonOutput.IndexOf("\"plan\": \"trial\"") >= 0)
                    {
                        TxtLicenseBadge.Text = string.Format("⚡ Deneme Sürümü ({0} Gün Kaldı)", daysLeft);
                        TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                        TxtLicenseStatus.Text = "Cihaz Doğrulandı • Tüm Özellikler Aktif";
                    }
                    else
                    {
                        TxtLicenseBadge.Text = "🌟 Profesyonel Lisans (Aktif)";
                        TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
                        TxtLicenseStatus.Text = "Sınırsız Lisans Aktif • Tam Erişim";
                    }
                    BtnRenewLicense.Visibility = System.Windows.Visibility.Collapsed;
                    SetFeaturesEnabled(true);
                }
                else
                {
                    TxtLicenseBadge.Text = "🔒 Lisans Süreniz Sona Erdi!";
                    TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                    TxtLicenseStatus.Text = "Deneme süresi bitti. Lütfen lisans satın alınız.";
                    BtnRenewLicense.Visibility = System.Windows.Visibility.Visible;
                    SetFeaturesEnabled(false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Turns the five licensed tool buttons on or off together. Each reference is null-checked,
        /// so calls made before the named elements exist do nothing for those buttons.
        /// </summary>
        private void SetFeaturesEnabled(bool enabled)
        {
            if (BtnOneClick3D != null) BtnOneClick3D.IsEnabled = enabled;
            if (BtnEnhanceImage != null) BtnEnhanceImage.IsEnabled = enabled;
            if (BtnRemoveBg != null) BtnRemoveBg.IsEnabled = enabled;
            if (BtnNesting != null) BtnNesting.IsEnabled = enabled;
            if (BtnAcmDesigner != null) BtnAcmDesigner.IsEnabled = enabled;
        }

        /// <summary>
        /// Fires for either radio button: ultra mode only when the Ultra button is checked, smart
        /// mode otherwise, including when that button is missing.
        /// </summary>
        private void EnhanceMode_Checked(object sender, RoutedEventArgs e)
        {
            if (RbEnhanceUltra != null && RbEnhanceUltra.IsChecked == true)
                _enhanceMode = "ultra2x";
            else
                _enhanceMode = "smart";
        }

        /// <summary>
        /// Finds a Python interpreter by trying locations in a fixed order and returning the first
        /// file that exists: a bundled runtime, conda folders, registry entries, common install
        /// folders, then the PATH. When none is found, it returns the bare name python.exe, which
        /// leaves the lookup to process start.
        /// </summary>
        private string GetPythonExePath()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // 1. Bundled embedded runtime next to the add-in assembly (highest priority, self-contained)
            try
            {
                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(asmDir))
                {
                    string bundled = Path.Combine(asmDir, "runtime", "python.exe");
                    if (File.Exists(bundled)) return bundled;
                }
            }
            catch { }

            // 2. Conda/Miniconda standard locations
            string[] paths = new string[]
            {
                Path.Combine(userProfile, @"Miniconda3\python.exe"),
                Path.Combine(userProfile, @"miniconda3\python.exe"),
                Path.Combine(userProfile, @"Anaconda3\python.exe"),
                Path.Combine(userProfile, @"anaconda3\python.exe"),
                Path.Combine(programFiles, @"Yerel3D\python\python.exe"),
                @"C:\ProgramData\Miniconda3\python.exe",
                @"C:\ProgramData\Anaconda3\python.exe"
            };

            foreach (string p in paths)
            {
                if (File.Exists(p)) return p;
            }

            // 3. Windows Registry global resolution (HKLM and HKCU)
            try
            {
                // The current user is searched before the local machine, both through the 64-bit
                // registry view only.
                RegistryHive[] hives = new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
                foreach (RegistryHive hive in hives)
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (var coreKey = baseKey.OpenSubKey(@"Software\Python\PythonCore"))
                    {
                        if (coreKey != null)
                        {
                            string[] installs = coreKey.GetSubKeyNames();
                            // Versions are tried in the order the registry returns their subkeys,
                            // and the first usable one wins.
                            foreach (string verName in installs)
                            {
                                using (var installKey = coreKey.OpenSubKey(verName + @"\InstallPath"))
                                {
                                    if (installKey != null)
                                    {
                                        // ExecutablePath is preferred. Otherwise the key's default
                                        // value is used as the install folder, with python.exe
                                        // appended.
                                        object execPathObj = installKey.GetValue("ExecutablePath");
                                        if (execPathObj != null && File.Exists(execPathObj.ToString()))
                                            return execPathObj.ToString();

                                        object pathObj = installKey.GetValue("");
                                        if (pathObj != null)
                                        {
                                            string basePath = pathObj.ToString();
                                            string execPath = Path.Combine(basePath, "python.exe");
                                            if (File.Exists(execPath)) return execPath;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // 4. User LocalAppData standard Python directories
            string[] commonUserPaths = new string[]
            {
                Path.Combine(userProfile, @"miniconda3\python.exe"),
                Path.Combine(userProfile, @"anaconda3\python.exe"),
                Path.Combine(userProfile, @"Miniconda3\python.exe"),
                Path.Combine(userProfile, @"Anaconda3\python.exe"),
                Path.Combine(localAppData, @"Programs\Python\Python311\python.exe"),
                Path.Combine(localAppData, @"Programs\Python\Python312\python.exe"),
                Path.Combine(localAppData, @"Programs\Python\Python313\python.exe"),
                Path.Combine(localAppData, @"Programs\Python\Python310\python.exe"),
                Path.Combine(localAppData, @"Programs\Python\Python39\python.exe"),
                Path.Combine(programFiles, @"Python311\python.exe"),
                Path.Combine(programFiles, @"Python312\python.exe"),
                Path.Combine(programFiles, @"Python313\python.exe"),
                Path.Combine(programFiles, @"Python310\python.exe"),
                Path.Combine(programFiles, @"Python39\python.exe"),
                @"C:\Python311\python.exe",
                @"C:\Python312\python.exe",
                @"C:\Python310\python.exe",
                @"C:\Python39\python.exe",
                @"C:\ProgramData\Anaconda3\python.exe",
                @"C:\ProgramData\Miniconda3\python.exe"
            };

            foreach (string p in commonUserPaths)
            {
                if (File.Exists(p)) return p;
            }

            // 5. Global System PATH check (skip WindowsApps which is just an alias)
            string envPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            string[] pathDirs = envPath.Split(';');
            foreach (string dir in pathDirs)
            {
                try
                {
                    string cleanDir = dir.Trim();
                    // Path.Combine can throw for a PATH entry with invalid characters; the try
                    // around each entry skips it instead of ending the search.
                    if (cleanDir.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string combined = Path.Combine(cleanDir, "python.exe");
                    if (File.Exists(combined)) return combined;
                }
                catch { }
            }

            return "python.exe"; // Fallback direct command
        }

        /// <summary>
        /// Picks the enhance script: a copy already in the temp folder first, then a .py beside the
        /// assembly, then a compiled .pyc there. When none exists, it still returns the temp path,
        /// and the caller checks File.Exists before running anything.
        /// </summary>
        private string GetEnhanceScriptPath()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

            string script = Path.Combine(tempDir, "enhance_image.py");
            if (File.Exists(script)) return script;

            try
            {
                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string installScript = Path.Combine(asmDir, "enhance_image.py");
                if (File.Exists(installScript)) return installScript;

                string compiledScript = Path.Combine(asmDir, "enhance_image.pyc");
                if (File.Exists(compiledScript)) return compiledScript;
            }
            catch { }

            return script; // Default fallback
        }



        /// <summary>
        /// Picks the nesting script, looking beside the assembly first and then in the temp folder
        /// or a fixed path. As with the other script lookups, the returned path may not exist, so
        /// callers must check it.
        /// </summary>
        private string GetNestingScriptPath()
        {
            try
            {
                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string installScript = Path.Combine(asmDir, "nesting_window.py");
                if (File.Exists(installScript)) return installScript;

                string compiledScript = Path.Combine(asmDir, "nesting_window.pyc");
                if (File.Exists(compiledScript)) return compiledScript;
            }
            catch { }

            // Temp / local dev path fallback
            string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
            string script = Path.Combine(tempDir, "nesting_window.py");
            if (File.Exists(script)) return script;

            string localDevScript = @"I:\YAPAY ZEKA PROJELERİM\ALFA_CUT\alfa_gui.py";
            if (File.Exists(localDevScript)) return localDevScript;

            return script;
        }

        /// <summary>
        /// Opens the nesting window for a signed-in user. A licence refresh is started but not
        /// awaited, so the gate here is only a non-empty account file. If that file is missing, the
        /// user is prompted and the sign-in flow starts.
        /// </summary>
        private void BtnNesting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string accountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia", "user_account.txt");
                CheckLicenseAsync();
                if (!File.Exists(accountPath) || string.IsNullOrEmpty(File.ReadAllText(accountPath).Trim()))
                {
                    IxbetraAlertWindow.Show("Bu özelliği kullanabilmek için lütfen 'Giriş Yap' butonuna tıklayarak hesabınızı bağlayınız.", "Giriş Gerekli", false);
                    // Passing nulls is enough because the account handler ignores its sender and
                    // event arguments.
                    BtnAccountAction_Click(null, null);
                    return;
                }

                // OpenWindow may report progress from other threads, so the callback sends each
                // message to the UI thread before writing it to the status line.
                Action<string> statusCallback = (msg) =>
                {
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (TxtStatus != null) TxtStatus.Text = msg;
                        });
                    }
                    catch { }
                };

                IxbetraNativeNesting.OpenWindow(_corelApp, statusCallback);
                // Logged as success as soon as OpenWindow returns without throwing.
                SendTelemetry("nesting", "use", "success");
                TxtStatus.Text = "⚡ Ultra Hızlı Native Nesting açıldı.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Nesting açılırken hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Registers the host application once per process under a fixed class ID in the running
        /// object table. The static cookie stays 0 until the call succeeds, so a later call retries
        /// after a failure, and failures are ignored.
        /// </summary>
        private void RegisterCorelInRot()
        {
            try
            {
                if (_corelRotCookie == 0 && _corelApp != null)
                {
                    Guid rotClsid = new Guid("F35B0002-6F4C-417C-94C7-B06D2400E9C0");
                    RegisterActiveObject(_corelApp, ref rotClsid, 0, out _corelRotCookie);
                }
            }
            catch { }
        }

        /// <summary>
        /// The timer and its Tick handler are attached only once; every call just starts the timer
        /// again, so repeated starts do not add handlers.
        /// </summary>
        private void StartNestingWatcher()
        {
            try
            {
                if (_nestingWatcherTimer == null)
                {
                    _nestingWatcherTimer = new System.Windows.Threading.DispatcherTimer();
                    // DispatcherTimer ticks run on the UI thread, so the CorelDRAW calls in
                    // ApplyNestingFromJson stay on the thread that owns the panel.
                    _nestingWatcherTimer.Interval = TimeSpan.FromMilliseconds(400); // Watch every 400ms
                    _nestingWatcherTimer.Tick += NestingWatcherTimer_Tick;
                }
                _nestingWatcherTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Only stops the timer; it keeps its handler and interval for the next StartNestingWatcher
        /// call.
        /// </summary>
        private void StopNestingWatcher()
        {
            try
            {
                if (_nestingWatcherTimer != null)
                {
                    _nestingWatcherTimer.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Watches for nesting_apply.json in the temp Yerel3D folder and hands it to
        /// ApplyNestingFromJson. That method claims the file, so the next tick does not apply it
        /// again.
        /// </summary>
        private void NestingWatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
                string applyJsonPath = Path.Combine(tempDir, "nesting_apply.json");

                if (File.Exists(applyJsonPath))
                {
                    ApplyNestingFromJson(applyJsonPath);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves CorelDRAW shapes to the positions given in a nesting JSON file. First it claims
        /// the file by renaming it under the static lock. Then it reads and deletes the file,
        /// deserialises it, moves the shapes inside one command group, and writes
        /// nesting_status.json next to the input. Returns false when there is no document, when
        /// another apply is running, or when the file is missing, unreadable or invalid.
        /// </summary>
        public bool ApplyNestingFromJson(string jsonPath)
        {
            if (_corelApp == null || _corelApp.ActiveDocument == null) return false;

            string jsonContent = "";
            lock (_nestingApplyLock)
            {
                // The busy flag, not the lock, keeps a second caller out while this one edits the
                // document outside the lock.
                if (_isApplyingNesting) return false;
                if (!File.Exists(jsonPath)) return false;

                _isApplyingNesting = true;
                try
                {
                    // Atomic claim: whoever moves the file first processes it.
                    string processingPath = jsonPath + ".processing";
                    try
                    {
                        // File.Move throws when the destination exists, so a leftover .processing
                        // file from an earlier run is removed first.
                        if (File.Exists(processingPath))
                            File.Delete(processingPath);
                    }
                    catch { }

                    try
                    {
                        // The first move can fail while the writer still holds the file. The code
                        // waits 40 ms and tries once more; if the file is gone by then, another
                        // caller took it and this one backs off.
                        File.Move(jsonPath, processingPath);
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(40);
                        if (!File.Exists(jsonPath))
                        {
                            _isApplyingNesting = false;
                            return false;
                        }
                        // A second failure throws to the catch below, which clears the busy flag
                        // and returns false.
                        File.Move(jsonPath, processingPath);
                    }

                    // The content is read fully and the claimed file is deleted before any
                    // document work, so the same layout is never applied twice.
                    jsonContent = File.ReadAllText(processingPath, System.Text.Encoding.UTF8);
                    try { File.Delete(processingPath); } catch { }
                }
                catch
                {
                    _isApplyingNesting = false;
                    return false;
                }
            }

            // An empty file still counts as consumed, but nothing is applied and the flag is
            // released.
            if (string.IsNullOrEmpty(jsonContent))
            {
                lock (_nestingApplyLock) { _isApplyingNesting = false; }
                return false;
            }

            try
            {
                NestingApplyDto data = null;
                try
                {
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    data = serializer.Deserialize<NestingApplyDto>(jsonContent);
                }
                catch (Exception) { return false; }

                // This return and the one above still reach the outer finally, which clears the
                // busy flag.
                if (data == null || data.sheets == null) return false;

                Corel.Interop.VGCore.Document doc = _corelApp.ActiveDocument;
                bool oldOptimization = false;
                bool oldEventsEnabled = true;
                try
                {
                    // The previous settings are saved so the finally block can restore them.
                    // Optimization and disabled events reduce redraw and event traffic while many
                    // shapes move.
                    oldOptimization = _corelApp.Optimization;
                    oldEventsEnabled = _corelApp.EventsEnabled;
                    _corelApp.Optimization = true;
                    _corelApp.EventsEnabled = false;
                }
                catch { }

                int total_placed = 0;
                try
                {
                    try
                    {
                        // Groups every move in this apply into one undo step.
                        doc.BeginCommandGroup("IXBETRA 3D Nesting");

                        // Compute base offset anchor point on the physical CorelDRAW page
                        Corel.Interop.VGCore.Page activePage = doc.ActivePage;
                        // With use_page set, the page's left and bottom edges are the anchor;
                        // otherwise the default base values from the JSON are used.
                        double anchor_left_inch = data.use_page ? activePage.LeftX : data.default_base_left_inch;
                        double anchor_bottom_inch = data.use_page ? activePage.BottomY : data.default_base_bottom_inch;

                        // Load all shapes on page to quickly find Static IDs
                        ShapeRange allPageShapes = doc.ActivePage.Shapes.All();
                        // Indexes the page's shapes by StaticID so each placement is a dictionary
                        // lookup. A duplicate ID keeps the last shape seen, and a shape whose ID
                        // cannot be read is skipped.
                        Dictionary<int, Shape> staticIdToShape = new Dictionary<int, Shape>();
                        foreach (Shape shp in allPageShapes)
                        {
                            try
                            {
                                staticIdToShape[shp.StaticID] = shp;
                            }
                            catch { }
                        }

                        foreach (var sheetData in data.sheets)
                        {
                            // Container sheets carry their own base point. Every other sheet uses
                            // the shared anchor and is shifted right by its own offset_x_inch, so
                            // sheets sit side by side.
                            double base_left = sheetData.is_container ? sheetData.base_left_inch : anchor_left_inch;
                            double base_bottom = sheetData.is_container ? sheetData.base_bottom_inch : anchor_bottom_inch;
                            double sheetOffsetInch = sheetData.offset_x_inch;

                            // Draw bounding rectangle on sheet if requested
                            if (data.create_bbox && !sheetData.is_container)
                            {
                                try
                                {
                                    // Sheet size converts from millimetres to inches by dividing
                                    // by 25.4, so a 1220 × 2440 mm sheet becomes about 48.03 ×
                                    // 96.06.
                                    double tw_inch = data.sheet_w_mm / 25.4;
                                    double th_inch = data.sheet_h_mm / 25.4;
                                    // The frame starts at the sheet's shifted bottom-left corner,
                                    // with zero corner radii.
                                    Shape bboxShape = doc.ActiveLayer.CreateRectangle2(
                                        base_left + sheetOffsetInch, base_bottom,
                                        tw_inch, th_inch, 0, 0, 0, 0
                                    );
                                    bboxShape.Outline.SetProperties(
                                        -1, null,
                                        _corelApp.CreateRGBColor(220, 38, 38),
                                        null,
                                        null,
                                        cdrTriState.cdrUndefined,
                                        cdrTriState.cdrUndefined,
                                        cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps,
                                        cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin,
                                        -9999, 0, -1, 0, 0
                                    );
                                    // Sent to the back so the frame does not cover the placed
                                    // parts.
                                    bboxShape.OrderToBack();
                                }
                                catch { }
                            }

                            if (sheetData.placed_shapes != null)
                            {
                                foreach (var shp_data in sheetData.placed_shapes)
                                {
                                    Shape c = null;

                                    // IDs not collected in the dictionary are looked up once more
                                    // with FindShape on the active page. A shape still not found
                                    // is skipped without counting.
                                    if (!staticIdToShape.TryGetValue(shp_data.static_id, out c))
                                    {
                                        try
                                        {
                                            // Fallback scan
                                            c = doc.ActivePage.FindShape("", cdrShapeType.cdrNoShape, shp_data.static_id);
                                        }
                                        catch { }
                                    }

                                    if (c != null)
                                    {
                                        try
                                        {
                                            // Apply rotation and position; size is kept as is
                                            if (Math.Abs(c.RotationAngle - shp_data.target_rot) > 0.01)
                                                c.RotationAngle = shp_data.target_rot;
                                            c.LeftX = base_left + sheetOffsetInch + shp_data.target_left_inch;
                                            c.BottomY = base_bottom + shp_data.target_bottom_inch;
                                            // Counts only shapes whose rotation and position were
                                            // both set without an exception.
                                            total_placed++;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        doc.EndCommandGroup();
                    }
                    catch (Exception) { try { doc.EndCommandGroup(); } catch { } }
                }
                finally
                {
                    try
                    {
                        // Puts back the saved optimization and event settings, redraws, and zooms
                        // the active view to the current selection.
                        _corelApp.Optimization = oldOptimization;
                        _corelApp.EventsEnabled = oldEventsEnabled;
                        _corelApp.Refresh();
                        if (doc.ActiveWindow != null)
                        {
                            doc.ActiveWindow.ActiveView.ToFitSelection();
                            doc.ActiveWindow.Refresh();
                        }
                    }
                    catch { }
                }

                // Write back verification file
                try
                {
                    string tempDir = Path.GetDirectoryName(jsonPath);
                    // Written next to the input file with status "success" and the placed count,
                    // even when that count is 0. Write errors are ignored.
                    string statusPath = Path.Combine(tempDir, "nesting_status.json");
                    string resJson = "{\"status\": \"success\", \"count\": " + total_placed + ", \"message\": \"" + total_placed + " parça başarıyla yerleştirildi.\"}";
                    File.WriteAllText(statusPath, resJson, System.Text.Encoding.UTF8);
                }
                catch { }

                TxtStatus.Text = string.Format("✨ {0} parça dizilimi CorelDRAW sayfasına uygulandı!", total_placed);
                // Returns true after any successful read and deserialise, whatever number of
                // shapes actually moved.
                return true;
            }
            finally
            {
                // Clears the flag on every path after a successful claim, including returns inside
                // the try block.
                lock (_nestingApplyLock) { _isApplyingNesting = false; }
            }
        }

        /// <summary>
        /// Picks the ACM script, preferring a temp copy, then a .py or .pyc beside the assembly,
        /// then a fixed path. When none exists, it returns the temp path, which the caller checks.
        /// </summary>
        private string GetAcmScriptPath()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
            string script = Path.Combine(tempDir, "acm_window.py");

            // Headless Build veya Local Kurulum yönü (.pyc derlenmiş surum dahil)
            if (File.Exists(script)) return script;

            try
            {
                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string installScript = Path.Combine(asmDir, "acm_window.py");
                if (File.Exists(installScript)) return installScript;
                string compiledScript = Path.Combine(asmDir, "acm_window.pyc");
                if (File.Exists(compiledScript)) return compiledScript;
            }
            catch { }

            // YEDEK (Fallback): Program Files kurulumunda asmDir okunamazsa Desktop yolu
            string localDevScript = @"C:\Users\devuser\Desktop\Yeni klasör (4)\Yerel3D_Source\acm_window.py";
            if (File.Exists(localDevScript)) return localDevScript;

            return script;
        }

        /// <summary>
        /// Launches the ACM panel designer for a signed-in user. The native ACM executable beside
        /// the assembly is preferred; otherwise the Python script runs. Monthly plans are limited
        /// to 20 launches, counted in a local file.
        /// </summary>
        private void BtnAcmDesigner_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string accountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia", "user_account.txt");
                if (!File.Exists(accountPath) || string.IsNullOrEmpty(File.ReadAllText(accountPath).Trim()))
                {
                    IxbetraAlertWindow.Show("Bu özelliği kullanabilmek için lütfen 'Giriş Yap' butonuna tıklayarak hesabınızı bağlayınız.", "Giriş Gerekli", false);
                    BtnAccountAction_Click(null, null);
                    return;
                }

                // Kota kontrolü: aylık paket için 20 ACM tasarım limiti
                if (_currentPlan == "monthly")
                {
                    string usagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia", "acm_usage.txt");
                    int usageCount = 0;
                    if (File.Exists(usagePath))
                    {
                        // A missing or non-numeric file counts as 0 uses.
                        int.TryParse(File.ReadAllText(usagePath).Trim(), out usageCount);
                    }

                    if (usageCount >= 20)
                    {
                        IxbetraAlertWindow.Show("Aylık paketinizdeki 20 adet ACM Kompozit Panel kotasına ulaştınız.\nSınırsız kullanım için Yıllık veya Ömür Boyu pakete geçebilirsiniz.", "ACM Panel Kotası Doldu", false);
                        // This Process.Start(string) overload uses the framework's default shell
                        // setting; any failure is ignored after the quota alert.
                        try { Process.Start("https://vendor-portal.example/#pricing"); } catch { }
                        return;
                    }

                    usageCount++;
                    Directory.CreateDirectory(Path.GetDirectoryName(usagePath));
                    File.WriteAllText(usagePath, usageCount.ToString());
                }

                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // Native C# Motor IxbetraACM.exe kontrolü
                string nativeExe = Path.Combine(asmDir, "IxbetraACM.exe");

                ProcessStartInfo startInfo;
                // The native engine is started without a console; it gets no arguments and runs
                // from the assembly folder.
                if (File.Exists(nativeExe))
                {
                    startInfo = new ProcessStartInfo
                    {
                        FileName = nativeExe,
                        Arguments = "",
                        WorkingDirectory = asmDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                }
                else
                {
                    // Python fallback
                    string pyExe = GetPythonExePath();
                    // Replaces python.exe anywhere in the path with pythonw.exe, the windowless
                    // interpreter. CreateNoWindow is needed only when falling back to the console
                    // python.exe.
                    string pyw = pyExe.Replace("python.exe", "pythonw.exe");
                    string exe = File.Exists(pyw) ? pyw : pyExe;
                    string script = GetAcmScriptPath();

                    if (!File.Exists(script))
                    {
                        TxtStatus.Text = "Hata: IxbetraACM motoru bulunamadı.";
                        return;
                    }

                    startInfo = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = "\"" + script + "\"",
                        WorkingDirectory = Path.GetDirectoryName(script),
                        UseShellExecute = false,
                        CreateNoWindow = (exe == pyExe)
                    };
                }
                // The process is not tracked, so each click can start another designer.
                Process.Start(startInfo);
                SendTelemetry("acm_panel", "use", "success");
                TxtStatus.Text = "📐 ACM Kompozit 3D Tasarım penceresi açıldı.";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "ACM Tasarım açılırken hata: " + ex.Message;
            }
        }


        /// <summary>
        /// Picks the background-removal script. A .py beside the assembly is copied over the temp
        /// copy on every call and the temp path is returned, so runs always use the installed
        /// script. A failed copy still returns the temp path.
        /// </summary>
        private string GetRemoveBgScriptPath()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
            string script = Path.Combine(tempDir, "remove_bg.py");

            // Önce eklenti C# DLL yanındaki remove_bg.py (kendi versiyonu) ile mevcut
            // geçici dosyayı eşle. Böylece eski remove_bg.py artıkları asla çalışmaz.
            string asmDir = null;
            try { asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); } catch { }

            if (!string.IsNullOrEmpty(asmDir))
            {
                string installScript = Path.Combine(asmDir, "remove_bg.py");
                if (File.Exists(installScript))
                {
                    try { File.Copy(installScript, script, true); } catch { }
                    return script;
                }
            }

            // Only reached when no installed .py exists; an earlier temp copy is then used as is.
            if (File.Exists(script)) return script;

            if (!string.IsNullOrEmpty(asmDir))
            {
                string compiledScript = Path.Combine(asmDir, "remove_bg.pyc");
                if (File.Exists(compiledScript)) return compiledScript;
            }

            return script;
        }

        /// <summary>
        /// Sharpens each selected shape with an external tool. For each shape it exports a PNG,
        /// runs the native vision executable beside the assembly or the Python script, imports the
        /// result onto the same layer, and swaps it in for the original. All replacements share one
        /// command group.
        /// </summary>
        private void BtnEnhanceImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_corelApp == null)
                {
                    try
                    {
                        // The ProgID lookup finds a running CorelDRAW instance when the panel was
                        // created without one; any failure leaves _corelApp null.
                        _corelApp = (Corel.Interop.VGCore.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("CorelDRAW.Application");
                    }
                    catch { }
                }

                if (_corelApp == null || _corelApp.ActiveDocument == null)
                {
                    TxtStatus.Text = "CorelDRAW'da açık bir belge bulunamadı.";
                    return;
                }

                Corel.Interop.VGCore.Document doc = _corelApp.ActiveDocument;
                Corel.Interop.VGCore.ShapeRange shapesRange = doc.SelectionRange;

                if (shapesRange == null || shapesRange.Count == 0)
                {
                    TxtStatus.Text = "Lütfen netleştirmek istediğiniz bir resmi veya nesneyi seçin!";
                    return;
                }

                TxtStatus.Text = "⏳ Resim GPU netleştirme motoruna aktarılıyor...";

                string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                string nativeExe = Path.Combine(asmDir, "IxbetraVision.exe");
                string exe = GetPythonExePath();
                string script = GetEnhanceScriptPath();
                bool useNative = File.Exists(nativeExe);

                // Either the native executable or the script must exist. The Python interpreter
                // itself is not checked here, so a missing one surfaces as a start failure.
                if (!useNative && !File.Exists(script))
                {
                    TxtStatus.Text = "Hata: IxbetraVision motoru bulunamadı.";
                    return;
                }

                // One undo step for all replaced images; the finally block closes the group even
                // if the loop throws.
                doc.BeginCommandGroup("Resmi Netleştir");
                int enhancedCount = 0;

                try
                {
                    int count = shapesRange.Count;
                    // COM collections are 1-based, so the loop runs from 1 to Count inclusive,
                    // with Count read once before the selection changes.
                    for (int i = 1; i <= count; i++)
                    {
                        Corel.Interop.VGCore.Shape shape = shapesRange[i];
                        if (shape == null) continue;

                        // Position, size and layer are saved first because the original is deleted
                        // after the result is placed.
                        double x = shape.LeftX;
                        double y = shape.TopY;
                        double w = shape.SizeWidth;
                        double h = shape.SizeHeight;
                        Corel.Interop.VGCore.Layer originalLayer = shape.Layer;

                        // Clock ticks plus the loop index keep file names distinct for every shape
                        // in a run.
                        string uniqueId = DateTime.Now.Ticks.ToString() + "_" + i;
                        string exportPath = Path.Combine(tempDir, "input_" + uniqueId + ".png");
                        string outputPath = Path.Combine(tempDir, "enhanced_" + uniqueId + ".png");

                        // The export range is the selection, so selecting this shape alone limits
                        // the PNG to it.
                        shape.CreateSelection();
                        
                        StructExportOptions exportOptions = _corelApp.CreateStructExportOptions();
                        exportOptions.AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing;
                        exportOptions.ImageType = cdrImageType.cdrRGBColorImage;
                        exportOptions.Overwrite = true;
                        exportOptions.Transparent = true;

                        // Export at native bitmap resolution to avoid pre-upscale softening
                        try
                        {
                            if (shape.Type == cdrShapeType.cdrBitmapShape && shape.Bitmap != null)
                            {
                                int nativeW = shape.Bitmap.SizeWidth;
                                int nativeH = shape.Bitmap.SizeHeight;
                                if (nativeW > 0 && nativeH > 0)
                                {
                                    exportOptions.SizeX = nativeW;
                                    exportOptions.SizeY = nativeH;
                                }
                            }
                            else
                            {
                                // Non-bitmap shapes are rendered 2048 pixels wide with the aspect
                                // ratio kept.
                                exportOptions.SizeX = 2048;
                                exportOptions.MaintainAspect = true;
                            }
                        }
                        catch { }

                        // ExportEx only prepares the filter; Finish actually writes the PNG.
                        ExportFilter exportFilter = doc.ExportEx(exportPath, cdrFilter.cdrPNG, cdrExportRange.cdrSelection, exportOptions, null);
                        exportFilter.Finish();

                        if (File.Exists(exportPath))
                        {
                            // Native form: --enhance "input" "output" mode. Python form: "script"
                            // "input" "output" mode. Paths are quoted, the mode is not.
                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                FileName = useNative ? nativeExe : exe,
                                Arguments = useNative
                                    ? string.Format("--enhance \"{0}\" \"{1}\" {2}", exportPath, outputPath, _enhanceMode)
                                    : string.Format("\"{0}\" \"{1}\" \"{2}\" {3}", script, exportPath, outputPath, _enhanceMode),
                                WorkingDirectory = asmDir,
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true
                            };

                            // Sent before the tool runs, so it is logged as success whatever the
                            // outcome.
                            SendTelemetry("enhance_image", "use", "success");
                            using (Process proc = Process.Start(startInfo))
                            {
                                // Lower priority keeps CorelDRAW responsive. Setting it can fail
                                // if the process has already exited, which is ignored.
                                try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

                                // Pipe raporlarken deadlock'u onlemek icin ciktilari ayri thread'lerde okuyoruz
                                string stdout = "";
                                string stderr = "";
                                var outputTask = System.Threading.Tasks.Task.Run(() => { try { stdout = proc.StandardOutput.ReadToEnd(); } catch { } });
                                var errorTask = System.Threading.Tasks.Task.Run(() => { try { stderr = proc.StandardError.ReadToEnd(); } catch { } });

                                // Keep the UI responsive while waiting (max 120 s)
                                DateTime waitStart = DateTime.Now;
                                // Each pass pushes a nested dispatcher frame that ends once a
                                // Background-priority callback runs, which lets pending input and
                                // rendering be handled, then sleeps 30 ms. Clicks on the panel are
                                // handled during this wait, so handlers can re-enter.
                                while (!proc.HasExited && (DateTime.Now - waitStart).TotalSeconds < 120)
                                {
                                    System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
                                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                                        System.Windows.Threading.DispatcherPriority.Background,
                                        new System.Windows.Threading.DispatcherOperationCallback(delegate (object f)
                                        {
                                            ((System.Windows.Threading.DispatcherFrame)f).Continue = false;
                                            return null;
                                        }), frame);
                                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                                    System.Threading.Thread.Sleep(30);
                                }

                                if (!proc.HasExited)
                                {
                                    // After 120 seconds a still-running tool is killed.
                                    try { proc.Kill(); } catch { }
                                }

                                // Gives the output readers up to 3 seconds to finish so stdout and
                                // stderr are filled in before they are shown.
                                System.Threading.Tasks.Task.WaitAll(new[] { outputTask, errorTask }, 3000);

                                // A nonzero exit code or a missing output file shows stderr, or
                                // stdout when stderr is empty, and moves on to the next selected
                                // shape.
                                if (proc.ExitCode != 0 || !File.Exists(outputPath))
                                {
                                    TxtStatus.Text = "Hata: " + (string.IsNullOrEmpty(stderr) ? stdout : stderr);
                                    continue;
                                }
                            }

                            StructImportOptions importOptions = _corelApp.CreateStructImportOptions();
                            importOptions.MaintainLayers = true;
                            // Importing onto the original's layer, with layers kept, puts the
                            // result next to the shape it replaces.
                            ImportFilter importFilter = originalLayer.ImportEx(outputPath, cdrFilter.cdrPNG, importOptions);
                            importFilter.Finish();

                            // The imported image is normally the active shape; otherwise the first
                            // selected shape is taken.
                            Corel.Interop.VGCore.Shape newShape = doc.ActiveShape;
                            if (newShape == null && doc.SelectionRange.Count > 0)
                            {
                                newShape = doc.SelectionRange[1];
                            }

                            if (newShape != null)
                            {
                                // The result is placed behind the original and moved to its
                                // top-left corner, resized to its size, and then the original is
                                // deleted. A 100 × 50 shape at left 10 and top 200 is replaced by
                                // an image with the same box and stacking position.
                                newShape.OrderBackOf(shape);
                                newShape.LeftX = x;
                                newShape.TopY = y;
                                newShape.SetSize(w, h);

                                shape.Delete();
                                newShape.CreateSelection();
                                enhancedCount++;
                            }

                            // Temp files are removed only after a successful import; deletion
                            // errors are ignored.
                            try { File.Delete(exportPath); } catch { }
                            try { File.Delete(outputPath); } catch { }
                        }
                    }
                }
                finally
                {
                    doc.EndCommandGroup();
                }

                // When nothing was replaced, the status is overwritten only if it is empty or
                // still shows the progress text starting with ⏳, so a tool's error message stays
                // visible.
                if (enhancedCount > 0)
                {
                    TxtStatus.Text = string.Format("✨ Başarılı! {0} adet görsel tam çözünürlükte netleştirilip yenilendi.", enhancedCount);
                }
                else if (string.IsNullOrEmpty(TxtStatus.Text) || TxtStatus.Text.StartsWith("⏳"))
                {
                    TxtStatus.Text = "Resim netleştirilemedi. Lütfen seçimi kontrol edin.";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Removes image backgrounds with the same export, run, import and replace pipeline as
        /// BtnEnhanceImage_Click. The differences are the --remove-bg argument, the file prefixes,
        /// and a 1 or 0 flag from the subject-enhance checkbox in place of the mode.
        /// </summary>
        private void BtnRemoveBg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_corelApp == null)
                {
                    try
                    {
                        _corelApp = (Corel.Interop.VGCore.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("CorelDRAW.Application");
                    }
                    catch { }
                }

                if (_corelApp == null || _corelApp.ActiveDocument == null)
                {
                    TxtStatus.Text = "CorelDRAW'da açık bir belge bulunamadı.";
                    return;
                }

                Corel.Interop.VGCore.Document doc = _corelApp.ActiveDocument;
                Corel.Interop.VGCore.ShapeRange shapesRange = doc.SelectionRange;

                if (shapesRange == null || shapesRange.Count == 0)
                {
                    TxtStatus.Text = "Lütfen arka planını kaldırmak istediğiniz bir resmi seçin!";
                    return;
                }

                TxtStatus.Text = "⏳ Yapay zeka ile arka plan şeffaflaştırılıyor, lütfen bekleyin...";

                string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                string nativeExe = Path.Combine(asmDir, "IxbetraVision.exe");
                string exe = GetPythonExePath();
                string script = GetRemoveBgScriptPath();
                bool useNative = File.Exists(nativeExe);

                if (!useNative && !File.Exists(script))
                {
                    TxtStatus.Text = "Hata: IxbetraVision motoru bulunamadı.";
                    return;
                }

                // A missing checkbox counts as unchecked, which sends "0".
                bool enhanceSubject = (ChkEnhanceSubject != null && ChkEnhanceSubject.IsChecked == true);
                string enhanceSubjectArg = enhanceSubject ? "1" : "0";

                // All replacements form one undo step, closed in the finally block below.
                doc.BeginCommandGroup("Arka Planı Kaldır");
                int processedCount = 0;

                try
                {
                    int count = shapesRange.Count;
                    // The selection is walked from 1 to Count, as COM collections are 1-based.
                    for (int i = 1; i <= count; i++)
                    {
                        Corel.Interop.VGCore.Shape shape = shapesRange[i];
                        if (shape == null) continue;

                        double x = shape.LeftX;
                        double y = shape.TopY;
                        double w = shape.SizeWidth;
                        double h = shape.SizeHeight;
                        Corel.Interop.VGCore.Layer originalLayer = shape.Layer;

                        // Ticks plus the index keep each shape's input and output file names
                        // distinct.
                        string uniqueId = DateTime.Now.Ticks.ToString() + "_" + i;
                        string exportPath = Path.Combine(tempDir, "input_bg_" + uniqueId + ".png");
                        string outputPath = Path.Combine(tempDir, "nobg_" + uniqueId + ".png");

                        shape.CreateSelection();
                        
                        StructExportOptions exportOptions = _corelApp.CreateStructExportOptions();
                        exportOptions.AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing;
                        exportOptions.ImageType = cdrImageType.cdrRGBColorImage;
                        exportOptions.Overwrite = true;
                        exportOptions.Transparent = true;

                        // Export at native bitmap resolution to avoid pre-upscale softening
                        try
                        {
                            // Bitmaps export at their own pixel size; other shapes at 2048 pixels
                            // wide with the aspect ratio kept.
                            if (shape.Type == cdrShapeType.cdrBitmapShape && shape.Bitmap != null)
                            {
                                int nativeW = shape.Bitmap.SizeWidth;
                                int nativeH = shape.Bitmap.SizeHeight;
                                if (nativeW > 0 && nativeH > 0)
                                {
                                    exportOptions.SizeX = nativeW;
                                    exportOptions.SizeY = nativeH;
                                }
                            }
                            else
                            {
                                exportOptions.SizeX = 2048;
                                exportOptions.MaintainAspect = true;
                            }
                        }
                        catch { }

                        ExportFilter exportFilter = doc.ExportEx(exportPath, cdrFilter.cdrPNG, cdrExportRange.cdrSelection, exportOptions, null);
                        exportFilter.Finish();

                        if (File.Exists(exportPath))
                        {
                            // Native form: --remove-bg "input" "output" flag. Python form:
                            // "script" "input" "output" flag.
                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                FileName = useNative ? nativeExe : exe,
                                Arguments = useNative
                                    ? string.Format("--remove-bg \"{0}\" \"{1}\" {2}", exportPath, outputPath, enhanceSubjectArg)
                                    : string.Format("\"{0}\" \"{1}\" \"{2}\" {3}", script, exportPath, outputPath, enhanceSubjectArg),
                                WorkingDirectory = asmDir,
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true
                            };

                            SendTelemetry("remove_bg", "use", "success");
                            using (Process proc = Process.Start(startInfo))
                            {
                                try { proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }

                                // Pipe raporlarken deadlock'u onlemek icin ciktilari ayri thread'lerde okuyoruz
                                string stdout = "";
                                string stderr = "";
                                var outputTask = System.Threading.Tasks.Task.Run(() => { try { stdout = proc.StandardOutput.ReadToEnd(); } catch { } });
                                var errorTask = System.Threading.Tasks.Task.Run(() => { try { stderr = proc.StandardError.ReadToEnd(); } catch { } });

                                // Keep the UI responsive while waiting (max 120 s)
                                DateTime waitStart = DateTime.Now;
                                // Same 120-second wait as the enhance handler, pumping dispatcher
                                // frames so the panel keeps handling input.
                                while (!proc.HasExited && (DateTime.Now - waitStart).TotalSeconds < 120)
                                {
                                    System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
                                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                                        System.Windows.Threading.DispatcherPriority.Background,
                                        new System.Windows.Threading.DispatcherOperationCallback(delegate (object f)
                                        {
                                            ((System.Windows.Threading.DispatcherFrame)f).Continue = false;
                                            return null;
                                        }), frame);
                                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                                    System.Threading.Thread.Sleep(30);
                                }

                                if (!proc.HasExited)
                                {
                                    try { proc.Kill(); } catch { }
                                }

                                System.Threading.Tasks.Task.WaitAll(new[] { outputTask, errorTask }, 3000);

                                // On failure the tool's output is shown and the loop continues
                                // with the next shape.
                                if (proc.ExitCode != 0 || !File.Exists(outputPath))
                                {
                                    TxtStatus.Text = "Hata: " + (string.IsNullOrEmpty(stderr) ? stdout : stderr);
                                    continue;
                                }
                            }

                            StructImportOptions importOptions = _corelApp.CreateStructImportOptions();
                            importOptions.MaintainLayers = true;
                            ImportFilter importFilter = originalLayer.ImportEx(outputPath, cdrFilter.cdrPNG, importOptions);
                            importFilter.Finish();

                            Corel.Interop.VGCore.Shape newShape = doc.ActiveShape;
                            if (newShape == null && doc.SelectionRange.Count > 0)
                            {
                                newShape = doc.SelectionRange[1];
                            }

                            if (newShape != null)
                            {
                                // The transparent result takes the original's place and size; then
                                // the original is deleted and the new image selected.
                                newShape.OrderBackOf(shape);
                                newShape.LeftX = x;
                                newShape.TopY = y;
                                newShape.SetSize(w, h);

                                shape.Delete();
                                newShape.CreateSelection();
                                processedCount++;
                            }

                            try { File.Delete(exportPath); } catch { }
                            try { File.Delete(outputPath); } catch { }
                        }
                    }
                }
                finally
                {
                    doc.EndCommandGroup();
                }

                // The fallback message replaces only an empty status or the ⏳ progress text.
                if (processedCount > 0)
                {
                    TxtStatus.Text = string.Format("✨ Tebrikler! {0} adet resmin arka planı kaldırıldı ve şeffaf PNG olarak yerleştirildi.", processedCount);
                }
                else if (string.IsNullOrEmpty(TxtStatus.Text) || TxtStatus.Text.StartsWith("⏳"))
                {
                    TxtStatus.Text = "Arka plan kaldırılamadı. Lütfen geçerli bir resim seçtiğinizden emin olun.";
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Starts the 3D preview for the selected drawing. The handler requires a signed-in account
        /// and an open document with a selection. It exports the selection to current.svg through a
        /// curve-converted duplicate and writes settings.json. Then it either brings an existing
        /// viewer window forward or starts the native 3D model executable or viewer.py.
        /// </summary>
        private void BtnOneClick3D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string accountPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia", "user_account.txt");
                if (!File.Exists(accountPath) || string.IsNullOrEmpty(File.ReadAllText(accountPath).Trim()))
                {
                    IxbetraAlertWindow.Show("Bu özelliği kullanabilmek için lütfen 'Giriş Yap' butonuna tıklayarak hesabınızı bağlayınız.", "Giriş Gerekli", false);
                    BtnAccountAction_Click(null, null);
                    return;
                }

                if (_corelApp == null)
                {
                    try
                    {
                        _corelApp = (Corel.Interop.VGCore.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("CorelDRAW.Application");
                    }
                    catch { }
                }

                if (_corelApp == null || _corelApp.ActiveDocument == null)
                {
                    TxtStatus.Text = "CorelDRAW'da açık bir belge bulunamadı.";
                    return;
                }

                Corel.Interop.VGCore.Document doc = _corelApp.ActiveDocument;

                bool hasSelection = false;
                try
                {
                    // The active shape is checked first and Selection() only as a fallback; an
                    // exception in either probe just leaves hasSelection false.
                    if (doc.ActiveShape != null) hasSelection = true;
                }
                catch { }

                if (!hasSelection)
                {
                    try
                    {
                        if (doc.Selection() != null && doc.Selection().Shapes.Count > 0)
                            hasSelection = true;
                    }
                    catch { }
                }

                if (!hasSelection)
                {
                    TxtStatus.Text = "Lütfen CorelDRAW'da 3D yapmak istediğiniz çizimi seçin!";
                    return;
                }

                TxtStatus.Text = "Vektörler 3D modele aktarılıyor...";
                string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                string svgPath = Path.Combine(tempDir, "current.svg");

                // Export ONLY selected shape(s) as SVG — original engraved settings unchanged.
                ShapeRange sr = null;
                try
                {
                    sr = doc.SelectionRange;
                    if (sr != null && sr.Count > 0)
                    {
                        // The export uses a duplicate converted to curves so text and effects
                        // leave as plain paths without changing the originals. The finally block
                        // deletes the duplicate and reselects the original range even if the
                        // export throws.
                        ShapeRange tempDup = sr.Duplicate();
                        try
                        {
                            tempDup.ConvertToCurves();
                            tempDup.CreateSelection();
                            doc.Export(svgPath, cdrFilter.cdrSVG, cdrExportRange.cdrSelection);
                        }
                        finally
                        {
                            try { tempDup.Delete(); } catch { }
                            try { sr.CreateSelection(); } catch { }
                        }
                    }
                    else
                    {
                        // Reached when a selection was detected but SelectionRange is empty; the
                        // current selection is exported as it is.
                        doc.Export(svgPath, cdrFilter.cdrSVG, cdrExportRange.cdrSelection);
                    }
                }
                catch
                {
                    // Any failure in the duplicate path is retried once as a plain selection
                    // export; a second failure is shown and stops the handler.
                    try { doc.Export(svgPath, cdrFilter.cdrSVG, cdrExportRange.cdrSelection); }
                    catch (Exception exSvg)
                    {
                        TxtStatus.Text = "Dışa aktarma hatası: " + exSvg.Message;
                        return;
                    }
                }

                // Thickness and offset are whole numbers because the sliders round them, so
                // current-culture formatting gives plain digits such as 15 and 5. The format
                // matches SaveLiveParams.
                string settingsPath = Path.Combine(tempDir, "settings.json");
                string settingsJson = string.Format(
                    "{{\"thickness\":{0},\"offset\":{1},\"material\":\"{2}\"}}",
                    _thickness, _offset, _material);
                File.WriteAllText(settingsPath, settingsJson);

                TxtStatus.Text = "✅ 3D Model hazırlandı! Önizleme açılıyor...";
                string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string viewerScript = Path.Combine(asmDir, "viewer.py");
                string viewerTitle = "IXBETRA 3D - Profesyonel Kutu Harf & Tabela İstasyonu";

                // Kayıtlı 3D pencere varsa tekrar açma, var olanı öne getir
                IntPtr hWnd = FindWindowByTitle(viewerTitle);

                // An existing viewer is reused only when the tracked process is alive and a window
                // with exactly this title exists. In that case it is restored and focused, and no
                // new process starts.
                if (_viewerProcess != null && !_viewerProcess.HasExited && hWnd != IntPtr.Zero)
                {
                    try
                    {
                        ShowWindowNative(hWnd, 9); // SW_RESTORE (Minimize dahi olsa normale dondurur)
                        SetForegroundWindowNative(hWnd);
                    }
                    catch { }
                    return;
                }

                // Eski pencereyi oldur
                if (_viewerProcess != null && !_viewerProcess.HasExited)
                {
                    try { _viewerProcess.Kill(); } catch { }
                }

                string nativeExe = Path.Combine(asmDir, "Ixbetra3DModel.exe");
                ProcessStartInfo startInfo;
                // The native model executable is preferred; otherwise the Python interpreter runs
                // viewer.py from the assembly folder.
                if (File.Exists(nativeExe))
                {
                    startInfo = new ProcessStartInfo
                    {
                        FileName = nativeExe,
                        Arguments = "",
                        WorkingDirectory = asmDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                }
                else
                {
                    string pythonExe = GetPythonExePath();
                    startInfo = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = string.Format("\"{0}\"", viewerScript),
                        WorkingDirectory = asmDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                }
                // Stored in the static field so the next click can find it again, even from
                // another panel instance.
                _viewerProcess = Process.Start(startInfo);
                SendTelemetry("3d_convert", "use", "success");
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Hata: " + ex.Message;
            }
        }

        private void SliderThickness_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The value is rounded to a whole number and settings.json is rewritten on every
            // change, so the file always holds the latest slider values.
            _thickness = Math.Round(e.NewValue);
            SaveLiveParams();
        }

        private void SliderOffset_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            _offset = Math.Round(e.NewValue);
            SaveLiveParams();
        }

        private void Mat_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rewrites settings.json in the temp Yerel3D folder with the current thickness, offset and
        /// material, in the same format as BtnOneClick3D_Click. Errors are ignored.
        /// </summary>
        private void SaveLiveParams()
        {
            try
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                string settingsPath = Path.Combine(tempDir, "settings.json");
                string json = string.Format(
                    "{{\"thickness\":{0},\"offset\":{1},\"material\":\"{2}\"}}",
                    _thickness, _offset, _material);
                File.WriteAllText(settingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Writes the selected shapes to shapes_cache.json as millimetre geometry. The document
        /// unit is switched to inches so each size and position can be multiplied by 25.4: a 2-inch
        /// width becomes 50.8 mm. Each entry holds the shape's StaticID, the key
        /// ApplyNestingFromJson later uses to find it, plus its box, rotation, colour, type flags
        /// and outline polygons.
        /// </summary>
        private void ExportSelectedShapesFast(Corel.Interop.VGCore.Application app)
        {
            if (app == null || app.ActiveDocument == null) return;
            try
            {
                Corel.Interop.VGCore.Document doc = app.ActiveDocument;
                Corel.Interop.VGCore.cdrUnit oldUnit = doc.Unit;
                doc.Unit = Corel.Interop.VGCore.cdrUnit.cdrInch;
                Corel.Interop.VGCore.ShapeRange range = doc.SelectionRange;
                if (range == null || range.Count == 0)
                {
                    // An empty selection restores the unit and returns; the finally block still
                    // runs.
                    doc.Unit = oldUnit;
                    return;
                }

                string tempDir = Path.Combine(Path.GetTempPath(), "Yerel3D");
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);
                string cachePath = Path.Combine(tempDir, "shapes_cache.json");

                // Switched on here; the finally block sets optimization off, events on, and
                // refreshes.
                app.Optimization = true;
                app.EventsEnabled = false;

                StringBuilder sb = new StringBuilder();
                sb.Append("{\"timestamp\":").Append(DateTime.UtcNow.Ticks);
                sb.Append(",\"shapes\":[");
                double mmPerInch = 25.4;
                bool firstShape = true;
                // Invariant culture keeps '.' as the decimal separator, so the hand-built JSON
                // stays valid on systems that use a comma.
                var inv = System.Globalization.CultureInfo.InvariantCulture;

                for (int i = 1; i <= range.Count; i++)
                {
                    Corel.Interop.VGCore.Shape s = range[i];
                    if (s == null) continue;
                    // The comma goes before every shape except the first, which keeps the array
                    // valid when null entries are skipped.
                    if (!firstShape) sb.Append(",");
                    firstShape = false;

                    int staticId = s.StaticID;
                    double w_mm = s.SizeWidth * mmPerInch;
                    double h_mm = s.SizeHeight * mmPerInch;
                    double left_mm = s.LeftX * mmPerInch;
                    double bottom_mm = s.BottomY * mmPerInch;
                    double rot = s.RotationAngle;
                    string colorHex = GetSafeShapeColorHex(app, s);
                    bool isGroup = s.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape;

                    sb.Append("{");
                    sb.Append("\"static_id\":").Append(staticId).Append(",");
                    sb.Append("\"w_mm\":").Append(w_mm.ToString(inv)).Append(",");
                    sb.Append("\"h_mm\":").Append(h_mm.ToString(inv)).Append(",");
                    sb.Append("\"left_mm\":").Append(left_mm.ToString(inv)).Append(",");
                    sb.Append("\"bottom_mm\":").Append(bottom_mm.ToString(inv)).Append(",");
                    sb.Append("\"rot\":").Append(rot.ToString(inv)).Append(",");
                    sb.Append("\"color_hex\":\"").Append(colorHex).Append("\",");
                    sb.Append("\"is_group\":").Append(isGroup ? "true" : "false").Append(",");
                    sb.Append("\"is_bitmap\":").Append(s.Type == Corel.Interop.VGCore.cdrShapeType.cdrBitmapShape ? "true" : "false").Append(",");
                    sb.Append("\"subpaths\":[");
                    // The shape's own left and bottom in mm are the origin, so its subpath
                    // coordinates are relative to its bottom-left corner.
                    ExtractSubpathsJson(s, left_mm, bottom_mm, mmPerInch, sb);
                    sb.Append("]}");
                }
                sb.Append("]}");

                try { doc.Unit = oldUnit; } catch { }
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the opening brace.
                File.WriteAllText(cachePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    app.Optimization = false;
                    app.EventsEnabled = true;
                    app.Refresh();
                }
                catch { }
            }
        }

        /// <summary>
        /// Chooses one display colour as #RRGGBB. For a group, it checks up to 25 children
        /// recursively and returns the first colour that is not black or one of the listed whites.
        /// Failing that, it returns the last such neutral colour found, or the default when there
        /// is none. Other shapes report the outline colour, then a uniform fill colour, and fall
        /// back to the default.
        /// </summary>
        private string GetSafeShapeColorHex(Corel.Interop.VGCore.Application app, Corel.Interop.VGCore.Shape s)
        {
            if (s == null) return "#0284C7";
            try
            {
                if (s.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                {
                    string fallback = "#0284C7";
                    // Only the first 25 children are checked, which bounds the work for large
                    // groups.
                    int limit = Math.Min(25, s.Shapes.Count);
                    for (int i = 1; i <= limit; i++)
                    {
                        var child = s.Shapes[i];
                        if (child == null) continue;
                        string childHex = GetSafeShapeColorHex(app, child);
                        if (!string.IsNullOrEmpty(childHex) && childHex != "#0284C7")
                        {
                            if (childHex != "#000000" && childHex != "#FFFFFF" && childHex != "#FDFDFB" && childHex != "#FEFEFE")
                                return childHex;
                            fallback = childHex;
                        }
                    }
                    return fallback;
                }

                // The outline is checked before the fill, so a filled shape with a visible outline
                // reports the outline's colour.
                if (s.Outline != null && s.Outline.Type != Corel.Interop.VGCore.cdrOutlineType.cdrNoOutline)
                {
                    // The colour is copied into a new object before ConvertToRGB so the shape's
                    // own colour model is left unchanged.
                    Corel.Interop.VGCore.Color oc = app.CreateColor(null);
                    oc.CopyAssign(s.Outline.Color);
                    oc.ConvertToRGB();
                    // Each channel prints as two hex digits: red 255, green 128, blue 0 gives
                    // #FF8000.
                    return string.Format("#{0:X2}{1:X2}{2:X2}", oc.RGBRed, oc.RGBGreen, oc.RGBBlue);
                }

                if (s.Fill != null && s.Fill.Type == Corel.Interop.VGCore.cdrFillType.cdrUniformFill)
                {
                    Corel.Interop.VGCore.Color fc = app.CreateColor(null);
                    fc.CopyAssign(s.Fill.UniformColor);
                    fc.ConvertToRGB();
                    return string.Format("#{0:X2}{1:X2}{2:X2}", fc.RGBRed, fc.RGBGreen, fc.RGBBlue);
                }
            }
            catch { }
            return "#0284C7";
        }

        /// <summary>
        /// Appends one or more polygons, each a JSON array of [x,y] millimetre points relative to
        /// (left_mm, bottom_mm). Bitmaps and rectangles give their box, ellipses a sampled outline,
        /// curves their sampled subpaths and groups their children's polygons. Other shapes are
        /// traced from DisplayCurve or a curve-converted duplicate, and the box is the final
        /// fallback.
        /// </summary>
        private void ExtractSubpathsJson(Corel.Interop.VGCore.Shape s, double left_mm, double bottom_mm, double mmPerInch, System.Text.StringBuilder sb)
        {
            try
            {
                double w_mm = s.SizeWidth * mmPerInch;
                double h_mm = s.SizeHeight * mmPerInch;
                // Position relative to the origin passed in, so a child of a group is measured
                // from the top-level shape's corner.
                double rel_left = (s.LeftX * mmPerInch) - left_mm;
                double rel_bottom = (s.BottomY * mmPerInch) - bottom_mm;

                if (s.Type == Corel.Interop.VGCore.cdrShapeType.cdrBitmapShape ||
                    s.Type == Corel.Interop.VGCore.cdrShapeType.cdrRectangleShape)
                {
                    // Corners run bottom-left, bottom-right, top-right, top-left with two
                    // decimals. A 10 × 5 mm shape at the origin gives
                    // [[0.00,0.00],[10.00,0.00],[10.00,5.00],[0.00,5.00]].
                    sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[[{0:F2},{1:F2}],[{2:F2},{1:F2}],[{2:F2},{3:F2}],[{0:F2},{3:F2}]]",
                        rel_left, rel_bottom, rel_left + w_mm, rel_bottom + h_mm));
                    return;
                }

                if (s.Type == Corel.Interop.VGCore.cdrShapeType.cdrEllipseShape)
                {
                    // Passes the box's bottom-left corner; AppendEllipseJson works out the centre
                    // from it.
                    AppendEllipseJson(rel_left, rel_bottom, w_mm, h_mm, s.RotationAngle, sb);
                    return;
                }

                if (s.Type == Corel.Interop.VGCore.cdrShapeType.cdrCurveShape)
                {
                    // Curve node positions are absolute, so the same left_mm and bottom_mm are
                    // subtracted inside AppendCurveSubpathsJson.
                    AppendCurveSubpathsJson(s.Curve, left_mm, bottom_mm, mmPerInch, sb);
                    return;
                }

                if (s.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                {
                    bool firstPathAdded = false;
                    for (int i = 1; i <= s.Shapes.Count; i++)
                    {
                        var child = s.Shapes[i];
                        if (child != null)
                        {
                            // Each child writes into its own builder so a child that produces
                            // nothing adds no stray comma. A group that yields nothing falls back
                            // to its own box.
                            StringBuilder sbChild = new StringBuilder();
                            ExtractSubpathsJson(child, left_mm, bottom_mm, mmPerInch, sbChild);
                            if (sbChild.Length > 0)
                            {
                                if (firstPathAdded) sb.Append(",");
                                sb.Append(sbChild.ToString());
                                firstPathAdded = true;
                            }
                        }
                    }
                    if (!firstPathAdded)
                    {
                        sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "[[{0:F2},{1:F2}],[{2:F2},{1:F2}],[{2:F2},{3:F2}],[{0:F2},{3:F2}]]",
                            rel_left, rel_bottom, rel_left + w_mm, rel_bottom + h_mm));
                    }
                    return;
                }

                // Text or complex shape convert to curve
                try
                {
                    // DisplayCurve is tried first because it avoids duplicating and converting the
                    // shape.
                    Corel.Interop.VGCore.Curve directCurve = s.DisplayCurve;
                    if (directCurve != null && directCurve.SubPaths.Count > 0)
                    {
                        AppendCurveSubpathsJson(directCurve, left_mm, bottom_mm, mmPerInch, sb);
                        return;
                    }
                }
                catch { }

                Corel.Interop.VGCore.Shape tempDup = null;
                try
                {
                    // The duplicate is converted to curves and removed in the finally block, so
                    // the document keeps its original shape.
                    tempDup = s.Duplicate(0, 0);
                    tempDup.ConvertToCurves();
                    if (tempDup.Type == Corel.Interop.VGCore.cdrShapeType.cdrCurveShape)
                    {
                        AppendCurveSubpathsJson(tempDup.Curve, left_mm, bottom_mm, mmPerInch, sb);
                        return;
                    }
                    else if (tempDup.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                    {
                        // The flag stays true until the first curve child is written and then
                        // turns false. If it is still true after the loop, nothing was written and
                        // the code falls through to the box.
                        bool firstPathAdded = true;
                        for (int i = 1; i <= tempDup.Shapes.Count; i++)
                        {
                            var child = tempDup.Shapes[i];
                            if (child != null && child.Type == Corel.Interop.VGCore.cdrShapeType.cdrCurveShape)
                            {
                                if (!firstPathAdded) sb.Append(",");
                                firstPathAdded = false;
                                AppendCurveSubpathsJson(child.Curve, left_mm, bottom_mm, mmPerInch, sb);
                            }
                        }
                        if (!firstPathAdded) return;
                    }
                }
                catch { }
                finally
                {
                    if (tempDup != null)
                    {
                        try { tempDup.Delete(); } catch { }
                    }
                }

                // Reached when no curve could be extracted; the shape's box stands in for its
                // outline.
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[[{0:F2},{1:F2}],[{2:F2},{1:F2}],[{2:F2},{3:F2}],[{0:F2},{3:F2}]]",
                    rel_left, rel_bottom, rel_left + w_mm, rel_bottom + h_mm));
            }
            catch
            {
                // If extraction threw part-way, the box is computed again from the shape itself
                // and appended.
                double sw = s.SizeWidth * mmPerInch;
                double sh = s.SizeHeight * mmPerInch;
                double sl = (s.LeftX * mmPerInch) - left_mm;
                double sb_val = (s.BottomY * mmPerInch) - bottom_mm;
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[[{0:F2},{1:F2}],[{2:F2},{1:F2}],[{2:F2},{3:F2}],[{0:F2},{3:F2}]]",
                    sl, sb_val, sl + sw, sb_val + sh));
            }
        }

        /// <summary>
        /// Samples an ellipse as 36 points, one every 10 degrees, rotated by angleDeg about its
        /// centre. cx and cy are the box's bottom-left corner. For a 20 × 10 box at 0,0 with no
        /// rotation, the centre is 10,5, 0 degrees gives 20,5 and 90 degrees gives 10,10.
        /// </summary>
        private void AppendEllipseJson(double cx, double cy, double w, double h, double angleDeg, System.Text.StringBuilder sb)
        {
            double rx = w / 2.0, ry = h / 2.0;
            double centerX = cx + rx;
            double centerY = cy + ry;
            double rad = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            sb.Append("[");
            // Angles run from 0 to 350, so the polygon is not closed by repeating the first point.
            for (int angle = 0; angle < 360; angle += 10)
            {
                if (angle > 0) sb.Append(",");
                double ang = angle * Math.PI / 180.0;
                double unx = rx * Math.Cos(ang);
                double uny = ry * Math.Sin(ang);
                // Standard 2D rotation of the unrotated offset about the centre, using the cosine
                // and sine computed once above.
                double dx = unx * cos - uny * sin;
                double dy = unx * sin + uny * cos;
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[{0:F2},{1:F2}]", centerX + dx, centerY + dy));
            }
            sb.Append("]");
        }

        /// <summary>
        /// Writes each non-empty subpath as one point array. Every segment adds its start node, and
        /// curved segments also add 8 sampled points from their cubic Bézier curve. Subpaths
        /// without segments are skipped, and commas go only between written subpaths and points.
        /// </summary>
        private void AppendCurveSubpathsJson(Corel.Interop.VGCore.Curve crv, double left_mm, double bottom_mm, double mmPerInch, System.Text.StringBuilder sb)
        {
            if (crv == null || crv.SubPaths.Count == 0) return;
            bool firstSub = true;
            for (int j = 1; j <= crv.SubPaths.Count; j++)
            {
                var sub = crv.SubPaths[j];
                if (sub == null || sub.Segments.Count == 0) continue;
                if (!firstSub) sb.Append(",");
                firstSub = false;
                sb.Append("[");
                bool firstPt = true;
                for (int k = 1; k <= sub.Segments.Count; k++)
                {
                    var seg = sub.Segments[k];
                    var n1 = seg.StartNode;
                    double x0 = (n1.PositionX * mmPerInch) - left_mm;
                    double y0 = (n1.PositionY * mmPerInch) - bottom_mm;

                    if (!firstPt) sb.Append(",");
                    firstPt = false;
                    sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[{0:F2},{1:F2}]", x0, y0));

                    if (seg.Type == Corel.Interop.VGCore.cdrSegmentType.cdrCurveSegment)
                    {
                        try
                        {
                            double cp1x = (seg.StartingControlPointX * mmPerInch) - left_mm;
                            double cp1y = (seg.StartingControlPointY * mmPerInch) - bottom_mm;
                            double cp2x = (seg.EndingControlPointX * mmPerInch) - left_mm;
                            double cp2y = (seg.EndingControlPointY * mmPerInch) - bottom_mm;
                            var n2 = seg.EndNode;
                            double x1 = (n2.PositionX * mmPerInch) - left_mm;
                            double y1 = (n2.PositionY * mmPerInch) - bottom_mm;

                            const int steps = 8;
                            for (int s = 1; s <= steps; s++)
                            {
                                // t runs from 1/9 to 8/9 in eight steps, so only interior points
                                // are added; the endpoints are segment nodes, written as start
                                // nodes.
                                double t = (double)s / (steps + 1);
                                double mt = 1.0 - t;
                                // Cubic Bernstein form: (1−t)³·P0 + 3(1−t)²t·C1 + 3(1−t)t²·C2 +
                                // t³·P1, applied to x and y separately.
                                double px = mt * mt * mt * x0 + 3.0 * mt * mt * t * cp1x + 3.0 * mt * t * t * cp2x + t * t * t * x1;
                                double py = mt * mt * mt * y0 + 3.0 * mt * mt * t * cp1y + 3.0 * mt * t * t * cp2y + t * t * t * y1;
                                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                    ",[{0:F2},{1:F2}]", px, py));
                            }
                        }
                        catch { }
                    }
                }
                sb.Append("]");
            }
        }

        /// <summary>
        /// Shows the sign-in state from the account file. A non-empty email shows the signed-in
        /// name, a coloured dot and the "Çıkış" button text; otherwise the signed-out labels
        /// appear. BtnAccountAction_Click reads that button text to decide between sign-in and
        /// sign-out. Emails over 18 characters show their first 16 plus "...".
        /// </summary>
        private void InitAccountSession()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string accountPath = Path.Combine(appData, "LorneTia", "user_account.txt");
                if (File.Exists(accountPath))
                {
                    string linkedEmail = File.ReadAllText(accountPath).Trim();
                    if (!string.IsNullOrEmpty(linkedEmail))
                    {
                        if (TxtUserTitle != null)
                        {
                            TxtUserTitle.Text = "👤 " + (linkedEmail.Length > 18 ? linkedEmail.Substring(0, 16) + "..." : linkedEmail);
                        }
                        if (UserDot != null) UserDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                        if (BtnAccountAction != null) BtnAccountAction.Content = "Çıkış";
                        return;
                    }
                }
                if (TxtUserTitle != null) TxtUserTitle.Text = "👤 Hesabım (Giriş Yapılmadı)";
                if (UserDot != null) UserDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                if (BtnAccountAction != null) BtnAccountAction.Content = "Giriş Yap";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Acts on the button text. "Çıkış" deletes the account file and refreshes the session and
        /// licence. Otherwise a sign-in starts: the browser opens with a new session code and a
        /// dialog returns a verified email. The account-details reply then decides whether the
        /// email is saved.
        /// </summary>
        private void BtnAccountAction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string accountPath = Path.Combine(appData, "LorneTia", "user_account.txt");

                if (BtnAccountAction != null && BtnAccountAction.Content != null && BtnAccountAction.Content.ToString() == "Çıkış")
                {
                    if (File.Exists(accountPath))
                    {
                        File.Delete(accountPath);
                    }
                    InitAccountSession();
                    CheckLicenseAsync();
                    IxbetraAlertWindow.Show("Hesap oturumu başarıyla kapatıldı.", "IXBETRA 3D", true);
                    return;
                }

                // The "N" format gives 32 hex digits without dashes. The code is URL-escaped for
                // the browser link and handed to the prompt dialog, which must be able to match
                // it.
                string sessionCode = "CTXAUTH_" + Guid.NewGuid().ToString("N");
                string authUrl = "https://vendor-portal.example/?corel_auth=1&auth_token=" + Uri.EscapeDataString(sessionCode);
                try
                {
                    Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
                }
                catch { }

                string verifiedEmail = IxbetraAccountDialog.Prompt("", sessionCode);
                // A null result, or one of three characters or fewer after trimming, is treated as
                // a cancel, and nothing is saved.
                if (string.IsNullOrEmpty(verifiedEmail) || verifiedEmail.Trim().Length <= 3) return;
                verifiedEmail = verifiedEmail.Trim().ToLowerInvariant();

                bool accountFound = false;
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D");
                        wc.Encoding = System.Text.Encoding.UTF8;
                        string detailsUrl = "https://vendor-portal.example/api/account/details?email=" + Uri.EscapeDataString(verifiedEmail);
                        string resStr = wc.DownloadString(detailsUrl);

                        // A banned account locks the features and returns without saving the
                        // email. Called from the UI thread, Invoke runs this inline.
                        if (resStr.IndexOf("\"banned\":true") >= 0 || resStr.IndexOf("\"banned\": true") >= 0)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                if (TxtLicenseBadge != null)
                                {
                                    TxtLicenseBadge.Text = "🚫 HESAP ASKIYA ALINDI";
                                    TxtLicenseBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                                }
                                if (TxtLicenseStatus != null) TxtLicenseStatus.Text = "Hesabınız askıya alınmıştır. Destek ile iletişime geçiniz.";
                                SetFeaturesEnabled(false);
                            });
                            return;
                        }

                        // The found and access flags are matched case-insensitively, with or
                        // without one space after the colon.
                        if (resStr.IndexOf("\"found\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            resStr.IndexOf("\"found\": true", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            accountFound = true;
                        }

                        bool hasAccess = resStr.IndexOf("\"trial_active\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         resStr.IndexOf("\"trial_active\": true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         resStr.IndexOf("\"is_valid\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                         resStr.IndexOf("\"is_valid\": true", StringComparison.OrdinalIgnoreCase) >= 0;

                        // A found account without access is still saved and signed in, with a
                        // notice that the trial or subscription has ended. A found account with
                        // access continues to the normal save below.
                        if (!hasAccess && accountFound)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(accountPath));
                            File.WriteAllText(accountPath, verifiedEmail);
                            InitAccountSession();
                            CheckLicenseAsync();
                            CheckUpdateAsync(silent: true);
                            SendTelemetry("account_login", "use", "success");
                            IxbetraAlertWindow.Show("Hesabınız (" + verifiedEmail + ") bağlandı ancak 3 günlük ücretsiz deneme süreniz (veya aboneliğiniz) sona ermiştir.\n\nKullanmaya devam etmek için vendor-portal.example üzerinden lisans paketi satın alabilirsiniz.", "Deneme / Abonelik Süresi Doldu", false);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // A network or parsing failure counts as not found, so the email is not saved.
                    accountFound = false;
                }

                if (!accountFound)
                {
                    IxbetraAlertWindow.Show("Bu e-posta adresine ait dogrulanmis bir IXBETRA 3D hesabi veya lisans bulunamadi!\n\nLutfen once vendor-portal.example web sitemizden Google hesabiniz ile giris yapiniz.", "Hesap Bulunamadi", false);
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(accountPath));
                File.WriteAllText(accountPath, verifiedEmail);
                InitAccountSession();
                CheckLicenseAsync();
                CheckUpdateAsync(silent: true);
                SendTelemetry("account_login", "use", "success");
                IxbetraAlertWindow.Show("Hesabınız CorelDRAW ile başarıyla doğrulandı ve eşleştirildi:\n" + verifiedEmail, "IXBETRA 3D", true);
            }
            catch (Exception ex)
            {
                IxbetraAlertWindow.Show("İşlem sırasında bir hata oluştu: " + ex.Message, "IXBETRA 3D", false);
            }
        }

        /// <summary>
        /// Returns the string value of the first occurrence of "key": anywhere in the text, matched
        /// case-insensitively, after skipping spaces and tabs. Reading stops at the next quote, and
        /// \/ becomes /. So "a\/b.exe" gives a/b.exe, while a number, boolean or missing key gives
        /// "".
        /// </summary>
        private static string ExtractSimpleJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return "";
            string pattern = "\"" + key + "\":";
            int idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx == -1) return "";
            idx += pattern.Length;
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == '\t'))
                idx++;
            if (idx < json.Length && json[idx] == '"')
            {
                idx++;
                int endIdx = json.IndexOf('"', idx);
                if (endIdx != -1) return json.Substring(idx, endIdx - idx).Replace("\\/", "/");
            }
            return "";
        }

        /// <summary>
        /// Three states. With an update ready and eligible, it downloads on a pool thread. With an
        /// update ready but not eligible, it shows the changelog and opens the pricing page.
        /// Otherwise it runs a manual, non-silent update check.
        /// </summary>
        private void BtnUpdateAction_Click(object sender, RoutedEventArgs e)
        {
            if (_hasUpdateReady)
            {
                if (_canAutoUpdate)
                {
                    TxtUpdateBtnLabel.Text = "⏳ Güncelleme İndiriliyor...";
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            System.Net.ServicePointManager.SecurityProtocol =
                                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            string downloadUrl = string.IsNullOrEmpty(_latestDownloadUrl)
                                ? "https://vendor-portal.example/Ixbetra3D_Setup.exe"
                                : _latestDownloadUrl;

                            string targetFile = string.IsNullOrEmpty(_latestTargetFile) ? "Ixbetra3D_Setup.exe" : _latestTargetFile;
                            using (var wc = new WebClient())
                            {
                                wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D");

                                // 1. Tekil modül exe ise (anında güncellenebilir)
                                if (string.Equals(targetFile, "IxbetraNesting.exe", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(targetFile, "Ixbetra3DModel.exe", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(targetFile, "IxbetraACM.exe", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(targetFile, "IxbetraVision.exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    string currentFile = Path.Combine(asmDir, targetFile);
                                    // The download goes to a .new file first. The live module is
                                    // replaced only when the download is over 4096 bytes and
                                    // signed by the same publisher as the module it replaces. A
                                    // module that does not exist yet fails that check, so it is
                                    // never installed this way.
                                    string targetNew = currentFile + ".new";

                                    wc.DownloadFile(downloadUrl, targetNew);

                                    if (File.Exists(targetNew) && new FileInfo(targetNew).Length > 4096 && IsSignedBySamePublisher(targetNew, currentFile))
                                    {
                                        // Delete then Move, because File.Move does not overwrite
                                        // an existing destination.
                                        if (File.Exists(currentFile)) File.Delete(currentFile);
                                        File.Move(targetNew, currentFile);

                                        // The new version is saved only after the file has been
                                        // swapped.
                                        SaveInstalledVersion(_latestVersion);

                                        this.Dispatcher.Invoke(() =>
                                        {
                                            _hasUpdateReady = false;
                                            TxtUpdateStatus.Text = "Sürüm Güncel (v" + _latestVersion + ")";
                                            TxtUpdateBtnLabel.Text = "✓ Başarıyla Güncellendi (v" + _latestVersion + ")";
                                            UpdateDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                                            IxbetraAlertWindow.Show(
                                                "Tebrikler! " + targetFile + " modülü CorelDRAW kapatılmadan v" + _latestVersion + " sürümüne güncellendi!",
                                                "Otomatik Güncelleme Tamamlandı", true);
                                        });
                                        return;
                                    }
                                }

                                // 2. Klasik Setup Exe (Yedek veya kurulum programi guncellemesi)
                                string tempPath = Path.Combine(Path.GetTempPath(), "Ixbetra3D_Setup_Update.exe");
                                wc.DownloadFile("https://vendor-portal.example/Ixbetra3D_Setup.exe", tempPath);

                                if (File.Exists(tempPath) && new FileInfo(tempPath).Length > 100000)
                                {
                                    SaveInstalledVersion(_latestVersion);
                                    Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });

                                    this.Dispatcher.Invoke(() =>
                                    {
                                        TxtUpdateBtnLabel.Text = "✓ Kurulum Paketi Başlatıldı (v" + _latestVersion + ")";
                                        IxbetraAlertWindow.Show(
                                            "Yeni sürüm (v" + _latestVersion + ") kurulum sihirbazı otomatik olarak indirildi ve açıldı!\n\nLütfen CorelDRAW'ı kapatıp açılan pencerede 'Eklentiyi Kur / Güncelle' butonuna basınız.",
                                            "Otomatik Güncelleme Hazır", true);
                                    });
                                    return;
                                }
                            }
                        }
                        catch
                        {
                            try
                            {
                                Process.Start(new ProcessStartInfo("https://vendor-portal.example/Ixbetra3D_Setup.exe") { UseShellExecute = true });
                            }
                            catch { }

                            this.Dispatcher.Invoke(() =>
                            {
                                TxtUpdateBtnLabel.Text = "⬇️ Şimdi Otomatik Güncelle (v" + _latestVersion + ")";
                            });
                        }
                    });
                    return;
                }
                else
                {
                    // Shows the changelog, if any, and sends the user to the pricing page; no
                    // download happens.
                    string msg = "IXBETRA 3D Yeni Sürüm (v" + _latestVersion + ") Yayınlandı!\n\n"
                        + (!string.IsNullOrEmpty(_latestChangelog) ? "Yenilikler:\n• " + _latestChangelog + "\n\n" : "")
                        + "Bu güncelleme mevcut abonelik paketinizin kapsamı dışındadır. Paketinizi yükseltmek için web sitemize yönlendiriliyorsunuz.";
                    IxbetraAlertWindow.Show(msg, "Paket Yükseltme Gerekli", false);
                    try
                    {
                        Process.Start(new ProcessStartInfo("https://vendor-portal.example/#pricing") { UseShellExecute = true });
                    }
                    catch { }
                    return;
                }
            }

            CheckUpdateAsync(silent: false);
        }

        /// <summary>
        /// Posts the hardware ID, email and installed version to the update endpoint on a pool
        /// thread and applies the reply on the UI thread. With silent set, a failure shows nothing;
        /// otherwise the label is restored and an offline alert appears.
        /// </summary>
        private void CheckUpdateAsync(bool silent = false)
        {
            if (!silent && TxtUpdateBtnLabel != null) TxtUpdateBtnLabel.Text = "⏳ Kontrol Ediliyor...";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string email = IxbetraLicenseGuard.GetLinkedEmail();
                    string hwid = IxbetraLicenseGuard.GetHardwareFingerprint();
                    string currentVer = GetInstalledVersion();

                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D");
                        wc.Encoding = System.Text.Encoding.UTF8;

                        string jsonInput = string.Format("{{\"hwid\":\"{0}\",\"email\":\"{1}\",\"version\":\"{2}\"}}",
                            hwid, email, currentVer);

                        string outStr = wc.UploadString("https://vendor-portal.example/api/update/check", "POST", jsonInput);
                        this.Dispatcher.Invoke(() => ApplyUpdateResult(outStr, silent));
                    }
                }
                catch (Exception)
                {
                    if (!silent)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            if (TxtUpdateBtnLabel != null) TxtUpdateBtnLabel.Text = "🔄 Güncellemeleri Kontrol Et";
                            IxbetraAlertWindow.Show("Güncelleme sunucusuna ulaşılamadı (Çevrimdışı).", "IXBETRA 3D", false);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Turns an update-check reply into panel state and UI. The flags are found by substring,
        /// with or without one space, matched case-insensitively. The version, URL, target file and
        /// changelog are stored for BtnUpdateAction_Click. The button then shows one of three
        /// states: up to date, eligible for auto-update, or upgrade needed.
        /// </summary>
        private void ApplyUpdateResult(string json, bool silent = false)
        {
            try
            {
                if (string.IsNullOrEmpty(json)) return;
                bool hasUpdate = json.IndexOf("\"has_update\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 json.IndexOf("\"has_update\": true", StringComparison.OrdinalIgnoreCase) >= 0;
                bool eligible = json.IndexOf("\"eligible\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                json.IndexOf("\"eligible\": true", StringComparison.OrdinalIgnoreCase) >= 0;

                string latestVer = ExtractSimpleJsonString(json, "latest_version");
                // An empty latest_version falls back to the installed version, and a leading v is
                // removed, so "v2.1" is stored as 2.1.
                if (string.IsNullOrEmpty(latestVer)) latestVer = GetInstalledVersion();
                latestVer = latestVer.TrimStart('v', 'V');

                string dlUrl = ExtractSimpleJsonString(json, "download_url");
                string targetFile = ExtractSimpleJsonString(json, "target_file");
                string changelog = ExtractSimpleJsonString(json, "changelog");

                _latestVersion = latestVer;
                // The URL and target file change only when the server sends them, so earlier or
                // default values remain otherwise.
                if (!string.IsNullOrEmpty(dlUrl)) _latestDownloadUrl = dlUrl;
                if (!string.IsNullOrEmpty(targetFile)) _latestTargetFile = targetFile;
                _latestChangelog = changelog;
                _hasUpdateReady = hasUpdate;
                _canAutoUpdate = eligible;

                if (!hasUpdate)
                {
                    string installedVer = GetInstalledVersion();
                    TxtUpdateStatus.Text = "Sürüm Güncel";
                    TxtUpdateBtnLabel.Text = "✓ En Güncel Sürümdesiniz (v" + installedVer + ")";
                    UpdateDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    // Silent checks update the labels and colours but never open an alert.
                    if (!silent)
                    {
                        IxbetraAlertWindow.Show(
                            "Tebrikler! IXBETRA 3D eklentiniz en son sürümde (v" + installedVer + "). Yeni bir güncelleme bulunmuyor.",
                            "Sürüm Kontrolü", true);
                    }
                }
                else if (eligible)
                {
                    TxtUpdateStatus.Text = "Yeni Sürüm (v" + latestVer + ")";
                    TxtUpdateBtnLabel.Text = "⬇️ Şimdi Otomatik Güncelle (v" + latestVer + ")";
                    BtnUpdateAction.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                    BtnUpdateAction.Foreground = System.Windows.Media.Brushes.White;
                    UpdateDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));

                    if (!silent)
                    {
                        IxbetraAlertWindow.Show(
                            "Yeni sürüm (v" + latestVer + ") hazır!\n"
                            + (!string.IsNullOrEmpty(changelog) ? "• " + changelog + "\n\n" : "")
                            + "Aboneliğiniz kapsamında tek tıkla ücretsiz güncelleyebilirsiniz.", "Güncelleme Mevcut", true);
                    }
                }
                else
                {
                    TxtUpdateStatus.Text = "v" + latestVer + " Çıktı (Yükseltme Gerekli)";
                    TxtUpdateBtnLabel.Text = "⭐ Neler Yeni? & Paketi Yükselt";
                    BtnUpdateAction.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));
                    BtnUpdateAction.Foreground = System.Windows.Media.Brushes.White;
                    UpdateDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));

                    if (!silent)
                    {
                        IxbetraAlertWindow.Show(
                            "Yeni bir versiyon yayınlandı (v" + latestVer + ").\nBu güncelleme mevcut abonelik paketinizin kapsamı dışındadır. İncelemek ve yükseltmek için tıklayınız.",
                            "Paket Yükseltme Gerekli", false);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while updating the UI leaves the button at its default label.
                TxtUpdateBtnLabel.Text = "🔄 Güncellemeleri Kontrol Et";
            }
        }

        /// <summary>
        /// Switches between the main tool rows and the ECut panel. Each element is null-checked,
        /// and the active tab's button gets the orange background with white text while the other
        /// becomes transparent with dimmed text.
        /// </summary>
        private void SetActiveMainTab(bool showECut)
        {
            var vIxbetra = showECut ? Visibility.Collapsed : Visibility.Visible;
            var vECut = showECut ? Visibility.Visible : Visibility.Collapsed;

            if (PnlIxbetraRow1 != null) PnlIxbetraRow1.Visibility = vIxbetra;
            if (BtnOneClick3D != null) BtnOneClick3D.Visibility = vIxbetra;
            if (PnlIxbetraRow3 != null) PnlIxbetraRow3.Visibility = vIxbetra;
            if (PnlIxbetraRow4 != null) PnlIxbetraRow4.Visibility = vIxbetra;
            if (PnlIxbetraRow5 != null) PnlIxbetraRow5.Visibility = vIxbetra;
            if (PnlIxbetraRow6 != null) PnlIxbetraRow6.Visibility = vIxbetra;
            if (PnlIxbetraRow7 != null) PnlIxbetraRow7.Visibility = vIxbetra;
            if (PnlECutTab != null) PnlECutTab.Visibility = vECut;

            var orange = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 122, 0));
            var dim = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(148, 163, 184));
            if (BtnTabIxbetra != null)
            {
                BtnTabIxbetra.Background = showECut
                    ? System.Windows.Media.Brushes.Transparent
                    : orange;
                BtnTabIxbetra.Foreground = showECut ? dim : System.Windows.Media.Brushes.White;
            }
            if (BtnTabECut != null)
            {
                BtnTabECut.Background = showECut
                    ? orange
                    : System.Windows.Media.Brushes.Transparent;
                BtnTabECut.Foreground = showECut ? System.Windows.Media.Brushes.White : dim;
            }
        }

        private void BtnTabIxbetra_Click(object sender, RoutedEventArgs e)
        {
            SetActiveMainTab(showECut: false);
        }

        /// <summary>
        /// Fills the ECut panel once, on the first visit, with a status callback that writes to the
        /// status line on the UI thread; later visits only switch the visible tab.
        /// </summary>
        private void BtnTabECut_Click(object sender, RoutedEventArgs e)
        {
            if (!_ecutTabInitialized)
            {
                Action<string> statusCb = msg =>
                {
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (TxtStatus != null) TxtStatus.Text = msg;
                        });
                    }
                    catch { }
                };
                IxbetraECutBridge.PopulatePanel(PnlECutTab, statusCb);
                _ecutTabInitialized = true;
            }
            SetActiveMainTab(showECut: true);
        }

        /// <summary>
        /// Top-level shape of nesting_apply.json. JavaScriptSerializer binds JSON keys to these
        /// property names, so the underscore names must match the file's keys.
        /// </summary>
        public class NestingApplyDto
        {
            public double sheet_w_mm { get; set; }
            public double sheet_h_mm { get; set; }
            public bool create_bbox { get; set; }
            public bool use_page { get; set; }
            public double default_base_left_inch { get; set; }
            public double default_base_bottom_inch { get; set; }
            public List<NestingSheetDto> sheets { get; set; }
        }

        /// <summary>
        /// One sheet of the layout. Container sheets supply their own base point, and the others
        /// are placed from the shared anchor plus offset_x_inch.
        /// </summary>
        public class NestingSheetDto
        {
            public int sheet_idx { get; set; }
            public bool is_container { get; set; }
            public double base_left_inch { get; set; }
            public double base_bottom_inch { get; set; }
            public double offset_x_inch { get; set; }
            public double w_mm { get; set; }
            public double h_mm { get; set; }
            public List<NestingShapeDto> placed_shapes { get; set; }
        }

        /// <summary>
        /// One shape move. static_id must match a CorelDRAW StaticID on the active page, and the
        /// target offsets are added to the sheet's base point.
        /// </summary>
        public class NestingShapeDto
        {
            public int static_id { get; set; }
            public double target_rot { get; set; }
            public double? calc_rot { get; set; }
            public double target_left_inch { get; set; }
            public double target_bottom_inch { get; set; }
        }

    }
}
