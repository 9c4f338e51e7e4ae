// Stands in for the LibUsbDotNet library (not served by NuGet): only the members SudarHost calls, in the
// namespaces it imports. Its devices are simulated: the recorder stand-in (Recorder.cs) and, when the
// environment variable SUDAR_BOOT_DEVICE is set, a device in boot mode (BootDevice).
using System;
using System.Collections.Generic;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    /// <summary>
    /// A simulated device: what the host writes to an endpoint goes to Receive, what it reads comes from Send.
    /// </summary>
    public abstract class UsbDevice
    {
        public static string LastErrorString { get; protected set; } = "";

        public bool IsOpen { get; internal set; }

        public static UsbRegDeviceList AllDevices { get { return Attached(); } }

        public static UsbRegDeviceList AllLibUsbDevices { get { return Attached(); } }

        static UsbRegDeviceList Attached()
        {
            UsbRegDeviceList list = new UsbRegDeviceList();
            list.Add(new UsbRegistry(0x0451, 0x5058, Recorder.Attach));
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SUDAR_BOOT_DEVICE")))
                list.Add(new UsbRegistry(0x0451, 0x9010, () => new BootDevice()));
            return list;
        }

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id)
        {
            return new UsbEndpointWriter(this, (byte)id);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID id)
        {
            return new UsbEndpointReader(this, (byte)id);
        }

        /// <summary>Takes what the host wrote to endpoint ep; false when the device refuses it.</summary>
        protected internal abstract bool Receive(byte ep, byte[] data);

        /// <summary>Fills buf from offset with up to count bytes sent on endpoint ep: the count given, -1 on error.</summary>
        protected internal abstract int Send(byte ep, byte[] buf, int offset, int count);
    }

    public class UsbEndpointWriter
    {
        readonly UsbDevice device;
        readonly byte ep;

        internal UsbEndpointWriter(UsbDevice device, byte ep)
        {
            this.device = device;
            this.ep = ep;
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            bool ok = device.IsOpen && device.Receive(ep, buffer);
            transferLength = ok ? buffer.Length : 0;
            return ok ? ErrorCode.None : ErrorCode.IoSyncFailed;
        }
    }

    public class UsbEndpointReader
    {
        readonly UsbDevice device;
        readonly byte ep;

        internal UsbEndpointReader(UsbDevice device, byte ep)
        {
            this.device = device;
            this.ep = ep;
        }

        public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = device.IsOpen ? device.Send(ep, buffer, offset, count) : -1;
            if (transferLength < 0)
            {
                transferLength = 0;
                return ErrorCode.IoSyncFailed;
            }
            return transferLength == 0 ? ErrorCode.IoTimedOut : ErrorCode.None;
        }

        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return Read(buffer, 0, buffer.Length, timeout, out transferLength);
        }

        // The simulated devices answer reads on demand and queue nothing on this pipe, so there is
        // nothing to reset or discard.
        public bool Reset() { return true; }

        public bool Flush() { return true; }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode { None = 0, IoTimedOut = -2, IoSyncFailed = -3 }

    public enum WriteEndpointID : byte { Ep01 = 0x01, Ep02 = 0x02, Ep04 = 0x04 }

    public enum ReadEndpointID : byte { Ep01 = 0x81, Ep03 = 0x83 }

    public class UsbRegistry
    {
        readonly Func<UsbDevice> attach;

        public int Vid { get; }
        public int Pid { get; }

        public UsbRegistry(int vid, int pid, Func<UsbDevice> attach)
        {
            Vid = vid;
            Pid = pid;
            this.attach = attach;
        }

        public bool Open(out UsbDevice device)
        {
            device = attach();
            device.IsOpen = true;
            return true;
        }
    }

    public class UsbDeviceFinder
    {
        readonly int vid = -1, pid = -1;

        /// <summary>
        /// Finds devices registered under a device interface GUID. The simulated devices register none,
        /// so this finder matches no device.
        /// </summary>
        public UsbDeviceFinder(Guid deviceInterfaceGuid)
        {
        }

        public UsbDeviceFinder(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;
        }

        public bool Check(UsbRegistry reg)
        {
            return reg.Vid == vid && reg.Pid == pid;
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            UsbRegDeviceList found = new UsbRegDeviceList();
            found.AddRange(FindAll(finder.Check));
            return found;
        }
    }
}
