// Stand-in for EO.Wpf.WebControl, the WPF host of the EO browser engine (see EO.WebBrowser.cs):
// it renders nothing, and passes its key presses and right-clicks to its WebView.
using System.Windows.Controls;
using System.Windows.Input;

namespace EO.Wpf
{
    public class WebControl : Control
    {
        public WebControl()
        {
            Focusable = true;
        }

        public EO.WebBrowser.WebView WebView { get; set; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var modifiers = Keyboard.Modifiers;
            WebView?.OnKey(KeyInterop.VirtualKeyFromKey(e.Key), (modifiers & ModifierKeys.Control) != 0,
                (modifiers & ModifierKeys.Alt) != 0, (modifiers & ModifierKeys.Shift) != 0);
        }

        /// <summary>
        /// Shows the menu that BeforeContextMenu leaves; an item raises its command.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (WebView == null)
            {
                return;
            }
            var menu = new ContextMenu();
            foreach (var item in WebView.OnContextMenu().Items)
            {
                var entry = new MenuItem { Header = item.Text };
                entry.Click += (s, a) => WebView?.RaiseCommand(item.CommandId);
                menu.Items.Add(entry);
            }
            menu.IsOpen = menu.Items.Count > 0;
        }
    }
}
