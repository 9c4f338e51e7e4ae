// Stands in for the device-notification part of the LibUsbDotNet library: the simulated devices are
// attached from the start, so each is announced with DeviceArrival when the notifier is switched on.
using System;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType { DeviceArrival, DeviceRemoveComplete }

    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; internal set; }
        public int IdProduct { get; internal set; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceNotifyInfo Device { get; internal set; }
        public EventType EventType { get; internal set; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
        bool Enabled { get; set; }
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new Notifier();
        }

        class Notifier : IDeviceNotifier
        {
            bool enabled;

            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

            public bool Enabled
            {
                get { return enabled; }
                set
                {
                    bool switchedOn = value && !enabled;
                    enabled = value;
                    if (switchedOn && OnDeviceNotify != null)
                    {
                        foreach (UsbRegistry reg in UsbDevice.AllDevices)
                        {
                            OnDeviceNotify(this, new DeviceNotifyEventArgs
                            {
                                Device = new UsbDeviceNotifyInfo { IdVendor = reg.Vid, IdProduct = reg.Pid },
                                EventType = EventType.DeviceArrival
                            });
                        }
                    }
                }
            }
        }
    }
}
