// Stand-in for the adapter's USB device interface: a device that is always there, with a fixed
// identity and data block. Only the members the flasher calls.
namespace DiscoAPILib
{
    public enum DeviceOpenMode
    {
        DeviceOpenMode_Shared,
        DEVICE_OPEN_SHARED,
        DEVICE_OPEN_MODE_VENDOR
    }

    public enum DeviceUpdateMode
    {
        DEVICE_UPDATE_NONE,
        DEVICE_UPDATE_MODE_VENDOR
    }

    public interface IDevice
    {
        object GUID { get; }
        bool InitEx(ref string name, ref string info, DeviceOpenMode openMode, DeviceUpdateMode updateMode);
        object ReadData();
        void Close();
        void Uninit();
    }

    public class CoDiscoAPIClass : IDevice
    {
        private static readonly byte[] identity = { 0x4D, 0x4C, 0x32, 0x00, 0x13, 0x57, 0x9B, 0xDF, 0x02, 0x46, 0x8A, 0xCE, 0x10, 0x32, 0x54, 0x76 };

        public object GUID => identity.Clone();

        public bool InitEx(ref string name, ref string info, DeviceOpenMode openMode, DeviceUpdateMode updateMode)
        {
            return true;
        }

        public object ReadData()
        {
            return identity.Clone();
        }

        public void Close()
        {
        }

        public void Uninit()
        {
        }
    }
}
