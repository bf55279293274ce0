/*
 * Tests XP58SeriesPrinter by pointing USB_PRINTER at a new temporary file, running a receipt
 * through Program.ToV8Value and Print, and comparing what lands in that file with sequences built
 * from the shared byte arrays and GBK text. xUnit makes a new instance for each test, so the
 * constructor sets the variable first and Dispose deletes the file afterwards. The QR test
 * rebuilds the printed bands into a bitmap and decodes it with ZXing. The bitmap test calls
 * OpenPort and PrintBitmap directly. PrinterIsOpen depends on Linux /proc and libc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using ZXing;

namespace WinChrome.Tests
{
    // All tests share the USB_PRINTER variable, so they stay in one class and run one at a time.
    public class XP58SeriesPrinterTests : IDisposable
    {
        /// <summary>
        /// Each entry in the expected outputs starts with Reset, so styles set by one entry never
        /// reach the next.
        /// </summary>
        static readonly byte[] Reset = { 0x1d, 0x21, 0x00, 0x1b, 0x45, 0x00, 0x1b, 0x61, 0x00 };
        /// <summary>
        /// End follows the last entry of a Print. PrintBitmap called on its own does not write it,
        /// as the last test shows.
        /// </summary>
        static readonly byte[] End = { 0x0a, 0x0a };
        static readonly byte[] Cut = { 0x1d, 0x56, 0x42, 0x0c };
        static readonly byte[] BitmapStart = { 0x1b, 0x61, 0x01, 0x1b, 0x33, 0x00 };
        static readonly byte[] BitmapEnd = { 0x1b, 0x32, 0x0a };

        readonly string printerFile = Path.GetTempFileName();

        public XP58SeriesPrinterTests()
        {
            Environment.SetEnvironmentVariable("USB_PRINTER", printerFile);
        }

        public void Dispose()
        {
            File.Delete(printerFile);
        }

        byte[] Print(object[] receipt)
        {
            new XP58SeriesPrinter().Print(Program.ToV8Value(receipt));
            // The file is read whole, so the result is exactly what this Print wrote.
            return File.ReadAllBytes(printerFile);
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] target, int size);

        // Whether this process still holds a handle on the stand-in printer's file.
        bool PrinterIsOpen()
        {
            byte[] target = new byte[4096];
            // Each entry in /proc/self/fd is a link to an opened path. readlink returns the byte
            // count with no terminator, so only n bytes are compared, and a failure (-1) is ruled
            // out by n > 0.
            return Directory.GetFiles("/proc/self/fd").Any(fd => readlink(fd, target, target.Length) is int n && n > 0
                && Encoding.UTF8.GetString(target, 0, n) == printerFile);
        }

        static byte[] Bytes(params object[] parts)
        {
            // A byte[] part is copied as it is. Any other part must be a string and is GBK-encoded
            // to match the printer's text bytes.
            return parts.SelectMany(p => p as byte[] ?? Encoding.GetEncoding("GBK").GetBytes((string)p)).ToArray();
        }

        [Fact]
        public void PrintsTextLinesWithStylesInGbk()
        {
            // A plain string prints as one CRLF line. "nowrap" drops the CRLF. "blink" adds no
            // bytes.
            byte[] sent = Print(new object[] { "店名", new object[] { "合计 12.50", "bold", "big" }, new object[] { "a", "nowrap", "blink" }, "b" });

            Assert.Equal(Bytes(Reset, "店名\r\n", Reset, new byte[] { 0x1b, 0x45, 0x01, 0x1d, 0x21, 0x11 }, "合计 12.50\r\n",
                Reset, "a", Reset, "b\r\n", End), sent);
        }

        [Fact]
        public void PrintsQrCodeOfTheTextAsCentredBands()
        {
            byte[] sent = Print(new object[] { new object[] { "https://example.com/订单/1", "qrcode" } });

            // 15 is the 9 bytes of Reset plus the 6 of BitmapStart.
            Assert.Equal(Bytes(Reset, BitmapStart), sent.Take(15));
            Assert.Equal(Bytes(BitmapEnd, End), sent.Skip(sent.Length - 5));
            // 228 pixels wide: 228 / 24 + 1 bands, each an ESC * header, 3 bytes a column and a line feed.
            const int width = 228, bands = 10, band = 5 + 3 * width + 1;
            // band = 5 + 684 + 1 = 690, so the total is 15 + 10 * 690 + 5 = 6920.
            Assert.Equal(15 + bands * band + 5, sent.Length);
            using (Bitmap printed = new Bitmap(width, bands * 24))
            {
                for (int h = 0; h < bands; h++)
                {
                    int at = 15 + h * band;
                    for (int w = 0; w < width; w++)
                    {
                        for (int t = 0; t < 24; t++)
                        {
                            // Each column holds 24 dots in 3 bytes, top dot in the high bit. For t
                            // = 10 that reads byte 1 with mask 128 >> 2 = 0x20.
                            bool dark = (sent[at + 5 + 3 * w + t / 8] & (128 >> (t % 8))) != 0;
                            printed.SetPixel(w, h * 24 + t, dark ? Color.Black : Color.White);
                        }
                    }
                }
                Assert.Equal("https://example.com/订单/1", new BarcodeReader().Decode(printed).Text);
            }

            // Text too long for a QR code fails the print, and the printer is closed all the same.
            Assert.ThrowsAny<Exception>(() => Print(new object[] { new object[] { new string('9', 8000), "qrcode" } }));
            Assert.False(PrinterIsOpen());
        }

        [Fact]
        public void CutsThePaperWithoutPrintingTheText()
        {
            Assert.Equal(Bytes(Reset, Cut, End), Print(new object[] { new object[] { "not printed", "cutpaper" } }));
        }

        [Fact]
        public void ThrowsWhenNoPrinterIsPlugged()
        {
            // With the variable removed, Print has no file to open and throws this message.
            Environment.SetEnvironmentVariable("USB_PRINTER", null);

            Exception e = Assert.Throws<Exception>(() => Print(new object[] { "x" }));
            Assert.Equal("打开USB失败，请插入USB打印机!", e.Message);
        }

        [Fact]
        public void ResetsStylesBeforeEveryEntry()
        {
            byte[] sent = Print(new object[] { new object[] { "x", "flat" }, new object[] { "y", "tall" } });

            Assert.Equal(Bytes(Reset, new byte[] { 0x1d, 0x21, 0x10 }, "x\r\n", Reset, new byte[] { 0x1d, 0x21, 0x01 }, "y\r\n", End), sent);
        }

        [Fact]
        public void QrCodeWinsOverCutPaperAndKeepsItsStyles()
        {
            byte[] sent = Print(new object[] { new object[] { "x", "cutpaper", "bold", "qrcode" } });

            // 18 = 9 + 3 + 6. "cutpaper" adds nothing before the bitmap.
            Assert.Equal(Bytes(Reset, new byte[] { 0x1b, 0x45, 0x01 }, BitmapStart), sent.Take(18));
            Assert.Equal(Bytes(BitmapEnd, End), sent.Skip(sent.Length - 5));
        }

        [Fact]
        public void RastersBitmapBandsFromRedZeroPixels()
        {
            XP58SeriesPrinter printer = new XP58SeriesPrinter();
            // PrintBitmap writes to the port, so it must be open first.
            Assert.True(printer.OpenPort());
            List<byte> expected = new List<byte>(BitmapStart);
            using (Bitmap bmp = new Bitmap(300, 24))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                bmp.SetPixel(0, 0, Color.Black);
                // Red 0 counts as dark even with green and blue at full.
                bmp.SetPixel(0, 9, Color.FromArgb(0, 255, 255));
                // Red 1 counts as light even with the other channels at 0.
                bmp.SetPixel(1, 0, Color.FromArgb(1, 0, 0));
                printer.PrintBitmap(bmp);
            }

            // Width 300 goes as 44 then 1; a height of 24 gives 24 / 24 + 1 = 2 bands.
            for (int h = 0; h < 2; h++)
            {
                // Width is sent low byte then high byte: 44 + 256 * 1 = 300.
                expected.AddRange(new byte[] { 0x1b, 0x2a, 33, 44, 1 });
                byte[] columns = new byte[3 * 300];
                if (h == 0)
                {
                    // Column 0 has dots in rows 0 and 9. Row 9 is bit 1 of byte 1, giving 0x40.
                    // Column 1 stays blank.
                    columns[0] = 0x80;
                    columns[1] = 0x40;
                }
                expected.AddRange(columns);
                expected.Add(0x0a);
            }
            expected.AddRange(BitmapEnd);
            Assert.Equal(expected, File.ReadAllBytes(printerFile));
        }
    }
}
