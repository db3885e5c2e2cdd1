/*
 * Keeps an observable list of discovered devices and polls each one for its status. Start
 * subscribes to the shared ServiceBrowser, seeds the list from its current services and starts a
 * five-second dispatcher timer. Service add and remove events are marshaled onto the given
 * dispatcher and applied to the list there. Each tick stops the timer, copies the list and runs a
 * background pass that awaits UpdateDevice for every device in turn, then restarts the timer, so
 * timer passes do not overlap. Stop undoes Start's subscription, discovery count and timer, and
 * each of Start and Stop acts only when the started state calls for it.
 */
using TALDEZA.LanviNix.Discovery;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
    internal class NetworkBrowser
    {
        /// <summary>
        /// Holds one entry per discovered service, matched by DeviceInfo equality; the Devices
        /// property hands out this same instance, so anything bound to it sees every add and
        /// remove.
        /// </summary>
        private readonly ObservableCollection<DeviceInfo> _Devices = new ObservableCollection<DeviceInfo>();
        public ObservableCollection<DeviceInfo> Devices
        {
            get
            {
                return _Devices;
            }
        }

        /// <summary>
        /// Set once in the constructor; it owns the timer and receives every queued service change.
        /// </summary>
        private readonly Dispatcher _Dispatcher;
        private DispatcherTimer _Timer;
        /// <summary>
        /// Guards Start and Stop against repeated calls and tells a finishing pass whether to
        /// restart the timer.
        /// </summary>
        private bool _Started = false;

        public NetworkBrowser(Dispatcher dispatcher)
        {
            _Dispatcher = dispatcher;
        }

        public void Start()
        {
            if(!_Started)
            {
                _Started = true;
                // Because the tick stops the timer and the pass restarts it, the five seconds run
                // from the end of the previous pass rather than at a fixed period.
                _Timer = new DispatcherTimer(DispatcherPriority.Normal, _Dispatcher) { Interval = TimeSpan.FromSeconds(5) };
                _Timer.Tick += _Timer_Tick;
                _Timer.Start();
                // Paired with the decrement in Stop; the _Started guard keeps each started browser
                // counted once.
                ServiceBrowser.Singleton.PeripheralDiscoveryCountIncrement();
                // Subscribing before reading CurrentServices means a service can show up both in
                // the list and in a queued Add event; AddService's Contains check keeps a single
                // entry when the two DeviceInfo objects compare equal.
                ServiceBrowser.Singleton.ServiceChanged += new ServiceBrowser.ServiceChangedHandler(ServiceBrowser_ServiceChanged);
                foreach (var s in ServiceBrowser.Singleton.CurrentServices)
                {
                    AddService(s);
                }
                ServiceBrowser.Singleton.StartWSDiscovery();
            }
        }

        private void ServiceBrowser_ServiceChanged(object sender, ServiceChangeEventArgs e)
        {
            // BeginInvoke queues the change instead of running it on the raising thread, so list
            // edits happen on _Dispatcher in the order queued and the raiser does not wait for
            // them.
            this._Dispatcher.BeginInvoke(new Action(() =>
            {
                this.UpdateServices(e);
            }));
        }

        private void _Timer_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps further ticks from starting a second pass while this one runs;
            // UpdateDevices restarts the timer when it finishes.
            _Timer.Stop();
            // The snapshot is taken here, on the dispatcher that adds and removes devices, so the
            // pass iterates it while devices come and go.
            var devices = Devices.ToList();
            // The returned task is not awaited; the pass runs off the dispatcher and handles the
            // timer restart itself.
            Task.Factory.StartNew(() => UpdateDevices(devices));
        }

        private async Task UpdateDevices(List<DeviceInfo> devices)
        {
            // Devices are refreshed one at a time, so a slow device delays the rest of the pass
            // and, with it, the next tick.
            foreach (var device in devices)
            {
                await UpdateDevice(device);
            }
            // A pass that ends after Stop leaves the timer stopped.
            if (_Started)
            {
                _Timer.Start();
            }
        }

        /// <summary>
        /// Refreshes one device. It picks a communication method if none is valid, fetches cards
        /// once for frame-type devices, then reads status and sets State and ErrorString. It
        /// returns at once if the device is already being updated, which keeps AddService's call
        /// and a timer pass from working on the same listed object together.
        /// </summary>
        private async Task UpdateDevice(DeviceInfo device)
        {
            if(device.IsUpdating)
            {
                return;
            }
            try
            {
                device.IsUpdating = true;
                if (!device.CommMethod.IsValid)
                {
                    // The search uses every known IP and the secure-web-server flag; its result
                    // may still be invalid, which falls through to the Error branch below.
                    device.CommMethod = await Util.BestCommunicationMethodAsync(device.Ips, device.HasSecureWebServer);
                }

                if (device.CommMethod.IsValid)
                {
                    // Cards are fetched only for these four types, and only while Cards is still
                    // null, so they are read once and then kept; the four listed part numbers are
                    // excluded even when their type matches.
                    if (device.DeviceType == DeviceType.Core
                        || device.DeviceType == DeviceType.IOFrame
                        || device.DeviceType == DeviceType.IOFrame8S
                        || device.DeviceType == DeviceType.IO510i)
                    {
                        if (device.PartNumber != "Core 110f" &&
                            device.PartNumber != "Core 110c" &&
                            device.PartNumber != "CMS-5000" &&
                            device.PartNumber != "I/O-110f" &&
                            device.Cards == null)
                        {
                            device.Cards = await DeviceStatus.GetDeviceCards(device.CommMethod);
                        }
                    }

                    // The branch is chosen by part number CMS-5000 first, then by any type other
                    // than NetworkedCamera, else as a camera. For CMS-5000 and cameras a non-empty
                    // StatusPretty means Error; for example, a camera whose StatusPretty is empty
                    // ends Ok with ErrorString cleared.
                    if (device.PartNumber == "CMS-5000")
                    {
                        device.Status = await DeviceStatus.GetCMS5kStatus(device.CommMethod);
                        if (!string.IsNullOrEmpty(device.Status.StatusPretty))
                        {
                            device.State = State.Error;
                            device.ErrorString = device.NoContentMessage;
                        }
                        else
                        {
                            device.State = State.Ok;
                            device.ErrorString = null;
                        }
                    }
                    else if (device.DeviceType != DeviceType.NetworkedCamera)
                    {
                        // For all other devices, a status read that returns without throwing
                        // always counts as Ok.
                        device.Status = await DeviceStatus.GetDeviceStatus(device.CommMethod);
                        device.State = State.Ok;
                        device.ErrorString = null;
                    }
                    else
                    {
                        device.Status = await DeviceStatus.GetCameraStatus(device.CommMethod);
                        if (!string.IsNullOrEmpty(device.Status.StatusPretty))
                        {
                            device.State = State.Error;
                            device.ErrorString = device.NoContentMessage;
                        }
                        else
                        {
                            device.State = State.Ok;
                            device.ErrorString = null;
                        }
                    }
                }
                else
                {
                    // No usable method was found, so the device shows as an error until a later
                    // pass finds one.
                    device.State = State.Error;
                    device.ErrorString = device.NoContentMessage;
                }
            }
            catch (System.Exception e)
            {
                // On any failure the method is discarded, so the next pass searches again if the
                // fresh CommunicationMethod reports invalid; State keeps its previous value and
                // only ErrorString changes.
                device.CommMethod = new CommunicationMethod();
                device.ErrorString = e.Message;
            }
            finally
            {
                // Cleared in every outcome so that later passes can update the device again.
                device.IsUpdating = false;
            }
        }

        /// <summary>
        /// Builds a DeviceInfo from a discovery record, adds it if no equal device is listed, then
        /// starts a refresh of it.
        /// </summary>
        private void AddService(Service service)
        {
            // DeviceType starts as Core and stays Core for any discovery type that neither switch
            // maps; PartNumber comes from the part_number text record and drives UpdateDevice's
            // branches.
            var info = new DeviceInfo
            {
                Id = service.Id,
                Name = service.HostName,
                Ips = service.Ips.ToList(),
                DeviceType = DeviceType.Core,
                PartNumber = service.GetTextRecord("part_number"),
                WebConfigurationAddress = service.GetTextRecord("web_cfg_url"),
            };

            // The two switches cover disjoint sets of types, so at most one of them assigns, and
            // splitting them does not change the result.
            switch (service.DeviceType)
            {
                case TALDEZA.LanviNix.Discovery.DeviceType.Core:
                    info.DeviceType = DeviceType.Core;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.DXAmp:
                    info.DeviceType = DeviceType.DXAmp;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IOFrame:
                    info.DeviceType = DeviceType.IOFrame;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.PageStation:
                    info.DeviceType = DeviceType.PageStation;
                    break;

                default:
                    break;
            }

            switch (service.DeviceType)
            {
                case TALDEZA.LanviNix.Discovery.DeviceType.TSC8:
                    info.DeviceType = DeviceType.TSC8;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC7t:
                    info.DeviceType = DeviceType.TSC7t;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC7w:
                    info.DeviceType = DeviceType.TSC7w;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC3:
                    info.DeviceType = DeviceType.TSC3;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC47G2:
                    info.DeviceType = DeviceType.TSC47G2;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC55G2:
                    info.DeviceType = DeviceType.TSC55G2;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC80G2:
                    info.DeviceType = DeviceType.TSC80G2;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSC116G2:
                    info.DeviceType = DeviceType.TSC116G2;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSCG35:
                    info.DeviceType = DeviceType.TSCG35;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSCG37:
                    info.DeviceType = DeviceType.TSCG37;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.TSCG310:
                    info.DeviceType = DeviceType.TSCG310;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IO1616:
                    info.DeviceType = DeviceType.IO1616;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IO22:
                    info.DeviceType = DeviceType.IO22;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IOFrame8S:
                    info.DeviceType = DeviceType.IOFrame8S;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IO8Flex:
                    info.DeviceType = DeviceType.IO8Flex;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.CXQAmp:
                    info.DeviceType = DeviceType.CXQAmp;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.DPAAmp:
                    info.DeviceType = DeviceType.DPAAmp;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.NetworkedCamera:
                    info.DeviceType = DeviceType.NetworkedCamera;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IOUsbBridge:
                    info.DeviceType = DeviceType.IOUsbBridge;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IO510i:
                    info.DeviceType = DeviceType.IO510i;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.IO110f:
                    info.DeviceType = DeviceType.IO110f;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.NV_32_H_DEPRECATED:
                    info.DeviceType = DeviceType.NV_32_HD_DEPRECATED;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.NV_32_H:
                    info.DeviceType = DeviceType.NV_32_H;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.DCIO:
                    info.DeviceType = DeviceType.DCIO;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.DCIOH:
                    info.DeviceType = DeviceType.DCIOH;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.CMS5000:
                    info.DeviceType = DeviceType.CMS5000;
                    break;

                case TALDEZA.LanviNix.Discovery.DeviceType.LCQLN:
                    info.DeviceType = DeviceType.LCQLN;
                    break;

                default:
                    break;
            }

            if (!_Devices.Contains(info))
            {
                try
                {
                    _Devices.Add(info);
                }
                catch (Exception ex)
                {//Cannot add COM object to Collection<,> VSTS 344931
                    try
                    {
                        // If Add throws, the add is queued again on the current thread's
                        // dispatcher at Background priority; a failure to queue it is ignored.
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            _Devices.Add(info);
                        }), DispatcherPriority.Background);
                    }
                    catch (Exception exc2)
                    {
                    }
                }
            }
            // Not awaited: it runs on this thread until its first await. It refreshes info even
            // when an equal device was already listed and info itself was not added.
            UpdateDevice(info);
        }

        /// <summary>
        /// Applies one queued service change; change kinds other than Add and Remove are ignored.
        /// </summary>
        private void UpdateServices(ServiceChangeEventArgs e)
        {
            if (e.Change == ServiceChangeEventArgs.Changes.Add)
            {
                AddService(e.Service);
            }
            else if (e.Change == ServiceChangeEventArgs.Changes.Remove)
            {
                // This probe holds only Id, so removal finds the listed device only if DeviceInfo
                // equality matches on Id.
                var info = new DeviceInfo { Id = e.Service.Id };
                if (_Devices.Contains(info))
                {
                    try
                    {
                        _Devices.Remove(info);
                    }
                    catch (Exception ex)
                    {//Cannot add COM object to Collection<,> VSTS 344931
                        try
                        {
                            // Same queued fallback as in AddService, used here for removal.
                            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                            {
                                _Devices.Remove(info);
                            }), DispatcherPriority.Background);
                        }
                        catch (Exception exc2)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops counting this browser, unsubscribes, and stops the timer and WS-Discovery, then
        /// clears _Started so that a pass still running does not restart the timer.
        /// </summary>
        public void Stop()
        {
            if(_Started)
            {
                ServiceBrowser.Singleton.PeripheralDiscoveryCountDecrement();
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in Start.
                ServiceBrowser.Singleton.ServiceChanged -= new ServiceBrowser.ServiceChangedHandler(ServiceBrowser_ServiceChanged);
                _Timer?.Stop();
                ServiceBrowser.Singleton.StopWSDiscovery();
                _Started = false;
            }
        }
    }
}
