using System;
using System.Collections.Generic;
using System.Linq;
using Pololu.UsbWrapper;

namespace Pololu.UsbBootloader
{
    /// <summary>
    /// Wraps a USB device in bootloader mode. Callers must call initialize() before erase() or
    /// write(), and should confirm checkApplication() before restart().
    /// </summary>
    public class Bootloader : UsbDevice
    {
        /// <summary>
        /// Interface GUID used to enumerate bootloaders through WinUSB; the HID fallback matches on
        /// vendorID instead.
        /// </summary>
        public static Guid deviceInterfaceGuid = new Guid("82959cfa-7a2d-431f-a9a1-500b55d90950");


        public static UInt16 vendorID = 0x1FFB;
        /// <summary>
        /// Both delegates are invoked without null checks, so callers must set setProgress and
        /// setStatus before any upload or erase.
        /// </summary>
        public struct UploadFileCallbacks
        {
            public delegate void SetProgress(int progress, int maxProgress);
            public SetProgress setProgress;

            public delegate void SetStatus(string text);
            public SetStatus setStatus;
        }

        public Bootloader(DeviceListItem item)
            : base(item)
        {
        }

        /// <summary>
        /// Returns the flash block size that the bootloader supports.
        /// </summary>
        public UInt16 blockSize { get { return FirmwareImage.blockSize; } }

        /// <summary>
        /// Uses UsbDevice.getDeviceList to find it, but will fall back to
        /// HID if the WinUSB driver is not installed.
        /// </summary>
        /// <param name="productIds">A list of the eligible product IDs.</param>
        public static List<DeviceListItem> getConnectedDevices(IList<UInt16> productIds)
        {
            // Devices are filtered by product ID here, since the GUID lookup returns every
            // bootloader regardless of product.
            List<DeviceListItem> devices;
            try
            {
                devices = UsbDevice.getDeviceList(deviceInterfaceGuid);
            }
            catch (NotImplementedException)
            {
                // WinUSB does not appear to be supported.
                // Attempt to find device through HID.
                return UsbDevice.getDeviceList(vendorID, productIds.ToArray());
            }

            List<DeviceListItem> result = new List<DeviceListItem>();
            foreach (DeviceListItem device in devices)
            {
                // An empty productIds list yields an empty result, never an unfiltered one.
                if (productIds.Contains(device.productId))
                    result.Add(device);
            }

            return result;
        }

        /// <summary>
        /// Prepares the bootloader for erasing and programming.
        /// </summary>
        /// <param name="type">The kind of upload that will follow.</param>
        public void initialize(UploadType type)
        {
            try
            {
                // Vendor OUT request 0x80 with the upload type in wValue; any failure is rethrown
                // with the cause kept as the inner exception.
                this.controlTransfer(0x40, 0x80, (UInt16)type, 0);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to initialize the bootloader.", ex);
            }
        }

        /// <summary>
        /// This function will erase existing firmware, upload the specified
        /// firmware image file, and then start the application.
        /// </summary>
        /// <param name="fmiFileName">The firmware archive file (FMI file) to upload.</param>
        /// <param name="callbacks">Callbacks the function will call to report progress and status.</param>
        /// <exception cref="System.IO.IOException" />
        public static void uploadFile(DeviceListItem selectedBootloader, string fmiFileName, UploadFileCallbacks callbacks)
        {
           
            callbacks.setStatus("Reading firmware image archive file...");
            FirmwareArchive firmwareArchive = FirmwareArchive.load(fmiFileName);

            uploadFile(selectedBootloader, firmwareArchive, callbacks);
        }

        /// <summary>
        /// Exactly one image in the archive must match the device's product ID; zero or several
        /// matches abort before the device is opened.
        /// </summary>
        public static void uploadFile(DeviceListItem selectedBootloader, FirmwareArchive firmwareArchive, UploadFileCallbacks callbacks)
        {
            FirmwareImage selectedImage = null;

            // Find an image for this device.
            foreach (FirmwareImage image in firmwareArchive.images)
            {
                if (image.productId == selectedBootloader.productId)
                {
                    if (selectedImage == null)
                        selectedImage = image;
                    else
                        throw new Exception("There was an error selecting the firmware image to use.  "
                            + "This archive contains multiple images that support this product.");
                }
            }

            if (selectedImage == null)
                throw new Exception("There was an error selecting the firmware image to use.  "
                    + "This archive contains no images that support this product.");

            // Order matters: initialize, then erase, then write, then restart. Writing over
            // unerased flash or restarting on a partial image would leave the application invalid.
            using (Bootloader bootloader = new Bootloader(selectedBootloader))
            {
                bootloader.initialize(selectedImage.uploadType);
                callbacks.setStatus("Step 1 of 2: Erasing existing firmware...");
                bootloader.erase(callbacks);

                callbacks.setStatus("Step 2 of 2: Uploading new firmware...");
                bootloader.write(selectedImage, callbacks);

                callbacks.setStatus("Upload complete.");

                // Restart the device (run the user firmware).
                bootloader.restart();
            }
        }

