using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Pololu.SimpleMotorController;
using Pololu.UsbBootloader;
using Pololu.UsbWrapper;
using Xunit;

namespace Tests
{
    public class BootloaderTests
    {
        static string write(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Each block holds 64 bytes counting up from the low byte of its address, so the block at
        /// 0x8002040 starts 0x40, 0x41, and so on; blocks stay distinguishable after a round trip
        /// or an upload.
        /// </summary>
        static FirmwareImage image(ushort productId, params uint[] addresses)
        {
            FirmwareImage image = new FirmwareImage { productId = productId };
            foreach (uint address in addresses)
            {
                byte[] data = new byte[64];
                for (int i = 0; i < 64; i++) data[i] = (byte)(address + i);
                image.blocks.Add(new Block(address, data));
            }
            return image;
        }

        static Exception innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        /// <summary>Puts the first controller into bootloader mode and returns its list item.</summary>
        static DeviceListItem bootloader()
        {
            // Powering up first puts back both controllers with factory settings, even if an
            // earlier test left one of them replaced by its bootloader.
            StandInBus.powerUp();
            using (Smc smc = new Smc(Smc.getConnectedDevices()[0])) smc.startBootloader();
            return Smc.getConnectedBootloaders()[0];
        }

        /// <summary>
        /// Progress goes in as "done/total" and status texts as they are, in one list, so a test
        /// can check the order of steps.
        /// </summary>
        static Bootloader.UploadFileCallbacks callbacks(List<string> log)
        {
            Bootloader.UploadFileCallbacks c;
            c.setProgress = (p, max) => log.Add(p + "/" + max);
            c.setStatus = s => log.Add(s);
            return c;
        }

        [Fact]
        public void hexFileBecomesNonBlankBlocksAtTheirAddresses()
        {
            // Data at 0x08002000 through an extended linear address, and at 0x2082 in the
            // secondary range, which lands in the same ROM at 0x08002082, and in the last block of
            // flash, 0x0801FFC0.
            string hex = write(":020000040800F2\n:0420000001020304D2\n:020000040000FA\n:02208200AABBF7\n:020000040801F1\n:01FFC00055EB\n:00000001FF\n");
            FirmwareImage image = FirmwareImage.loadFromHex(hex);

            Assert.Equal(new uint[] { 0x8002000, 0x8002080, 0x801FFC0 }, image.blocks.ConvertAll(b => b.address));
            // Bytes of a block that the file does not give stay 0xFF, as the fifth byte shows.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF }, new ArraySegment<byte>(image.blocks[0].data, 0, 5));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xAA, 0xBB, 0xFF }, new ArraySegment<byte>(image.blocks[1].data, 0, 5));
        }

        [Fact]
        public void badHexLinesAreNamed()
        {
            // Its checksum D3 is one above the right D2, so the line's bytes add up to 01 instead
            // of 00; lines are counted from 1.
            Assert.Equal("Line 2: Invalid checksum: the bytes on the line add up to 01",
                Assert.Throws<LineException>(() => FirmwareImage.loadFromHex(write(":00000001FF\n:0420000001020304D3\n"))).Message);
            // The count 05 announces five data bytes where four follow; D1 is the right checksum
            // for these bytes, so only the length check can fail.
            Assert.StartsWith("Line 1: Invalid line length.",
                Assert.Throws<LineException>(() => FirmwareImage.loadFromHex(write(":0520000001020304D1\n"))).Message);
            // Record type 2, an extended segment address, has a valid checksum here but is still
            // refused.
            Assert.StartsWith("Line 1: Unexpected record type 2",
                Assert.Throws<LineException>(() => FirmwareImage.loadFromHex(write(":020000021000EC\n"))).Message);
        }

        [Fact]
        public void archiveSavedAndLoadedKeepsImagesAndBlocks()
        {
            FirmwareImage a = image(0xA1, 0x8002000, 0x8002040);
            a.uploadType = UploadType.DeviceSpecific;
            a.bcdRevision = 0x0104;
            a.date = new DateTime(2026, 1, 2);
            string path = Path.GetTempFileName();
            new FirmwareArchive("test", new List<FirmwareImage> { a, image(0xA2, 0x8003000) }).save(path);

            FirmwareArchive loaded;
            // Another program holding the file open for reading does not stop it loading.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                loaded = FirmwareArchive.load(path);
            Assert.Equal("test", loaded.name);
            Assert.Equal(2, loaded.images.Count);
            Assert.Equal(UploadType.DeviceSpecific, loaded.images[0].uploadType);
            Assert.Equal((ushort)0x0104, loaded.images[0].bcdRevision);
            Assert.Equal(a.date, loaded.images[0].date);
            Assert.Equal(0xA2, loaded.images[1].productId);
            Assert.Equal(a.blocks[1].data, loaded.images[0].blocks[1].data);
            Assert.Equal(0x8003000u, loaded.images[1].blocks[0].address);
            // A hex number with an 0x prefix parses to the upload type with that numeric value.
            Assert.Equal((UploadType)0x1A, FirmwareImage.parseUploadType("0x1A"));
        }

        [Theory]
        [InlineData("<FirmwareArchive name='x' format='2.00'></FirmwareArchive>", "newer version")]
        [InlineData("<FirmwareArchive name='x' format='1.00'></FirmwareArchive>", "contains no firmware images")]
        [InlineData("<FirmwareArchive name='x'></FirmwareArchive>", "lacks the required 'format'")]
        [InlineData("<FirmwareArchive format='1.00'><FirmwareImage product='a1'><Block address='08002000'>0011</Block></FirmwareImage></FirmwareArchive>",
            "Expected 64 bytes in each block, but block at address 0x08002000 has 2 bytes.")]
        [InlineData("<FirmwareArchive format='1.00'><FirmwareImage product='a1'><Block address='zz'></Block></FirmwareImage></FirmwareArchive>", "Invalid address \"zz\".")]
        public void badArchivesFailWithTheArchiveSentence(string xml, string cause)
        {
            // Every bad archive fails with the same outer message; the specific cause is only in
            // the inner exception.
            Exception e = Assert.ThrowsAny<Exception>(() => FirmwareArchive.load(write(xml)));
            Assert.Equal("There was an error loading the firmware image archive file.", e.Message);
            Assert.Contains(cause, e.InnerException.Message);
        }

        [Fact]
        public void uploadErasesWritesEveryBlockAndRestarts()
        {
            DeviceListItem item = bootloader();
            StandInBootloader device = (StandInBootloader)StandInBus.find(item.serialNumber, item.productId);
            FirmwareImage firmware = image(0xA9, 0x8002000, 0x8002040, 0x8010000);
            string fmi = Path.GetTempFileName();
            new FirmwareArchive("test", new List<FirmwareImage> { image(0xA1, 0x8002000), firmware }).save(fmi);
            List<string> log = new List<string>();

            Bootloader.uploadFile(item, fmi, callbacks(log));

            Assert.Equal("120/120", log[log.IndexOf("Step 2 of 2: Uploading new firmware...") - 1]);
            Assert.Equal(new[] { "1/3", "2/3", "3/3", "Upload complete." }, log.GetRange(log.Count - 4, 4));
            foreach (Block block in firmware.blocks)
                Assert.Equal(block.data, new ArraySegment<byte>(device.flash, (int)(block.address - 0x8002000), 64));
            // The first two blocks cover offsets 0x00 to 0x7F, so offset 0x80 was never written
            // and keeps the erased 0xFF.
            Assert.Equal(0xFF, device.flash[0x40 * 2]);
            // Finishing the upload restarts the application, so the bus again holds two
            // controllers and no bootloader.
            Assert.Empty(Smc.getConnectedBootloaders());
            Assert.Equal(2, Smc.getConnectedDevices().Count);
        }

        [Fact]
        public void archiveWithoutAnImageForTheProductIsRefusedBeforeTheDeviceIsOpened()
        {
            DeviceListItem item = bootloader();
            StandInBootloader device = (StandInBootloader)StandInBus.find(item.serialNumber, item.productId);
            FirmwareArchive archive = new FirmwareArchive("x", new List<FirmwareImage> { image(0xA1, 0x8002000) });
            List<string> log = new List<string>();

            // The archive has only a 0xA1 image while the bootloader is 0xA9, so nothing fits; the
            // empty log and the untouched 0x5A flash show that no step ran.
            Exception e = Assert.ThrowsAny<Exception>(() => Bootloader.uploadFile(item, archive, callbacks(log)));
            Assert.Contains("contains no images that support this product", e.Message);
            Assert.Empty(log);
            Assert.Equal(0x5A, device.flash[0]);
        }

        [Fact]
        public void eraseBlanksTheApplicationAndDeviceErrorsAreReported()
        {
            DeviceListItem item = bootloader();
            List<string> log = new List<string>();
            using (Bootloader b = new Bootloader(item))
            {
                Assert.True(b.checkApplication());
                Exception e = Assert.ThrowsAny<Exception>(() => b.writeFlashBlock(0x8002000, new byte[64]));
                Assert.Equal("Failed to write block at address 0x08002000.  Invalid state.", e.Message);
            }

            Bootloader.erase(item, callbacks(log));
            // The single step is logged first, then the page count from 1/120.
            Assert.Equal(new[] { "Step 1 of 1: Erasing existing firmware...", "1/120" }, log.GetRange(0, 2));
            Assert.Equal("Erase complete.", log[log.Count - 1]);
            using (Bootloader b = new Bootloader(item))
            {
                // The erase left every byte 0xFF, so no application is found any more.
                Assert.False(b.checkApplication());
                b.initialize(UploadType.Standard);
                b.erase(callbacks(log));
                // 0x8000000 lies below the flash start 0x8002000, which is an address error.
                Exception e = Assert.ThrowsAny<Exception>(() => b.writeFlashBlock(0x8000000, new byte[64]));
                Assert.EndsWith("Address not in the correct range.", e.Message);
                Assert.Contains("block must be 64 bytes long", Assert.ThrowsAny<Exception>(() => b.writeFlashBlock(0x8002000, new byte[8])).Message);
            }
        }

        [Fact]
        public void upgradeDialogRefusesAnEmptyFileNameOrNoDevice()
        {
            StandInBus.powerUp();
            using (Dialogs dialogs = new Dialogs())
            using (FirmwareUpgradeForm form = new FirmwareUpgradeForm(Smc.getConnectedBootloaders))
            {
                form.Show();
                // programButton is private, so reflection fetches it to click it.
                Button program = (Button)typeof(FirmwareUpgradeForm).GetField("programButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Dialogs.waitFor(() => form.Visible);
                // The first click has no file name; the second has a name, but after powerUp no
                // bootloader is connected, so it fails on the device choice.
                program.PerformClick();
                form.fileName = "firmware.fmi";
                program.PerformClick();
                // The messages are recorded in order instead of being shown as blocking message
                // boxes.
                Assert.Equal(new[] { "Please enter a filename.", "Please select a device." }, dialogs.texts);
            }
        }
    }
}
