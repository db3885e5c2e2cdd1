// A host program for the library: one window whose content is a MainControl. It restores and
// saves its bounds through HyperlinkConfigurationEditor, and does not close while the open editor
// says it cannot.
using System;
using System.Windows;
using TALDEZA.LanviNix.DeviceConfigurator;

namespace HostWindow
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var control = new MainControl();
            var window = new Window { Name = "HostWindow", Title = "Device Configurator", Width = 1024, Height = 700, Content = control };
            HyperlinkConfigurationEditor.LoadWindowState(window);
            window.Closing += (s, e) =>
            {
                if (!control.CanClose())
                {
                    e.Cancel = true;
                    return;
                }
                HyperlinkConfigurationEditor.SaveWindowState(window);
            };
            new Application().Run(window);
        }
    }
}