        /// <summary>
        /// This function will erase existing firmware.
        /// </summary>
        /// <param name="selectedBootloader">The device to erase.</param>
        /// <param name="callbacks">Callbacks the function will call to report progress and status.</param>
        /// <exception cref="System.IO.IOException" />
        public static void erase(DeviceListItem selectedBootloader, UploadFileCallbacks callbacks)
        {
            using (Bootloader bootloader = new Bootloader(selectedBootloader))
            {
                bootloader.initialize(UploadType.Standard);
                callbacks.setStatus("Step 1 of 1: Erasing existing firmware...");
                bootloader.erase(callbacks);
                callbacks.setStatus("Erase complete.");
            }
        }

        /// <summary>
        /// This function will upload a firmware image to the bootloader.
        /// This function should only be used if initialize() was called.
        /// </summary>
        /// <param name="selectedImage">The firmware image to upload.</param>
        /// <param name="callbacks">Callbacks the function will call to report progress.</param>
        /// <exception cref="System.IO.IOException" />
        public void write(FirmwareImage selectedImage, UploadFileCallbacks callbacks)
        {
            // For each flash page that contains data, write the data to the flash.
            for (int i = 0; i < selectedImage.blocks.Count; i++)
            {
                writeFlashBlock(selectedImage.blocks[i]);
                callbacks.setProgress(i + 1, selectedImage.blocks.Count);
            }
        }

        /// <summary>
        /// Erases all the existing data on the device.
        /// This function should only be used if initialize() was called.
        /// </summary>
        /// <param name="callbacks">Callbacks the function will call to report progress.</param>
        /// <exception cref="System.IO.IOException" />
        public void erase(UploadFileCallbacks callbacks)
        {
            // Progress total is taken from the first reply, plus one to count the page that reply
            // just erased. Example: first reply of 9 left gives a total of 10 and progress 1/10;
            // the reply of 0 gives 10/10. The total only grows if a later count exceeds it.
            int numPagesOriginal = 0;
            byte numPages;
            do
            {
                // Each call erases one page; the loop ends only when the device reports zero pages
                // left, so a device that never reaches zero keeps it running.
                this.eraseFlashPage(out numPages);
                if (numPagesOriginal < numPages)
                    numPagesOriginal = numPages + 1;
                callbacks.setProgress(numPagesOriginal - numPages, numPagesOriginal);
            } while (numPages != 0);
        }

        /// <summary>
        /// Calling this function will cause the bootloader to erase a page of flash memory
        /// and report back how many pages are left to erase.
        /// </summary>
        /// <param name="pagesLeft">The number of flash pages left to erase</param>
        /// <exception cref="System.IO.IOException">If there was a USB error erasing the page.</exception>
        public void eraseFlashPage(out byte pagesLeft)
        {
            // With tries starting at 1 the first device error throws; raising it would retry that
            // many times before failing.
            int tries = 1;
            
            Error error;
            do
            {
                tryEraseFlashPage(out error, out pagesLeft);
                if (error == Error.None)
                    return;
                tries--;
            } while(tries > 0);

            // pagesLeft is the count from the last failed attempt, telling how far the erase got.
            throw new Exception("Error erasing firmware.  " +
                errorSentence(error) +
                "  Pages left to erase: " + pagesLeft + ".");
        }

