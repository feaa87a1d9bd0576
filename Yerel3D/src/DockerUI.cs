/*
 * Hosts the tool panel inside the docker. Each constructor builds a PanelControl and makes it the
 * content. If that construction throws, a read-only error text box is shown instead. The static
 * constructor hooks an assembly resolver into the current AppDomain before either instance
 * constructor runs, so assemblies with the Corel. prefix can be found when PanelControl first
 * needs them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Yerel3D
{
    public class DockerUI : UserControl
    {
        private PanelControl _panel;

        static DockerUI()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveCorelAssembly;
        }

        /// <summary>
        /// Passes the host application object straight to PanelControl. Any exception from it,
        /// including a dependency that cannot be resolved, ends in the error box instead of
        /// reaching the host.
        /// </summary>
        public DockerUI(object app)
        {
            try
            {
                _panel = new PanelControl(app);
                Content = _panel;
            }
            catch (Exception ex)
            {
                Content = CreateErrorBox(ex);
            }
        }

        public DockerUI()
        {
            try
            {
                _panel = new PanelControl();
                Content = _panel;
            }
            catch (Exception ex)
            {
                Content = CreateErrorBox(ex);
            }
        }

        /// <summary>
        /// ex.ToString() includes inner exceptions and the stack trace, so the cause of a start-up
        /// failure can be read inside the docker itself.
        /// </summary>
        private static TextBox CreateErrorBox(Exception ex)
        {
            return new TextBox
            {
                Text = "IXBETRA 3D Panel Başlatma Hatası:\n\n" + ex.ToString(),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                Background = Brushes.Black,
                Foreground = Brushes.Yellow
            };
        }

        /// <summary>
        /// Only simple names starting with Corel. are handled. An already loaded assembly with the
        /// same simple name is returned whatever its version. Otherwise the Assemblies subfolder of
        /// the AppDomain base directory is tried. No match or any exception yields null, and the
        /// load then fails in the usual way.
        /// </summary>
        private static Assembly ResolveCorelAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                if (name.StartsWith("Corel.", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (loaded.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            return loaded;
                        }
                    }

                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string candidate = Path.Combine(baseDir, "Assemblies", name + ".dll");
                    if (File.Exists(candidate))
                    {
                        return Assembly.LoadFrom(candidate);
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
