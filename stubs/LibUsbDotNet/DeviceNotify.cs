// Stands in for the device-notification part of the LibUsbDotNet library. The notifier reports changes
// only (a device plugged in or taken out while it runs); the simulated devices are attached from the
// start, so switching it on announces nothing.
using System;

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
            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify { add { } remove { } }

            public bool Enabled { get; set; }
        }
    }
}
