using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace Yerel3D.Tests
{
    /// <summary>
    /// Points the per-user data and settings folders (Mono reads the XDG variables) at a fresh
    /// temporary folder. Mono has no WPF: the one WPF type that loading the nesting class needs
    /// (the Brush in a cached lambda's type) is emitted empty when PresentationCore is asked for.
    /// </summary>
    internal static class TestHome
    {
        internal static readonly string Root = Create();

        private static string Create()
        {
            string root = Path.Combine(Path.GetTempPath(), "yerel3d-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            AssemblyBuilder presentationCore = null;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (!e.Name.StartsWith("PresentationCore,")) return null;
                if (presentationCore == null)
                {
                    presentationCore = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(e.Name), AssemblyBuilderAccess.Run);
                    presentationCore.DefineDynamicModule("PresentationCore").DefineType("System.Windows.Media.Brush", TypeAttributes.Public | TypeAttributes.Abstract).CreateType();
                }
                return presentationCore;
            };
            return root;
        }
    }
}
