/*
 * Does the host's part outside CorelDRAW: creates the stand-in Application with one open
 * document and shows the docker in a window, as the host would.
 */
using System;
using System.Windows;

namespace Yerel3D
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Corel.Interop.VGCore.Application { ActiveDocument = new Corel.Interop.VGCore.Document() };
            var window = new Window { Title = "IXBETRA 3D", Width = 340, Height = 760, Content = new DockerUI(app) };
            new System.Windows.Application().Run(window);
        }
    }
}
