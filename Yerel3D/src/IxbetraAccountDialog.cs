/*
 * Builds the borderless account link window in code, in the palette of the support dialog. It
 * shows the session code of the browser sign-in that was just opened, read-only, and an email box.
 * "Eşleştir & Bağla" closes it and Prompt returns the box's text; closing it any other way returns
 * an empty string. It makes no network call itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Yerel3D
{
    /// <summary>
    /// Modal window whose answer lives in _result; Prompt reads that field after ShowDialog
    /// returns, so the constructor only builds and wires the controls.
    /// </summary>
    public class IxbetraAccountDialog : Window
    {
        private readonly TextBox _txtEmail;
        /// <summary>
        /// Starts as an empty string rather than null, so callers of Prompt never receive null.
        /// </summary>
        private string _result = "";

        private IxbetraAccountDialog(string initialEmail, string sessionCode)
        {
            Title = "IXBETRA 3D - Hesap Eşleştirme";
            Width = 440;
            // BuildFrame makes the window borderless, sizes its height to the content and returns
            // the frame whose Child is set once the stack is complete; Width is fixed first, so
            // only the height follows the content.
            var mainBorder = IxbetraAlertWindow.BuildFrame(this, new SolidColorBrush(Color.FromRgb(56, 189, 248)));
            var mainStack = new StackPanel();

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // With no title bar, the header serves as the drag handle; DragMove throws when the
            // left button is no longer down, and the empty catch swallows that.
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
            // Closes without touching _result, so this path reports nothing to Prompt.
            closeBtn.Click += (s, e) => Close();
            DockPanel.SetDock(closeBtn, Dock.Right);
            header.Children.Add(closeBtn);
            header.Children.Add(new TextBlock
            {
                Text = "IXBETRA 3D OTOMATİK HESAP BAĞLANTISI",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            mainStack.Children.Add(header);

            // Read-only, so the session code can be selected and copied but not edited; a null
            // code shows as empty text.
            mainStack.Children.Add(new TextBox
            {
                Text = sessionCode ?? "",
                IsReadOnly = true,
                Background = new SolidColorBrush(Color.FromRgb(23, 37, 84)),
                Foreground = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 12)
            });

            mainStack.Children.Add(new TextBlock
            {
                Text = "Veya web sitesinde giriş yaptığınız e-posta adresinizi doğrudan aşağıya yazabilirsiniz:",
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // Kept in a field because the link button reads its text later; prefilled so an
            // already known address only needs confirming.
            _txtEmail = new TextBox
            {
                Text = initialEmail ?? "",
                Height = 28,
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 12)
            };
            mainStack.Children.Add(_txtEmail);

            var linkBtn = new Button
            {
                Content = "Eşleştir & Bağla",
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
            // _result is assigned before Close, so the value is in place by the time ShowDialog
            // returns inside Prompt.
            linkBtn.Click += (s, e) => { _result = _txtEmail.Text ?? ""; Close(); };
            mainStack.Children.Add(linkBtn);

            mainBorder.Child = mainStack;

            // Translation waits for Loaded so it walks the finished element tree; a failure is
            // ignored and the dialog keeps its original text.
            this.Loaded += (s, e) => { try { IxbetraLang.TranslateTree(this); } catch { } };
        }

        public static string Prompt(string initialEmail, string sessionCode)
        {
            var dialog = new IxbetraAccountDialog(initialEmail, sessionCode);
            // ShowDialog blocks until the window closes, which is why _result can be read on the
            // next line.
            dialog.ShowDialog();
            return dialog._result;
        }
    }
}
