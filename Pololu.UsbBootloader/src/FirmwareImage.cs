/*
 * Holds one firmware image as a list of 64-byte blocks plus product and revision metadata, and
 * builds such an image from an Intel HEX file. loadFromHex fills a buffer covering the application
 * area (flash size minus the bootloader), initialised to 0xFF, through readHexFileToArray. It then
 * cuts the buffer into blocks and drops any block left entirely blank. Data records are placed by
 * their full 32-bit address, which may be at either the primary or the secondary flash base. Parse
 * errors are reported through LineException, which prefixes the line number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace Pololu.UsbBootloader
{
    public class FirmwareImage
    {
        internal const int blockSize = 64;
        const int maxFlashSize = 128 * 1024;
        const int bootloaderSize = 8 * 1024;
        const uint primaryFlashAddress = 0x8000000;
        const uint secondaryFlashAddress = 0;
        /// <summary>
        /// 0x8000000 + 0x2000 gives 0x8002000; the secondary application address below is 0x2000.
        /// </summary>
        const uint primaryApplicationAddress = primaryFlashAddress + bootloaderSize;
        const uint secondaryApplicationAddress = secondaryFlashAddress + bootloaderSize;

        /// <summary>
        /// Zero stands for unset, and load rejects an image whose product id stays zero.
        /// </summary>
        public ushort productId;
        public string type;

        public ushort? bcdRevision;
        public DateTime? date;
        public UploadType uploadType;
        public List<Block> blocks = new List<Block>();

        /// <summary>
        /// Accepts the names "standard" and "devicespecific" in any case, or a number up to 65535
        /// (hexadecimal after "0x"), which is cast to UploadType even if it has no named member.
        /// </summary>
        public static UploadType parseUploadType(string uploadType)
        {
            // The prefix picks the number style before it is stripped, so "0x10" parses as 16 and
            // "10" parses as decimal 10.
            NumberStyles style = uploadType.ToLower().StartsWith("0x") ? NumberStyles.HexNumber : NumberStyles.Integer;
            // Removes every "0x" in the string, not only a leading one.
            uploadType = uploadType.ToLower().Replace("0x", "");
            if (uploadType == "standard") return UploadType.Standard;
            else if (uploadType == "devicespecific") return UploadType.DeviceSpecific;

            try
            {
                // Values above 65535, or text that isn't a number, lead to the error below, which
                // shows the lowercased and stripped text.
                return (UploadType)UInt16.Parse(uploadType, style);
            }
            catch (Exception e)
            {
                throw new Exception("Invalid upload type \"" + uploadType + "\".", e);
            }
        }

        /// <summary>
        /// Only the blocks are filled; productId, type and the other metadata keep their defaults.
        /// </summary>
        public static FirmwareImage loadFromHex(string filename)
        {
            string[] lines = File.ReadAllLines(filename, Encoding.ASCII);

            // 128 KiB minus 8 KiB gives 120 KiB; index 0 is the first application address.
            byte[] rom = new byte[maxFlashSize - bootloaderSize];
            // Bytes that the file never writes stay at 0xFF and count as blank.
            for (int i = 0; i < rom.Length; i++) rom[i] = 0xff;

            readHexFileToArray(lines, rom);

            FirmwareImage image = new FirmwareImage();
            // Walks 1920 blocks of 64 bytes, each addressed in the primary range starting at
            // 0x8002000.
            for (uint a = primaryApplicationAddress; a < primaryApplicationAddress + rom.Length; a += (uint)blockSize)
            {
                byte[] data = new byte[blockSize];
                bool allBytesBlank = true;
                for (int i = 0; i < blockSize; i++)
                {
                    data[i] = rom[(a - primaryApplicationAddress) + i];
                    if (data[i] != 0xff) allBytesBlank = false;
                }

                // For example, a file with data only at 0x8002000–0x800203F yields a single block.
                if (allBytesBlank) continue;

                image.blocks.Add(new Block(a, data));
            }

            return image;
        }

        static void readHexFileToArray(
            string[] lines,
            byte[] rom)
        {
            // Upper 16 bits of the address. It is set by type 4 records, applies to every later
            // data record, and is zero until the first type 4 record.
            ushort extendedLinearAddress = 0;

            for (int k = 1; k <= lines.Length; k++)
            {
                string line = lines[k - 1];
                if (line.Length == 0 || line[0] != ':') throw new LineException(k, "Line does not start with a colon (:)");

                List<byte> bytes = new List<byte>();

                // A colon plus two digits per byte gives an odd length.
                if (line.Length % 2 != 1)
                    throw new LineException(k, "Line should have an odd number of characters, counting the colon, but it does not.");

                for (int i = 1; i < line.Length; i += 2)
                {
                    try
                    {
                        bytes.Add(Byte.Parse(line.Substring(i, 2), NumberStyles.HexNumber));
                    }
                    catch (Exception e)
                    {
                        throw new LineException(k, "Failed to parse number at character " + i + ": '" + line.Substring(i, 2) + "': " + e.Message);
                    }
                }

                // After the colon, the record holds the count, two address bytes (high byte
                // first), the type, the data and the checksum.
                byte byteCount = bytes[0];
                ushort address = (ushort)((bytes[1] << 8) + bytes[2]);
                byte recordType = bytes[3];

                // Colon 1 + count 2 + address 4 + type 2 + data 2n + checksum 2; e.g. 16 data
                // bytes need 43 characters.
                if (line.Length != byteCount * 2 + 11)
                    throw new LineException(k, "Invalid line length.  Byte count is "+byteCount+" so I expected a line of length byte_count*2+11");

                List<byte> data = new List<byte>();
                for (byte i = 0; i < byteCount; i++)
                    data.Add(bytes[4 + i]);

                // Byte addition wraps modulo 256. In a correct record the checksum byte is the
                // two's complement of the sum of the other bytes, so the total is zero.
                byte checksum = 0;
                foreach (byte b in bytes)
                    checksum += b;

                if (checksum != 0)
                    throw new LineException(k, "Invalid checksum: the bytes on the line add up to "+checksum.ToString("x2"));

                switch (recordType)
                {
                    case 0: // data record

                        // E.g. extended address 0x0800 and record address 0x2000 give 0x8002000,
                        // which is rom index 0.
                        uint fullAddress = address + (((uint)extendedLinearAddress)<<16);
                        if (fullAddress >= primaryApplicationAddress &&
                            fullAddress < primaryApplicationAddress + rom.Length)
                        {
                            for (byte i = 0; i < data.Count; i++)
                                rom[fullAddress + i - primaryApplicationAddress] = data[i];
                        }

                        // Data linked at the secondary base goes into the same buffer; e.g.
                        // address 0x2000 also lands at index 0.
                        if (fullAddress >= secondaryApplicationAddress &&
                            fullAddress < secondaryApplicationAddress + rom.Length)
                        {
                            for (byte i = 0; i < data.Count; i++)
                                rom[fullAddress + i - secondaryApplicationAddress] = data[i];
                        }

                        break;

                    // End-of-file records have no effect, and lines after one are still parsed.
                    case 1: // end of file record
                        break;

                    case 2: // extended segment address record
                        throw new LineException(k, "Unexpected record type " + recordType);

                    case 3: // start segment address record
                        break;
                    case 4: // extended linear address record
                        if (byteCount != 2 || address != 0)
                            throw new LineException(k, "If record type is 4, the byte count field should be 2 and the address field should be 0, e.g. :02000004xxxxyy");
                        // E.g. ":020000040800F2" sets the extended address to 0x0800.
                        extendedLinearAddress = (ushort)((data[0] << 8) + data[1]);
                        break;
                    case 5: // start linear address record
                        if (byteCount != 4 || address != 0)
                            throw new LineException(k, "If record type is 5, the byte count field should be 4 and the address field should be 0, e.g. :04000005080021E4EA");
                        // Checked for form only; the entry address is not used.
                        break;
                    default:
                        throw new LineException(k, "Unexpected record type " + recordType);
                }
            }
        }
    }

    /// <summary>
    /// Message returns "Line n: text"; the base constructor gets no message.
    /// </summary>
    public class LineException : Exception
    {
        readonly string privateMessage;
        public LineException(int lineNumber, string message)
        {
            privateMessage = "Line " + lineNumber + ": " + message;
        }
        public override string Message { get { return privateMessage; } }
    }
}
