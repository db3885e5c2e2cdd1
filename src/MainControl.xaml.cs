/*
 * Drives a device browser view: a NetworkBrowser fills a device collection that a
 * CollectionViewSource filters by SearchText, groups by category and model, and sorts with a
 * natural-order name comparer. Picking a row sends its DeviceInfo to one of three editors. The
 * last picked name is remembered, so a device removed and re-added by discovery gets its selection
 * back. Browsing starts on Loaded and stops on Unloaded, which also set and clear the static
 * singleton. A shared one-second timer refreshes the image of the device image that became visible
 * last, and camera rows show a preview while their tooltip is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using TALDEZA.LanviNix.Discovery;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    public partial class MainControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Created with this control's Dispatcher, and started and stopped with the control's
        /// Loaded and Unloaded events.
        /// </summary>
        private NetworkBrowser _Browser;
        private string _SearchText = "";
        private bool _GroupByCategory = true;
        private bool _GroupByType = true;
        /// <summary>
        /// Name of the device last passed to OpenDeviceInfoPage with a non-null value. It is kept
        /// when the selection is cleared, so Devices_CollectionChanged can reselect a device with
        /// that name when it is added again.
        /// </summary>
        private String _LastSelectedName;
        /// <summary>
        /// Created on the first image visibility change and shared by all images; its Tag holds the
        /// one image being refreshed.
        /// </summary>
        private DispatcherTimer _imageRefreshTimer;
        public static MainControl MainControlSingleton { get; set; }

        /// <summary>
        /// Runs once, before the first instance is built, to call HttpFixer and to enable and
        /// license the EO runtime for the whole process.
        /// </summary>
        static MainControl()
        {
            HttpFixer.SetAllowUnsafeHeaderParsing();

            EO.Base.Runtime.EnableEOWP = true;
            EO.WebBrowser.Runtime.AddLicense
            (
                "YOUR-EO-WEBBROWSER-LICENSE-KEY"
            );
        }

        /// <summary>
        /// The cvs resource exists only after InitializeComponent, so the comparer is attached
        /// last. The data context and the change handler are set before the XAML is loaded.
        /// </summary>
        public MainControl()
        {
            _Browser = new NetworkBrowser(Dispatcher);
            DataContext = _Browser.Devices;
            _Browser.Devices.CollectionChanged += Devices_CollectionChanged;
            InitializeComponent();
            // Browsing runs only while the control is loaded, and the singleton points at that
            // loaded instance.
            Loaded += (s, e) => { MainControlSingleton = this; _Browser.Start(); };
            Unloaded += (s, e) => { MainControlSingleton = null; _Browser.Stop(); };
            ((ListCollectionView)cvs.View).CustomSort = new AlphanumComparatorFast();
        }

        public string SearchText
        {
            get
            {
                return _SearchText;
            }
            set
            {
                // The guard skips the notification and a full re-filter when the same text is set
                // again.
                if (_SearchText != value)
                {
                    _SearchText = value;
                    NotifyOfPropertyChange(() => SearchText);

                    // Refresh reruns CollectionViewSource_Filter for every device; the comparer is
                    // then reassigned so the view sorts with it again.
                    cvs.View.Refresh();
                    ((ListCollectionView)cvs.View).CustomSort = new AlphanumComparatorFast();
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring match on Name: with "cam", "Front Camera" passes and "Switch
        /// 2" is hidden. An empty SearchText accepts everything, items that are not DeviceInfo
        /// always pass, and a device with a null Name is hidden whenever a search is active.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            var device = e.Item as DeviceInfo;

            bool accept = true;
            if (device != null)
            {
                if (SearchText != "")
                {
                    var filter = SearchText.ToLower();
                    accept = device.Name != null && device.Name.ToLower().Contains(filter);
                }
            }

			e.Accepted = accept;
        }

        public bool GroupByCategory
        {
            get
            {
                return _GroupByCategory;
            }
            set
            {
                if (_GroupByCategory != value)
                {
                    _GroupByCategory = value;
                    NotifyOfPropertyChange(() => GroupByCategory);
                    // Both setters pass both current flags, so toggling one grouping level keeps
                    // the other one.
                    SetUpGrouping(GroupByCategory, GroupByType);
                }
            }
        }

        public bool GroupByType
        {
            get
            {
                return _GroupByType;
            }
            set
            {
                if (_GroupByType != value)
                {
                    _GroupByType = value;
                    NotifyOfPropertyChange(() => GroupByType);
                    SetUpGrouping(GroupByCategory, GroupByType);
                }
            }
        }

        /// <summary>
        /// Rebuilds grouping from scratch. With both flags on, category is the outer level and
        /// model the inner one; with both off the list is flat. The comparer is reapplied
        /// afterwards so items inside each group stay in natural name order.
        /// </summary>
        private void SetUpGrouping(bool byCategory, bool byType)
        {
            cvs.GroupDescriptions.Clear();

            if(byCategory)
            {
                cvs.GroupDescriptions.Add(new PropertyGroupDescription() { PropertyName = "DeviceCategory" });
            }
            if(byType)
            {
                cvs.GroupDescriptions.Add(new PropertyGroupDescription() { PropertyName = "PrettyModel" });
            }

            ((ListCollectionView)cvs.View).CustomSort = new AlphanumComparatorFast();
        }

        //local comparer class
        private class AlphanumComparatorFast : System.Collections.IComparer
        {
            /// <summary>
            /// Natural ordering of DeviceInfo names. Each name is cut into runs of digits and runs
            /// of non-digits, and the runs at the same position are compared in turn: digit runs as
            /// integers, other runs as strings, and the first difference decides. For "2" and "10"
            /// both runs are digits, so 2 compared with 10 gives a negative result and "2" sorts
            /// first, where a plain string comparison would put "10" first.
            /// </summary>
            public int Compare(object x, object y)
            {
                try
                {
                    string str1 = (x as DeviceInfo).Name;
                    // A null name on either side makes the pair count as equal.
                    if (null == str1)
                        return 0;
                    string str2 = (y as DeviceInfo).Name;
                    if (null == str2)
                        return 0;

                    int len1 = str1.Length;
                    int len2 = str2.Length;
                    int marker1 = 0;
                    int marker2 = 0;

                    // Walk through two the strings with two markers.
                    while (marker1 < len1 && marker2 < len2)
                    {
                        char ch1 = str1[marker1];
                        char ch2 = str2[marker2];

                        // Some buffers we can build up characters in for each chunk.
                        char[] space1 = new char[len1];
                        // loc1 and loc2 count how many characters of the current run have been
                        // copied. The buffers are sized to the whole name because one run can span
                        // all of it.
                        int loc1 = 0;
                        char[] space2 = new char[len2];
                        int loc2 = 0;

                        // Walk through all following characters that are digits or
                        // characters in BOTH strings starting at the appropriate marker.
                        // Collect char arrays.
                        do
                        {
                            // Copying stops at the end of the name or at the first character whose
                            // digit-ness differs from the run's first character. That character
                            // stays at the marker and starts the next run.
                            space1[loc1++] = ch1;
                            marker1++;

                            if (marker1 < len1)
                            {
                                ch1 = str1[marker1];
                            }
                            else
                            {
                                break;
                            }
                        } while (char.IsDigit(ch1) == char.IsDigit(space1[0]));

                        do
                        {
                            space2[loc2++] = ch2;
                            marker2++;

                            if (marker2 < len2)
                            {
                                ch2 = str2[marker2];
                            }
                            else
                            {
                                break;
                            }
                        } while (char.IsDigit(ch2) == char.IsDigit(space2[0]));

                        // If we have collected numbers, compare them numerically.
                        // Otherwise, if we have strings, compare them alphabetically.
                        string str3 = new string(space1);
                        string str4 = new string(space2);

                        int result;

                        // The runs are compared as numbers only when both are digit runs; a digit
                        // run against a text run falls back to a string comparison. A digit run
                        // too long for int makes int.Parse throw, and the catch below then reports
                        // the pair as equal.
                        if (char.IsDigit(space1[0]) && char.IsDigit(space2[0]))
                        {
                            int thisNumericChunk = int.Parse(str3);
                            int thatNumericChunk = int.Parse(str4);
                            result = thisNumericChunk.CompareTo(thatNumericChunk);
                        }
                        else
                        {
                            result = str3.CompareTo(str4);
                        }

                        if (0 != result)
                            return result;
                    }

                    // Reached when one name runs out while every run so far was equal: the shorter
                    // name sorts first, and equal lengths give 0.
                    return len1 - len2;
                }
                catch (Exception)
                {
                }
                // Any exception ends here and counts as equal, including a cast that yields null
                // for a non-DeviceInfo item.
                return 0;
            }
        }

        /// <summary>
        /// Looked up in Resources on every access; it is null if the key is missing or holds
        /// another type.
        /// </summary>
        public CollectionViewSource cvs => Resources["cvs"] as CollectionViewSource;

        /// <summary>
        /// Asks the web editor when it is visible, and the network editor in every other case,
        /// including when the hyper editor is the one showing.
        /// </summary>
        public bool CanClose()
        {
            if (_WebEditor.Visibility == System.Windows.Visibility.Visible)
            {
                return _WebEditor.CanClose();
            }
            else
            {
                return _NetEditor.CanClose();
            }
        }

        private void Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Removing the selected device clears the selection. That reaches
                // OpenDeviceInfoPage with null and hides all editors, while _LastSelectedName
                // keeps the old name.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                {
                    foreach (DeviceInfo oldItem in e.OldItems.OfType<DeviceInfo>().ToList())
                    {
                        if (oldItem.Name == _LastSelectedName)
                        {
                            _List.SelectedItem = null;
                        }
                    }
                }

                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    foreach (DeviceInfo newItem in e.NewItems.OfType<DeviceInfo>())
                    {
                        // A device re-added under the remembered name is selected again, which
                        // reopens its editor; empty names never match.
                        if (!String.IsNullOrEmpty(newItem.Name) && newItem.Name == _LastSelectedName)
                        {
                            _List.SelectedItem = newItem;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Collection Change Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void _List_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var info = _List.SelectedItem as DeviceInfo;
            OpenDeviceInfoPage(info);
        }

        /// <summary>
        /// Chooses one editor and hides the other two. No WebConfigurationAddress gives the network
        /// editor, an address on an IOUsbBridge gives the hyper editor, and any other address gives
        /// the web editor. The address test comes first, so a bridge without an address still opens
        /// the network editor. Null hides all three editors.
        /// </summary>
        public void OpenDeviceInfoPage(DeviceInfo info)
        {
            try
            {
                if (info != null)
                {
                    // Remembered before any editor is switched, so the collection handler can
                    // restore this selection later.
                    _LastSelectedName = info.Name;

                    if (String.IsNullOrEmpty(info.WebConfigurationAddress))
                    {
                        // The switch is queued on the dispatcher instead of running inline, so it
                        // runs after the current selection event has finished.
                        Dispatcher.BeginInvoke(new Action
                        (
                            () =>
                            {
                                _NetEditor.Visibility = System.Windows.Visibility.Visible;
                                _WebEditor.Visibility = System.Windows.Visibility.Collapsed;
                                _HyperEditor.Visibility = System.Windows.Visibility.Collapsed;
                                _NetEditor.DeviceInfo = info;
                            }
                        )
                        );
                    }
                    else if (info.DeviceType == DeviceType.IOUsbBridge)
                    {
                        Dispatcher.BeginInvoke(new Action
                        (
                            () =>
                            {
                                _NetEditor.Visibility = System.Windows.Visibility.Collapsed;
                                _WebEditor.Visibility = System.Windows.Visibility.Collapsed;
                                _HyperEditor.Visibility = System.Windows.Visibility.Visible;
                                _HyperEditor.DeviceInfo = info;
                            }
                        )
                        );
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action
                        (
                            () =>
                            {
                                _NetEditor.Visibility = System.Windows.Visibility.Collapsed;
                                _WebEditor.Visibility = System.Windows.Visibility.Visible;
                                _HyperEditor.Visibility = System.Windows.Visibility.Collapsed;
                                _WebEditor.DeviceInfo = info;
                            }
                        )
                        );
                    }
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action
                    (
                        () =>
                        {
                            _NetEditor.Visibility = System.Windows.Visibility.Collapsed;
                            _WebEditor.Visibility = System.Windows.Visibility.Collapsed;
                            _HyperEditor.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    )
                    );
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console; the editors keep whatever state they
                // had.
                Console.WriteLine(ex.Message);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyOfPropertyChange(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        /// <summary>
        /// Turns a lambda such as () =&gt; SearchText into the name "SearchText" and raises the
        /// string overload with it.
        /// </summary>
        private void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            NotifyOfPropertyChange(GetMemberInfo(property).Name);
        }

        /// <summary>
        /// A body wrapped in a conversion (a UnaryExpression) is unwrapped to its operand first. A
        /// body that is not a member access makes the cast throw InvalidCastException.
        /// </summary>
        private MemberInfo GetMemberInfo(System.Linq.Expressions.Expression expression)
        {
            var lambda = (LambdaExpression)expression;
            MemberExpression memberExpression;
            if (lambda.Body is UnaryExpression)
            {
                var unaryExpression = (UnaryExpression)lambda.Body;
                memberExpression = (MemberExpression)unaryExpression.Operand;
            }
            else { memberExpression = (MemberExpression)lambda.Body; }
            return memberExpression.Member;
        }

        /// <summary>
        /// Only one image is tracked at a time. An image becoming visible moves the timer to that
        /// image, and any image turning invisible stops the timer and clears its Tag, whichever
        /// image the Tag held.
        /// </summary>
        private void Image_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_imageRefreshTimer == null)
            {
                _imageRefreshTimer = new DispatcherTimer();
                _imageRefreshTimer.Tick += _imageRefreshTimer_Tick;
                _imageRefreshTimer.Interval = TimeSpan.FromSeconds(1.0);
            }

            var image = sender as Image;
            if (image != null)
            {
                if (image.IsVisible)
                {
                    _imageRefreshTimer.Tag = image;
                    _imageRefreshTimer.Start();
                }
                else
                {
                    _imageRefreshTimer.Stop();
                    _imageRefreshTimer.Tag = null;
                }
            }
        }

        /// <summary>
        /// Each tick asks the device bound to the tracked image to refresh its picture. A missing
        /// image or a data context that is not a DeviceInfo makes the call do nothing.
        /// </summary>
        private void _imageRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (_imageRefreshTimer.Tag != null)
            {
                // The tag holds the image; its device is the image's data context.
                ((_imageRefreshTimer.Tag as Image)?.DataContext as DeviceInfo)?.RefreshImage();
            }
        }

        private void ClearSearchClick(object sender, RoutedEventArgs e)
        {
            searchBox.Text = "";
        }

        /// <summary>
        /// Only expanders present in _List's visual tree at the moment of the click are changed.
        /// </summary>
        private void ExpandGroupsClick(object sender, RoutedEventArgs e)
        {
            foreach (var expander in FindVisualChildren<Expander>(_List))
            {
                expander.IsExpanded = true;
            }
        }

        private void CollapseGroupsClick(object sender, RoutedEventArgs e)
        {
            foreach (var expander in FindVisualChildren<Expander>(_List))
            {
                expander.IsExpanded = false;
            }
        }

        /// <summary>
        /// Lazy depth-first search that returns every descendant of type T in pre-order, including
        /// a T nested inside another T. A null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        Point _mouseToolTipPoint = new Point(0.0, 0.0);

        private ArrowImagePreviewToolTip _cameraPreview;

        /// <summary>
        /// A camera's row shows its snapshot preview in the MainControl's adorner layer while its
        /// tooltip is open.
        /// </summary>
        private void CameraToolTip_Opened(object sender, ToolTipEventArgs e)
        {
            var row = sender as FrameworkElement;
            var info = row?.DataContext as DeviceInfo;
            // Only networked cameras get a preview. Any earlier preview is stopped first, so at
            // most one preview is alive at a time.
            if (info != null && info.DeviceType == DeviceType.NetworkedCamera)
            {
                _cameraPreview?.Stop();
                _cameraPreview = new ArrowImagePreviewToolTip(row, this, info);
            }
        }

        /// <summary>
        /// Stops and drops the current preview whenever a tooltip wired to this handler closes.
        /// </summary>
        private void CameraToolTip_Closed(object sender, ToolTipEventArgs e)
        {
            _cameraPreview?.Stop();
            _cameraPreview = null;
        }
    }
}
