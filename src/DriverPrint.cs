using System.Drawing;
using ZXing;
using ZXing.QrCode;

namespace WinChrome
{
    class DriverPrint
    {
        /// <summary>
        /// 生成二维码: a size x size black-on-white bitmap of the QR code of text, in UTF-8 so that
        /// Chinese text reads back whole.
        /// </summary>
        public static Bitmap GenByZXingNet(string text, int size)
        {
            BarcodeWriter writer = new BarcodeWriter();
            writer.Format = BarcodeFormat.QR_CODE;
            writer.Options = new QrCodeEncodingOptions { Width = size, Height = size, CharacterSet = "UTF-8" };
            return writer.Write(text);
        }
    }
}
