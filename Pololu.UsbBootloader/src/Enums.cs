/*
 * Bootloader status codes read from device responses, and upload modes sent as the initialize
 * request's value.
 */
namespace Pololu.UsbBootloader
{
    internal enum Error : ushort
    {
        /// <summary>
        /// Any value but None makes a page erase throw.
        /// </summary>
        None = 0,
        State = 1,
        Length = 2,
        Programming = 3,
        WriteProtection = 4,
        Verification = 5,
        AddressRange = 6,
        AddressOrder = 7,
        AddressAlignment = 8,
    }

    public enum UploadType : ushort
    {
        Standard = 0,
        DeviceSpecific = 1
    }

}
