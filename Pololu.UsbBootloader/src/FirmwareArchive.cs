/*
 * Reads and writes firmware archive files: an XML document whose root FirmwareArchive element
 * holds a name, a format version and one or more FirmwareImage elements. Each image carries a
 * product id, an optional type, revision, date and upload type, and a list of fixed-size Block
 * elements of hex-encoded flash data. save writes that layout from the images list. load walks it
 * with nested subtree readers, checks every attribute and size, and rebuilds the FirmwareArchive,
 * FirmwareImage and Block objects. Any problem found while loading surfaces as one exception whose
 * inner exceptions carry the specific cause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Globalization;

namespace Pololu.UsbBootloader
{
    public class FirmwareArchive
    {
        /// <summary>
        /// Create a firmware archive with the given name and images.
        /// </summary>
        public FirmwareArchive(string name, List<FirmwareImage> images)
        {
            // The caller's list object itself is stored, so later changes the caller makes to it
            // show up in the archive.
            this.images = images;
            this.name = name;
        }

        /// <summary>
        /// Used by load, which starts from an empty image list and fills the name and images as it
        /// parses.
        /// </summary>
        FirmwareArchive()
        {
            images = new List<FirmwareImage>();
        }

        /// <summary>
        /// Defaults to empty, so an archive loaded from a file without a name attribute still has a
        /// non-null name for save to write.
        /// </summary>
        string privateName = "";
        public string name { get { return privateName; } private set { privateName = value; } }

        /// <summary>
        /// Images contained in this archive.
        /// </summary>
        public List<FirmwareImage> images;

        /// <summary>
        /// Creates a new file with the given filename and saves this image archive to it.
        /// If the file already exists, it will be overwritten.
        /// </summary>
        public void save(string filename)
        {
            // FileMode.Create truncates an existing file. Disposing the StreamWriter at the end of
            // the using block flushes whatever the XML writer produced.
            using (StreamWriter sw = new StreamWriter(File.Open(filename, FileMode.Create)))
                save(sw);
        }

        /// <summary>
        /// Writes the archive XML to an open writer. The caller owns sw and must flush or close it;
        /// save(string) does this by disposing it.
        /// </summary>
        public void save(StreamWriter sw)
        {
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xtw.Formatting = Formatting.Indented;
            xtw.WriteStartDocument();
            xtw.WriteComment("Pololu Firmware Image Archive file.  pololu.com");
            xtw.WriteStartElement("FirmwareArchive");
            xtw.WriteAttributeString("name", name);
            // The version written here must stay below 2, because load rejects format 2 and above.
            xtw.WriteAttributeString("format", "1.00");
            foreach (FirmwareImage image in images)
            {
                xtw.WriteStartElement("FirmwareImage");
                // Numbers are written as lowercase hex without a 0x prefix, the form load parses
                // with NumberStyles.HexNumber; e.g. product 0x89 becomes "89".
                xtw.WriteAttributeString("product", image.productId.ToString("x"));
                // Optional attributes are written only when set, and load leaves them null when
                // they are absent.
                if (image.type != null) xtw.WriteAttributeString("type", image.type);
                if (image.bcdRevision != null)
                    xtw.WriteAttributeString("revision", image.bcdRevision.Value.ToString("x"));
                if (image.date != null)
                    xtw.WriteAttributeString("date", image.date.Value.ToString("yyyy-MM-dd"));
                // Standard is the default, so only other upload types are written. Named members
                // are written by name and other values as decimal numbers; parseUploadType reads
                // both forms.
                if (image.uploadType != UploadType.Standard)
                    xtw.WriteAttributeString("uploadType", image.uploadType.ToString());
                foreach (Block block in image.blocks)
                {
                    xtw.WriteStartElement("Block");
                    // The address is always eight hex digits; e.g. 0x8002000 becomes "08002000".
                    xtw.WriteAttributeString("address", block.address.ToString("x8"));
                    string text = "";
                    // Each byte becomes two hex digits, so a 64-byte block gives the 128
                    // characters that load requires.
                    foreach (byte b in block.data)
                        text += b.ToString("x2");
                    xtw.WriteString(text);
                    xtw.WriteEndElement();
                }
                xtw.WriteEndElement();
            }
            xtw.WriteEndElement();
        }

        /// <summary>
        /// Parses the file through the reader overload. The reader is disposed when parsing ends,
        /// whether it succeeds or throws.
        /// </summary>
        public static FirmwareArchive load(string filename)
        {
            using (StreamReader sr = new StreamReader(File.OpenRead(filename)))
                return load(sr);
        }

        /// <summary>
        /// Checks run in this order: root attributes and format version, then each image's
        /// attributes and product id, then that image's blocks. Any failure, including XML syntax
        /// errors, is rethrown wrapped in one general loading error.
        /// </summary>
        public static FirmwareArchive load(StreamReader sr)
        {
            try
            {
                XmlReader xr = XmlReader.Create(sr);
                FirmwareArchive archive = new FirmwareArchive();

                // Skips the declaration and the comment to reach the root element, whose
                // attributes are read next.
                xr.ReadToFollowing("FirmwareArchive");

                decimal? version = null;
                if (xr.HasAttributes)
                {
                    // Only name and format are allowed on the root element; any other attribute
                    // stops loading.
                    while (xr.MoveToNextAttribute())
                    {
                        switch (xr.Name)
                        {
                            case "name":
                                archive.name = xr.ReadContentAsString();
                                break;
                            case "format":
                                // The invariant culture makes "1.00" parse as one in every locale.
                                version = Decimal.Parse(xr.ReadContentAsString(), CultureInfo.InvariantCulture);
                                break;
                            default:
                                throw new Exception("Unknown attribute \"" + xr.Name + "\" in FirmwareArchive tag.");
                        }
                    }
                    // Moves back from the attribute nodes to the element, so that ReadSubtree
                    // starts at the root.
                    xr.MoveToElement();
                }

                if (version == null) throw new Exception("The FirmwareArchive tag lacks the required 'format' attribute.");

                // Versions from 1.00 up to, but not including, 2 are accepted; e.g. "1.5" loads
                // and "2.0" is rejected.
                if (version >= 2)
                    throw new Exception("This firmware archive format is a newer version (" + version +
                        ") that is not supported by this program.  Please download the latest " +
                        "version of this program at Pololu.com.");

                // The subtree reader stops at the root's end tag.
                xr = xr.ReadSubtree();

                while (xr.Read())
                {
                    // The first element the subtree yields is the root itself; it is skipped,
                    // along with text, whitespace and end tags.
                    if (xr.NodeType != XmlNodeType.Element ||
                        xr.Name == "FirmwareArchive") continue;

                    if (xr.Name != "FirmwareImage")
                        throw new Exception("Unknown tag \"" + xr.Name + "\" in FirmwareArchive.");

                    FirmwareImage image = new FirmwareImage();
                    // Zero marks the product id as missing, so a product attribute of "0" is
                    // rejected by the check below as well.
                    image.productId = 0;

                    while (xr.MoveToNextAttribute())
                    {
                        switch (xr.Name)
                        {
                            case "product":
                                try
                                {
                                    // Hex without a prefix, as save writes it. Values above ffff
                                    // don't fit in a ushort and are reported as an invalid product
                                    // id.
                                    image.productId = UInt16.Parse(xr.Value, NumberStyles.HexNumber);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Invalid product id \"" + xr.Value + "\".", e);
                                }
                                break;
                            case "type":
                                image.type = xr.Value;
                                break;
                            case "revision":
                                try
                                {
                                    image.bcdRevision = UInt16.Parse(xr.Value, NumberStyles.HexNumber);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Invalid revision id \"" + xr.Value + "\".", e);
                                }
                                break;
                            case "date":
                                try
                                {
                                    image.date = DateTime.Parse(xr.Value);
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("Invalid date \"" + xr.Value + "\".", e);
                                }
                                break;
                            case "uploadType":
                                image.uploadType = FirmwareImage.parseUploadType(xr.Value);
                                break;
                            default:
                                throw new Exception("Unknown attribute \"" + xr.Name + "\" in FirmwareImage tag.");
                        }
                    }

                    // Moves back to the element so that the ReadSubtree call below covers this
                    // image's children.
                    xr.MoveToElement();

                    if (image.productId == 0)
                        throw new Exception("Each firmware image must have a product id.");

                    // Find the intel hex information within the FirmwareImage element.
                    XmlReader blockReader = xr.ReadSubtree();
                    // The nested reader consumes this image's children. When it ends, the outer
                    // loop continues after this image's end tag and never meets the Block elements
                    // itself.
                    while (blockReader.Read())
                    {
                        if (blockReader.NodeType != XmlNodeType.Element ||
                            xr.Name == "FirmwareImage") continue;

                        if (xr.Name != "Block")
                            throw new Exception("Unknown tag \"" + xr.Name + "\" in FirmwareImage.");

                        Block block = new Block();
                        // Tracked separately because address zero is a valid value and can't mark
                        // a missing attribute.
                        bool gotAddress = false;
                        while (blockReader.MoveToNextAttribute())
                        {
                            switch(blockReader.Name)
                            {
                                case "address":
                                    try
                                    {
                                        gotAddress = true;
                                        block.address = UInt32.Parse(xr.Value, NumberStyles.HexNumber);
                                    }
                                    catch(Exception e)
                                    {
                                        throw new Exception("Invalid address \"" + xr.Value + "\".", e);
                                    }
                                    break;
                                default:
                                    throw new Exception("Unknown attribute \"" + blockReader.Name + "\" in Block tag.");
                            }
                        }

                        xr.MoveToElement();

                        if (!gotAddress)
                            throw new Exception("Each block tag must have an address attribute.");

                        // Every block holds exactly blockSize, 64, bytes.
                        byte[] data = new byte[FirmwareImage.blockSize];
                        // Only leading and trailing spaces, newlines and tabs are removed.
                        // Whitespace inside the text counts toward the length.
                        string s = blockReader.ReadElementContentAsString().Trim(new char[] { ' ', '\n', '\t' });
                        // Two hex digits are needed per byte, so the text must be 128 characters
                        // long. For example, 126 characters are reported as a block with 63 bytes.
                        if (s.Length != 2 * data.Length)
                            throw new Exception(
                                "Expected " + data.Length + " bytes in each block, but " + 
                                "block at address 0x"+block.address.ToString("x8") + " has " +
                                (s.Length / 2).ToString() + " bytes.");
                        for (int i = 0; i < data.Length; i++)
                        {
                            // Pair i covers characters 2i and 2i+1; e.g. i = 3 reads characters 6
                            // and 7.
                            string a = s.Substring(i * 2, 2);
                            try
                            {
                                data[i] = Byte.Parse(a, NumberStyles.HexNumber);
                            }
                            catch (Exception e)
                            {
                                throw new Exception("Syntax error in block at address 0x"+block.address.ToString("x8") + ".  Expected hex digits but found \"" + a + "\".", e);
                            }
                        }

                        block.data = data;

                        image.blocks.Add(block);
                    }

                    // An image without blocks is rejected here, and an archive without images is
                    // rejected after the loop.
                    if (image.blocks.Count == 0)
                        throw new Exception("Each firmware image must specify at least one block.");
                    archive.images.Add(image);
                }

                if (archive.images.Count == 0)
                    throw new Exception("This firmware archive contains no firmware images.");

                return archive;
            }
            catch (Exception e)
            {
                // The caught exception is kept as the inner exception, so the form's message
                // builder shows this general sentence followed by the specific cause.
                throw new Exception("There was an error loading the firmware image archive file.", e);
            }
        }
    }

    /// <summary>
    /// One chunk of firmware and the flash address it is written to. Blocks order by address when
    /// compared.
    /// </summary>
    public class Block : IComparable<Block>
    {
        /// <summary>
        /// This firmware will be written to flash at this address.
        /// </summary>
        public uint address;
        /// <summary>
        /// Holds blockSize bytes when created by load or loadFromHex.
        /// </summary>
        public byte[] data;

        public Block() { }
        public Block(uint address, byte[] data)
        {
            this.address = address;
            this.data = data;
        }

        public int CompareTo(Block otherBlock)
        {
            // Compares by address only, so two blocks at the same address compare equal whatever
            // their data.
            return address.CompareTo(otherBlock.address);
        }
    }
}
