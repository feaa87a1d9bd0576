using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace Yerel3D.Tests
{
    /// <summary>
    /// Points the per-user data and settings folders (Mono reads the XDG variables) at a fresh
    /// temporary folder. Mono has no WPF: the WPF types that loading the nesting class (the Brush
    /// in a cached lambda's type) and the support dialog (its base and field types) needs are
    /// emitted empty when their assembly is asked for.
    /// </summary>
    internal static class TestHome
    {
        internal static readonly string Root = Create();

        private static readonly Dictionary<string, string[]> WpfTypes = new Dictionary<string, string[]>
        {
            { "PresentationCore", new[] { "System.Windows.Media.Brush" } },
            { "PresentationFramework", new[] { "System.Windows.Window", "System.Windows.Controls.StackPanel", "System.Windows.Controls.ScrollViewer", "System.Windows.Controls.TextBox", "System.Windows.Controls.ComboBox", "System.Windows.Controls.Button", "System.Windows.Controls.TextBlock" } },
        };

        private static string Create()
        {
            string root = Path.Combine(Path.GetTempPath(), "yerel3d-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            var emitted = new Dictionary<string, AssemblyBuilder>();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string name = e.Name.Split(',')[0];
                if (!WpfTypes.ContainsKey(name)) return null;
                if (!emitted.ContainsKey(name))
                {
                    var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(e.Name), AssemblyBuilderAccess.Run);
                    var module = assembly.DefineDynamicModule(name);
                    foreach (string type in WpfTypes[name]) module.DefineType(type, TypeAttributes.Public).CreateType();
                    emitted[name] = assembly;
                }
                return emitted[name];
            };
            return root;
        }
    }
}
