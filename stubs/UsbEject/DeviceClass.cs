// Stand-in for UsbEject.DeviceClass and UsbEject.VolumeDeviceClass (the UsbEject library is served by no
// package registry): a device class lists its devices; the volume class lists the removable drives
// (DriveInfo) as Volumes.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UsbEject
{
    public abstract class DeviceClass
    {
        public abstract IEnumerable<Volume> Devices { get; }
    }

    public class VolumeDeviceClass : DeviceClass
    {
        public override IEnumerable<Volume> Devices
        {
            get
            {
                return DriveInfo.GetDrives()
                    .Where(drive => drive.DriveType == DriveType.Removable)
                    .Select(drive => new Volume(drive.Name.TrimEnd('\\')))
                    .ToList();
            }
        }
    }
}