        private void tryEraseFlashPage(out Error error, out byte pagesLeft)
        {
            byte[] response = new byte[2];

            UInt32 transferred;
            try
            {
                // Vendor IN request 0x81 returns two bytes: the error code, then the pages still
                // left.
                transferred = this.controlTransfer(0xC0, 0x81, 0, 0, response);
            }
            catch (Exception ex)
            {
                throw new Exception("Error erasing firmware.", ex);
            }

            // A short reply would leave the error and page count unset, so anything but exactly
            // two bytes is treated as a failure.
            if (transferred != 2)
                throw new Exception("Error erasing firmware: Expected a 2-byte response, but got a " + transferred + "-byte response.");

            error = (Error)response[0];
            pagesLeft = response[1];
        }

        /// <summary>
        /// Writes the specified flash page on the device.
        /// </summary>
        /// <param name="block">The block to write.  The address and data attributes must be set.</param>
        /// <exception cref="System.IO.IOException">If there is an error reported by the device or a USB communication failure.</exception>
        public void writeFlashBlock(Block block)
        {
            writeFlashBlock(block.address, block.data);
        }

        /// <summary>
        /// Writes the specified flash page on the device.
        /// </summary>
        /// <param name="address">The address of the beginning fo this block.</param>
        /// <param name="block">The data to write to the flash.</param>
        /// <exception cref="System.IO.IOException">If there is an error reported by the device or a USB communication failure.</exception>
        public void writeFlashBlock(UInt32 address, byte[] block)
        {
            const byte FLASH_PROGRAM = 0x82;

            // The device accepts only whole blocks, so shorter final data must be padded to 64
            // bytes before this call.
            if (block.Length != blockSize)
                throw new Exception("Error writing flash page: invalid argument: block must be "+
                    blockSize + " bytes long");

            int tries = 1;
            do {
                try
                {
                    // The 32-bit address is split across the setup fields: low 16 bits in wValue,
                    // high 16 bits in wIndex. Example: 0x00012340 sends wValue 0x2340, wIndex
                    // 0x0001.
                    this.controlTransfer(0x40, FLASH_PROGRAM,
                        (UInt16)(address & 0xFFFF),
                        (UInt16)(address >> 16),
                        block);
                    return;
                }
                catch(Exception ex)
                {
                    // With one try, the first USB failure throws; the loop only repeats while
                    // tries stays above zero.
                    tries--;
                    if (tries == 0)
                        throw new Exception("Failed to write block at address 0x" + address.ToString("x8") + ".  " +
                            getErrorSentence(), ex);
                }
            } while(true);
        }
        /// <summary>
        /// Queries the device for its error code after a failed write; if that query also fails, it
        /// returns an empty string so the original write failure is still reported.
        /// </summary>
        private string getErrorSentence()
        {
            try
            {
                return errorSentence(getError());
            }
            catch
            {
                return "";
            }
        }

        private static string errorSentence(Error error)
        {
            switch (error)
            {
                case Error.State: return "Invalid state.";
                case Error.Length: return "Invalid data length.";
                case Error.Programming: return "Programming error.";
                case Error.WriteProtection: return "Write protection error.";
                case Error.Verification: return "Verification error.";
                case Error.AddressRange: return "Address not in the correct range.";
                case Error.AddressOrder: return "Address is not in the correct order.";
                case Error.AddressAlignment: return "Address not a multiple of block size.";

                // Codes without a sentence, including None, are shown as their number.
                default: return "Programming error code " + (UInt16)error + ".";
            }
        }

        /// <summary>
        /// Returns the current error status of the bootloader.
        /// </summary>
        Error getError()
        {
            byte[] response = new byte[1];

            // Vendor IN request 0x83 returns a single error-code byte.
            this.controlTransfer(0xC0, 0x83, 0, 0, response);

            return (Error)response[0];
        }

        /// <summary>
        /// Determines if the user application is valid (i.e. the pages containing user application data are not blank).
        /// </summary>
        public bool checkApplication()
        {
            byte[] response = new byte[1];

            this.controlTransfer(0xC0, 0x84, 0, 0, response);

            // Any nonzero byte from request 0x84 counts as a valid application.
            return response[0] != 0;
        }

        /// <summary>
        /// Restart the device (stop the bootloader and start the user application).
        /// You should first make sure the user application is valid with checkApplication().
        /// </summary>
        public void restart()
        {
            try
            {
                // Request 0xFE leaves the bootloader; the device may re-enumerate as the
                // application afterwards.
                this.controlTransfer(0x40, 0xFE, 0, 0);
            }
            catch (Exception ex)
            {
                throw new Exception("There was an error starting the application.", ex);
            }
        }
    }
}
