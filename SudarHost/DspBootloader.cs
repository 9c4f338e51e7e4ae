/*
 * Uploads a binary image to every attached USB device with vendor 0x0451 and product 0x9010, both
 * at start-up and whenever such a device arrives. Init starts a device notifier whose arrival
 * events call BootLoadAllDevices. That method picks the image file and passes each matching
 * registry entry to BootLoad. BootLoad opens the device, writes the file to endpoint 1 in
 * byte-swapped packets of up to 64 bytes, and then releases the interface and closes the device.
 */
using System;
using System.Diagnostics;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.DeviceNotify;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Timers;


namespace SudarHost 
{
  public class DspBootloader
  {
    private const int usbTimeout = 1000;

    private string bootloadDevFilePath = @"C:\Users\devuser\Documents\SoundTrap Source\ST\SoundTrap Offloader\Debug\SoundTrapOffloader.bin";

    private IDeviceNotifier deviceNotifier;
    /// <summary>
    /// Subscribes to arrival events and enables the notifier, then loads devices that are already
    /// attached, so devices present now and devices plugged in later both receive the image.
    /// </summary>
    public void Init()
    {
      deviceNotifier = DeviceNotifier.OpenDeviceNotifier();
      deviceNotifier.OnDeviceNotify += new EventHandler<DeviceNotifyEventArgs>(onDeviceNotify);
      deviceNotifier.Enabled = true;
      BootLoadAllDevices();
    }

    public void BootLoadAllDevices()
    {
      string fileName;
      UsbDeviceFinder usbFinder = new UsbDeviceFinder(0x0451, 0x9010);
      UsbRegDeviceList devices = UsbDevice.AllLibUsbDevices.FindAll(usbFinder);

      // The development path is used only when a debugger is attached and that file exists.
      // Otherwise the image must sit in the same directory as the running assembly.
      if (Debugger.IsAttached && File.Exists(bootloadDevFilePath))
      {
        fileName = bootloadDevFilePath;
      }
      else
      {
        fileName = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) +
                                              Path.DirectorySeparatorChar + "SoundTrapOffloader.bin";
      }

      // Without an image file no device is loaded, even if matching devices were found.
      if(!File.Exists(fileName))
      {
        MessageBox.Show("Failed to find SUDAR bootloader file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      foreach (UsbRegistry dev in devices)
      {
        BootLoad(dev, fileName);
      }
    }

    /// <summary>
    /// Exceptions raised while loading are shown in a message box instead of escaping the
    /// notifier's event.
    /// </summary>
    private void onDeviceNotify(object sender, DeviceNotifyEventArgs e)
    {
      try
      {
        if (e.Device != null)
        {
          // A matching arrival reflashes every device that is found, not only the new one.
          if ((e.Device.IdVendor == 0x0451) && (e.EventType == EventType.DeviceArrival))
          {
            if (e.Device.IdProduct == 0x9010)
            {
              BootLoadAllDevices();
            }
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Exchanges each pair of bytes in place, so 0x12 0x34 becomes 0x34 0x12. Each step reads index
    /// i + 1, so the array is expected to have an even length.
    /// </summary>
    public void Swap(byte[] data)
    {
      for (int i = 0; i < data.Length; i += 2)
      {
        byte temp = data[i];
        data[i] = data[i + 1];
        data[i + 1] = temp;
      }
    }

    private void BootLoad(UsbRegistry usbreg, string fileName)
    {
      UsbEndpointWriter writer;
      UsbDevice device;
      int xferLength;

      byte[] bootloadData = new byte[64];

      FileInfo fi = new FileInfo(fileName);
      long length = fi.Length;

      // This is the number of full 64-byte packets. For a 150-byte file it is 2, and the remaining
      // 22 bytes are sent below as one shorter packet.
      int dataPackets = (int)(length / 64);

      usbreg.Open(out device);
      var wholeUsbDevice = device as IUsbDevice;
      if (wholeUsbDevice != null)
      {
        // This is a "whole" USB device. Before it can be used, 
        // the desired configuration and interface must be selected.
        // Select config #1 
        wholeUsbDevice.SetConfiguration(1);

        // Claim interface #0.
        wholeUsbDevice.ClaimInterface(0);
      }
      writer = device.OpenEndpointWriter(WriteEndpointID.Ep01);

      FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
      try
      {
        for (int count = 0; count < dataPackets; count++)
        {
          fs.Read(bootloadData, 0, 64);
          Swap(bootloadData);
          // If a packet fails, the rest of the file is not sent.
          if (writer.Write(bootloadData, usbTimeout, out xferLength) != ErrorCode.None)
          {
            return;
          }
          // length counts the bytes not yet sent, so the check after the loop sees only the tail.
          length -= 64;
        }
        if (length > 0)
        {
          bootloadData = new byte[length];
          fs.Read(bootloadData, 0, (int)length);
          Swap(bootloadData);
          writer.Write(bootloadData, usbTimeout, out xferLength);
        }
      }
      finally
      {
        // This also runs after an early return, so the file, the claimed interface and the device
        // handle are released after a failed write.
        fs.Close();
        if (wholeUsbDevice != null)
        {
          wholeUsbDevice.ReleaseInterface(0);
        }
        device.Close();
      }
    }
  }
}
