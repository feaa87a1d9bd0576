/*
 * Builds a small borderless message window in code, in the palette of the support dialog: the
 * title as window title and heading, the message wrapped below it, and one "Tamam" button that
 * closes it. A success message gets a green accent, anything else a red one. Show opens it modal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Yerel3D
{
    public class IxbetraAlertWindow : Window
    {
        private IxbetraAlertWindow(string message, string title, bool success)
        {
            var accent = new SolidColorBrush(success ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68));

            Title = title ?? "";
            Width = 420;
            var mainBorder = BuildFrame(this, accent);
            var mainStack = new StackPanel();
            mainStack.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

            mainStack.Children.Add(new TextBlock
            {
                Text = title ?? "",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                Margin = new Thickness(0, 0, 0, 10)
            });
            mainStack.Children.Add(new TextBlock
            {
                Text = message ?? "",
                Foreground = new SolidColorBrush(Color.FromRgb(191, 219, 254)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 17,
                Margin = new Thickness(0, 0, 0, 14)
            });

            var okBtn = new Button
            {
                Content = "Tamam",
                Width = 110,
                Height = 32,
                Background = accent,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            okBtn.Click += (s, e) => Close();
            mainStack.Children.Add(okBtn);

            mainBorder.Child = mainStack;

            this.Loaded += (s, e) => { try { IxbetraLang.TranslateTree(this); } catch { } };
        }

        /// <summary>
        /// Makes the window borderless and as tall as its content, like the support dialog, and
        /// returns the rounded dark frame that becomes its content.
        /// </summary>
        internal static Border BuildFrame(Window window, Brush borderBrush)
        {
            window.SizeToContent = SizeToContent.Height;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.WindowStyle = WindowStyle.None;
            window.AllowsTransparency = true;
            window.Background = Brushes.Transparent;
            window.ResizeMode = ResizeMode.NoResize;
            var frame = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18)
            };
            window.Content = frame;
            return frame;
        }

        public static void Show(string message, string title, bool success)
        {
            new IxbetraAlertWindow(message, title, success).ShowDialog();
        }
    }
}
