/*
 * Fills the eCut tab of the panel once: a heading and a button that starts eCut.exe from the
 * add-in's folder and reports the outcome through the panel's status callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Yerel3D
{
    public static class IxbetraECutBridge
    {
        /// <summary>
        /// Each call adds a new heading and button to the panel; statusCallback may be null, since
        /// every report goes through ?.Invoke.
        /// </summary>
        public static void PopulatePanel(StackPanel panel, Action<string> statusCallback)
        {
            panel.Children.Add(new TextBlock { Text = "eCut", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 6) });

            var btnOpen = new Button { Content = "eCut'u Aç", Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 6) };
            btnOpen.Click += (s, e) =>
            {
                try
                {
                    // The executable is looked up beside the running assembly rather than in the
                    // current directory, so it is found wherever the add-in is loaded from.
                    string asmDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    string exe = Path.Combine(asmDir, "eCut.exe");
                    if (!File.Exists(exe))
                    {
                        statusCallback?.Invoke("Hata: eCut.exe bulunamadı.");
                        return;
                    }
                    // UseShellExecute false starts the file directly, and the working directory is
                    // set to the add-in folder.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = "",
                        WorkingDirectory = asmDir,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    // Reported as soon as the process starts; the handler does not wait for eCut.
                    statusCallback?.Invoke("eCut açıldı.");
                }
                catch (Exception ex)
                {
                    // Any exception from the lookup or the start becomes a status message instead
                    // of escaping the click handler.
                    statusCallback?.Invoke("Hata: " + ex.Message);
                }
            };
            panel.Children.Add(btnOpen);
        }
    }
}
