/*
 * Builds a borderless support chat window in code. It sends the user's message and a chosen
 * category to a support endpoint as hand-built JSON, and polls a second endpoint for the
 * conversation. Identity is the signed-in email or, failing that, an email typed into a guest
 * field, always paired with the hardware id. Network calls run on thread-pool threads and come
 * back to the UI thread through the Dispatcher before touching controls. A six-second timer,
 * started on Loaded and stopped on Closed, drives polling, and a single in-flight flag guards it.
 * Replies are read with regular expressions rather than a JSON library.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text;
using System.Net;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Yerel3D
{
    // --- HIZLI DESTEK & ÖNERİ & SORUN HATTI DİYALOĞU ---
    public class IxbetraSupportDialog : Window
    {
        /// <summary>
        /// Normalized once in the constructor to trimmed lowercase and never null; empty means
        /// guest mode, which decides whether the guest email box is built.
        /// </summary>
        private string _userEmail;
        /// <summary>
        /// Trimmed and never null; sent with every request alongside the email, and shown in the
        /// header when no email is known.
        /// </summary>
        private string _hwid;

        private StackPanel _msgStack;
        private ScrollViewer _msgScroll;
        private TextBox _txtInput;
        /// <summary>
        /// Only created when _userEmail is empty, so it stays null for signed-in users;
        /// GetActiveEmail checks for that.
        /// </summary>
        private TextBox _txtGuestEmail; // Eğer misafirsek mail alanı
        private ComboBox _cmbCategory;
        private Button _btnSend;
        private TextBlock _txtStatus;
        private DispatcherTimer _liveTimer;
        /// <summary>
        /// Set on the UI thread before a poll is queued and cleared in the worker's finally block,
        /// so timer ticks, the refresh button and the post-send reload never start a second request
        /// while one is running; a call made during a poll is dropped, not queued.
        /// </summary>
        private bool _isFetching = false;
        /// <summary>
        /// Starts at -1 so the first result always renders, even an empty one; RenderMessages
        /// compares each new count against it to decide whether to rebuild.
        /// </summary>
        private int _lastMessageCount = -1;

        public IxbetraSupportDialog(string userEmail, string hwid)
        {
            _userEmail = (userEmail ?? "").Trim().ToLowerInvariant();
            _hwid = (hwid ?? "").Trim();

            Title = "IXBETRA 3D - Destek & Öneri Hattı";
            Width = 500;
            Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF only allows AllowsTransparency with WindowStyle.None, so together with the
            // transparent background the rounded border becomes the visible window shape; with no
            // title bar, the header handles dragging.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;

            var mainBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18)
            };

            // Four rows: only the conversation row is star-sized, so it takes whatever height the
            // header, description and input rows leave inside the fixed 600-pixel window.
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Description
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Conversation
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Input

            // 1. HEADER
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // DragMove throws when the left button is no longer down, so the exception is
            // swallowed instead of escaping the handler.
            header.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            var closeBtn = new Button
            {
                Content = "✕",
                Width = 28,
                Height = 28,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 14,
                FontWeight = FontWeights.Bold
            };
            closeBtn.Click += (s, e) => Close();
            // Buttons docked Right are laid out from the right edge in the order added, so close
            // sits at the far right and refresh to its left; the title panel, added last, fills
            // the remaining space.
            DockPanel.SetDock(closeBtn, Dock.Right);
            header.Children.Add(closeBtn);

            var refreshBtn = new Button
            {
                Content = "🔄 Yenile",
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            // Passes markRead true like every other caller; the click has no effect if a poll is
            // already running.
            refreshBtn.Click += (s, e) => LoadMessagesAsync(true);
            DockPanel.SetDock(refreshBtn, Dock.Right);
            header.Children.Add(refreshBtn);

            var title = new StackPanel { Orientation = Orientation.Vertical };
            var tTitle = new TextBlock
            {
                Text = "💬 IXBETRA 3D Destek & Öneri Hattı",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            // Shows the account email when signed in, otherwise the hardware id as the only
            // identifier available.
            var tUser = new TextBlock
            {
                Text = !string.IsNullOrEmpty(_userEmail) ? ("Hesap: " + _userEmail) : ("Cihaz Kodu: " + _hwid),
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            title.Children.Add(tTitle);
            title.Children.Add(tUser);
            header.Children.Add(title);

            Grid.SetRow(header, 0);
            mainGrid.Children.Add(header);

            // 2. DESCRIPTION (Açıklama)
            var descBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(23, 37, 84)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var descTxt = new TextBlock
            {
                Text = "💡 Karşılaştığınız sorunları, hata bildirimlerini veya önerilerinizi buradan doğrudan bize yazabilirsiniz. Yoğunluğa bağlı olarak anlık geri dönüş sağlanamayabilir; ancak tüm mesajlarınız incelenir ve yanıtlandığında doğrudan CorelDRAW ekranınıza bildirim olarak düşer.",
                Foreground = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 16
            };
            descBorder.Child = descTxt;
            Grid.SetRow(descBorder, 1);
            mainGrid.Children.Add(descBorder);

            // 3. CONVERSATION (Mesaj Geçmişi)
            var convBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(11, 15, 25)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            _msgScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _msgStack = new StackPanel();
            // Placeholder shown until the first poll returns; RenderMessages clears it, but
            // because failed polls are swallowed it stays if no poll succeeds.
            _msgStack.Children.Add(new TextBlock
            {
                Text = "Mesaj geçmişi yükleniyor...",
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0)
            });
            _msgScroll.Content = _msgStack;
            convBorder.Child = _msgScroll;
            Grid.SetRow(convBorder, 2);
            mainGrid.Children.Add(convBorder);

            // 4. INPUT FORM
            var inputStack = new StackPanel();

            // Eğer misafirse e-posta kutusu göster
            if (string.IsNullOrEmpty(_userEmail))
            {
                // Guest mode only: the label and box go above the category row, and the typed
                // address becomes the identity for both sending and polling through
                // GetActiveEmail.
                var mailTitle = new TextBlock
                {
                    Text = "İletişim E-Posta Adresiniz (Yanıt alabilmek için):",
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                _txtGuestEmail = new TextBox
                {
                    Height = 28,
                    Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 4, 6, 4),
                    FontSize = 11.5,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                inputStack.Children.Add(mailTitle);
                inputStack.Children.Add(_txtGuestEmail);
            }

            var catPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var catLbl = new TextBlock
            {
                Text = "Konu / Kategori:",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // SelectedIndex 0 preselects the first item, so a send without touching the list uses
            // the sorun tag.
            _cmbCategory = new ComboBox
            {
                Height = 28,
                FontSize = 11.5,
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = Brushes.Black, // ComboBox list beyaz arka plan olur
                SelectedIndex = 0
            };
            // The Tag strings, not the displayed text, are what BtnSend_Click sends as the
            // category value.
            _cmbCategory.Items.Add(new ComboBoxItem { Content = "🛠️ Sorun / Hata Bildirimi", Tag = "sorun" });
            _cmbCategory.Items.Add(new ComboBoxItem { Content = "💡 Özellik & Geliştirme Önerisi", Tag = "oneri" });
            _cmbCategory.Items.Add(new ComboBoxItem { Content = "🔑 Lisans / Süre Talebi", Tag = "lisans" });
            _cmbCategory.Items.Add(new ComboBoxItem { Content = "💬 Genel Destek Mesajı", Tag = "genel" });

            catPanel.Children.Add(catLbl);
            catPanel.Children.Add(_cmbCategory);
            inputStack.Children.Add(catPanel);

            _txtInput = new TextBox
            {
                Height = 68,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 6),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8)
            };
            inputStack.Children.Add(_txtInput);

            var btnPanel = new DockPanel();
            _txtStatus = new TextBlock
            {
                Text = "Mesajınız doğrudan yönetici paneline iletilir.",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };

            _btnSend = new Button
            {
                Content = "📨 Mesajı Gönder",
                Width = 145,
                Height = 34,
                Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            _btnSend.Click += BtnSend_Click;
            DockPanel.SetDock(_btnSend, Dock.Right);

            // The send button is added first with Dock.Right; the status text, added last, fills
            // the rest of the row to its left.
            btnPanel.Children.Add(_btnSend);
            btnPanel.Children.Add(_txtStatus);
            inputStack.Children.Add(btnPanel);

            Grid.SetRow(inputStack, 3);
            mainGrid.Children.Add(inputStack);

            mainBorder.Child = mainGrid;
            this.Content = mainBorder;

            // Translation, the first load and the timer all wait for Loaded so the visual tree
            // exists; an exception from the translation call is ignored so loading still goes
            // ahead.
            this.Loaded += (s, e) => {
                try { IxbetraLang.TranslateTree(this); } catch { }
                LoadMessagesAsync(true);

                // Canlı takip için 6 saniyede bir arka planda mesaj kontrolü yap
                _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                // DispatcherTimer ticks on the UI thread, which LoadMessagesAsync needs because it
                // reads the guest email box before handing work to a worker thread.
                _liveTimer.Tick += (ts, te) => LoadMessagesAsync(true);
                _liveTimer.Start();
            };
            
            this.Closed += (s, e) => {
                // Stopping the timer on Closed keeps ticks from firing polls for a window that is
                // gone.
                try { if (_liveTimer != null) _liveTimer.Stop(); } catch { }
            };
        }


        /// <summary>
        /// Returns the signed-in email if there is one, else the trimmed, lowercased guest box
        /// text, else an empty string; because it reads a control, callers run it on the UI thread
        /// before switching to a worker.
        /// </summary>
        private string GetActiveEmail()
        {
            if (!string.IsNullOrEmpty(_userEmail)) return _userEmail;
            if (_txtGuestEmail != null && !string.IsNullOrEmpty(_txtGuestEmail.Text.Trim()))
                return _txtGuestEmail.Text.Trim().ToLowerInvariant();
            return "";
        }

        /// <summary>
        /// Checks that a message was typed, captures every input on the UI thread, and disables the
        /// button to block duplicate sends. It then posts on a worker thread and restores the
        /// button on both success and failure.
        /// </summary>
        private void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            string msg = (_txtInput.Text ?? "").Trim();
            if (string.IsNullOrEmpty(msg))
            {
                _txtStatus.Text = "⚠ Lütfen bir mesaj yazınız.";
                _txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                return;
            }

            // An empty result is allowed here; the request then goes out with an empty email and
            // only the hardware id.
            string em = GetActiveEmail();
            string cat = "sorun";
            var selItem = _cmbCategory.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // Falls back to sorun when nothing is selected or the item has no Tag.
            if (selItem != null && selItem.Tag != null) cat = selItem.Tag.ToString();

            _btnSend.IsEnabled = false;
            _btnSend.Content = "Gönderiliyor...";
            _txtStatus.Text = "Sunucuya iletiliyor...";
            _txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));

            // Escaping happens before the worker starts, so the lambda only captures plain strings
            // and never touches controls.
            string safeEmail = JsonEscape(em);
            string safeHwid = JsonEscape(_hwid);
            string safeCat = JsonEscape(cat);
            string safeMsg = JsonEscape(msg);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // A process-wide static setting, assigned before each request so the listed
                    // TLS versions are enabled for the connection.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D-Support");
                        wc.Encoding = Encoding.UTF8;

                        string jsonParams = string.Format("{{\"email\":\"{0}\",\"hwid\":\"{1}\",\"category\":\"{2}\",\"message\":\"{3}\"}}",
                            safeEmail, safeHwid, safeCat, safeMsg);

                        // UploadString throws on connection errors and on non-success HTTP status,
                        // so reaching the next line means the server accepted the post; the
                        // response body is not read.
                        wc.UploadString("https://support.example/api/support/send", "POST", jsonParams);

                        // Invoke marshals back to the UI thread, where the input is cleared only
                        // after success, so a message that fails to send stays in the box for
                        // another try.
                        this.Dispatcher.Invoke(() =>
                        {
                            _txtInput.Text = "";
                            _btnSend.IsEnabled = true;
                            _btnSend.Content = "📨 Mesajı Gönder";
                            _txtStatus.Text = "✓ Mesajınız iletildi! Yanıt geldiğinde burada görünecektir.";
                            _txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                            // Reloads so the sent message appears; if a poll is already in flight
                            // this call is dropped and a later timer tick picks up the change.
                            LoadMessagesAsync(true);
                        });
                    }
                }
                catch
                {
                    // Any exception, including a server error status, lands here; the message text
                    // is left untouched.
                    this.Dispatcher.Invoke(() =>
                    {
                        _btnSend.IsEnabled = true;
                        _btnSend.Content = "📨 Mesajı Gönder";
                        _txtStatus.Text = "❌ Gönderilemedi: Bağlantıyı kontrol edin.";
                        _txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    });
                }
            });
        }

        /// <summary>
        /// Posts the identity to the message endpoint on a worker thread, parses the reply there
        /// and renders it on the UI thread; errors are swallowed, so a failed poll leaves the
        /// current view as it was.
        /// </summary>
        private void LoadMessagesAsync(bool markRead)
        {
            if (_isFetching) return;
            _isFetching = true;

            // Read here on the caller's UI thread, because the worker lambda must not access the
            // guest TextBox.
            string email = GetActiveEmail();
            string hwid = _hwid;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        wc.Headers.Add("User-Agent", "Mozilla/5.0 IXBETRA3D-Support");
                        wc.Encoding = Encoding.UTF8;

                        string jsonParams = string.Format("{{\"email\":\"{0}\",\"hwid\":\"{1}\",\"mark_read\":{2}}}",
                            JsonEscape(email), JsonEscape(hwid), markRead ? 1 : 0);

                        string res = wc.UploadString("https://support.example/api/support/my-messages", "POST", jsonParams);

                        // Parsing runs on the worker, so only the finished list crosses to the UI
                        // thread.
                        var items = ParseSupportMessages(res);

                        this.Dispatcher.Invoke(() =>
                        {
                            RenderMessages(items);
                        });
                    }
                }
                catch { }
                finally
                {
                    // Placed in finally so the flag clears even when the request or parsing
                    // throws; without that, every later poll would return at the guard.
                    _isFetching = false;
                }
            });
        }

        /// <summary>
        /// Carrier for one message; each field holds the unescaped string value, or an empty string
        /// when the key is missing or its value is not a string.
        /// </summary>
        private class SupportMsgItem
        {
            public string SenderRole;
            public string Category;
            public string Message;
            public string CreatedAt;
        }

        private static List<SupportMsgItem> ParseSupportMessages(string json)
        {
            var list = new List<SupportMsgItem>();
            if (string.IsNullOrEmpty(json)) return list;

            // Everything before the messages key is skipped, so objects elsewhere in the reply
            // that contain sender_role are not picked up; a reply with no messages key yields an
            // empty list.
            int idxMsgs = json.IndexOf("\"messages\":");
            if (idxMsgs == -1) return list;

            string sub = json.Substring(idxMsgs);
            // Matches, in document order, each brace-delimited span that has no inner braces
            // outside its quoted strings and contains the sender_role key; for example
            // {"sender_role":"admin","message":"Hi {x}","created_at":"t"} becomes one item.
            var matches = System.Text.RegularExpressions.Regex.Matches(sub, "\\{(?=(?:[^{}\"]|\"(?:\\\\.|[^\"\\\\])*\")*?\"sender_role\")(?:[^{}\"]|\"(?:\\\\.|[^\"\\\\])*\")*\\}");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                string mObj = m.Value;
                list.Add(new SupportMsgItem
                {
                    SenderRole = ExtractJsonStr(mObj, "sender_role"),
                    Category = ExtractJsonStr(mObj, "category"),
                    Message = ExtractJsonStr(mObj, "message"),
                    CreatedAt = ExtractJsonStr(mObj, "created_at")
                });
            }
            return list;
        }

        private static string ExtractJsonStr(string json, string key)
        {
            // Captures a quoted string value after the key and allows escaped characters such as
            // \" inside it; a number, a null or a missing key gives no match and returns an empty
            // string. The key is inserted unescaped, which suits the fixed plain keys used here.
            string pattern = "\"" + key + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"";
            var m = System.Text.RegularExpressions.Regex.Match(json, pattern);
            if (!m.Success) return "";
            string raw = m.Groups[1].Value;
            // Regex.Unescape turns sequences such as \n and \" in the captured text back into
            // characters.
            return System.Text.RegularExpressions.Regex.Unescape(raw);
        }

        /// <summary>
        /// Makes a value fit to place between quotes in the hand-built JSON; null or empty becomes
        /// an empty string.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first, because doing it later would also double the
            // backslashes just added for quotes and control characters; for example say "hi"
            // becomes say \"hi\". Other control characters pass through unchanged.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>
        /// Rebuilds the whole bubble list from scratch; it is reached through Dispatcher.Invoke, so
        /// it runs on the UI thread.
        /// </summary>
        private void RenderMessages(List<SupportMsgItem> items)
        {
            if (items == null) return;
            // Skips only when the count is unchanged and positive: 3 then 3 skips, -1 then 0
            // renders the empty notice, and 0 then 0 rebuilds that notice again. Only the count is
            // compared.
            if (items.Count == _lastMessageCount && _lastMessageCount > 0) return; // Değişiklik yoksa rebuild etme
            _lastMessageCount = items.Count;

            _msgStack.Children.Clear();

            if (items.Count == 0)
            {
                _msgStack.Children.Add(new TextBlock
                {
                    Text = "Henüz mesajınız bulunmuyor.\nAşağıdaki kutudan sorun, öneri veya talebinizi yazabilirsiniz.",
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FontSize = 11.5,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 45, 0, 0),
                    LineHeight = 18
                });
                return;
            }

            foreach (var m in items)
            {
                // Any role other than admin, compared case-insensitively, is treated as the user's
                // own message.
                bool isAdmin = string.Equals(m.SenderRole, "admin", StringComparison.OrdinalIgnoreCase);

                // Admin bubbles sit left with a 35-pixel right margin and user bubbles sit right
                // with a 35-pixel left margin, giving the two-sided chat layout.
                var bdr = new Border
                {
                    Background = new SolidColorBrush(isAdmin ? Color.FromRgb(6, 78, 59) : Color.FromRgb(30, 41, 59)),
                    BorderBrush = new SolidColorBrush(isAdmin ? Color.FromRgb(16, 185, 129) : Color.FromRgb(51, 65, 85)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = isAdmin ? new Thickness(0, 0, 35, 8) : new Thickness(35, 0, 0, 8),
                    HorizontalAlignment = isAdmin ? HorizontalAlignment.Left : HorizontalAlignment.Right
                };

                var st = new StackPanel();
                // The header line joins the sender label with the created_at text exactly as
                // received, with no date parsing.
                var tRole = new TextBlock
                {
                    Text = (isAdmin ? "⚡ IXBETRA 3D Destek Ekibi" : "👤 Siz") + "  •  " + (m.CreatedAt ?? ""),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(isAdmin ? Color.FromRgb(110, 231, 183) : Color.FromRgb(148, 163, 184)),
                    Margin = new Thickness(0, 0, 0, 3)
                };
                var tMsg = new TextBlock
                {
                    Text = m.Message ?? "",
                    FontSize = 12,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 17
                };

                st.Children.Add(tRole);
                st.Children.Add(tMsg);
                bdr.Child = st;

                _msgStack.Children.Add(bdr);
            }

            // Scrolls to the newest message after each rebuild; skipped rebuilds leave the scroll
            // position where the user left it.
            _msgScroll.ScrollToEnd();
        }
    }

}
