/*
 * Carries the WebViewer window just opened for a new-window request to NewBrowserWindowOpened
 * handlers.
 */
namespace TALDEZA.LanviNix.DeviceConfigurator
{
    using System;

    public class NewBrowserWindowOpenedEventArgs : EventArgs
    {
        public WebViewer OpenedWindow { get; private set; }

        public NewBrowserWindowOpenedEventArgs(WebViewer openedWindow)
        {
            OpenedWindow = openedWindow;
        }
    }
}
