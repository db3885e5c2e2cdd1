using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace TALDEZA.Common
{
    /// <summary>
    /// Each window's bounds and state, kept by window name (or type when it has none) in a plain XML
    /// file: settings/window elements with name, left, top, width, height and state attributes.
    /// </summary>
    public class Settings
    {
        private readonly Dictionary<string, XmlElement> _Windows = new Dictionary<string, XmlElement>();
        private XmlDocument _Document = NewDocument();

        private static XmlDocument NewDocument()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("settings"));
            return doc;
        }

        private static string Key(Window window)
        {
            return string.IsNullOrEmpty(window.Name) ? window.GetType().FullName : window.Name;
        }

        public void Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            _Document = doc;
            _Windows.Clear();
            foreach (XmlElement element in doc.SelectNodes("settings/window"))
            {
                _Windows[element.GetAttribute("name")] = element;
            }
        }

        public void Save(string file)
        {
            _Document.Save(file);
        }

        /// <summary>
        /// Keeps the normal bounds, so a maximized window comes back maximized over the bounds it
        /// had before.
        /// </summary>
        public void SaveWindowState(Window window)
        {
            var bounds = window.RestoreBounds;
            if (bounds.IsEmpty)
            {
                return;
            }
            var key = Key(window);
            if (!_Windows.TryGetValue(key, out var element))
            {
                element = _Document.CreateElement("window");
                element.SetAttribute("name", key);
                _Document.DocumentElement.AppendChild(element);
                _Windows[key] = element;
            }
            element.SetAttribute("left", bounds.Left.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("top", bounds.Top.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("width", bounds.Width.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("height", bounds.Height.ToString(CultureInfo.InvariantCulture));
            element.SetAttribute("state", (window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal).ToString());
        }

        /// <summary>
        /// A window with nothing saved keeps its own bounds.
        /// </summary>
        public void RestoreWindowState(Window window)
        {
            if (_Windows.TryGetValue(Key(window), out var element))
            {
                window.Left = double.Parse(element.GetAttribute("left"), CultureInfo.InvariantCulture);
                window.Top = double.Parse(element.GetAttribute("top"), CultureInfo.InvariantCulture);
                window.Width = double.Parse(element.GetAttribute("width"), CultureInfo.InvariantCulture);
                window.Height = double.Parse(element.GetAttribute("height"), CultureInfo.InvariantCulture);
                window.WindowState = element.GetAttribute("state") == WindowState.Maximized.ToString() ? WindowState.Maximized : WindowState.Normal;
            }
        }
    }
}
