using System;
using System.Collections.Generic;
using System.Globalization;
using Pololu.UsbBootloader;

/// <summary>
/// Example: turns an Intel hex file into a firmware archive (.fmi) for one product.
/// Usage: HexToFmi.exe firmware.hex PRODUCT_ID_IN_HEX firmware.fmi
/// </summary>
static class HexToFmi
{
    static void Main(string[] args)
    {
        FirmwareImage image = FirmwareImage.loadFromHex(args[0]);
        image.productId = UInt16.Parse(args[1], NumberStyles.HexNumber);
        new FirmwareArchive("Example firmware", new List<FirmwareImage> { image }).save(args[2]);
        Console.WriteLine("Wrote " + image.blocks.Count + " blocks to " + args[2] + ".");
    }
}
