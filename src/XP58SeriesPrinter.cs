/*
 * Drives a 58 mm receipt printer over USB through native functions in JsUsbDll.dll, turning a
 * JavaScript array passed in as a CfrV8Value into a stream of printer command bytes. Print opens
 * the device with OpenPort, which stores the handle in the hUsb field. For each array element it
 * then writes style-reset commands and any requested style commands, followed by text through
 * PrintLine, a QR image through PrintBitmap, or a paper cut. PrintLine and PrintBitmap write to
 * hUsb without opening the device themselves, so they rely on OpenPort having succeeded first.
 * Print closes the handle in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;
using System.Threading;
using System.IO.Ports;

namespace WinChrome
{
    class XP58SeriesPrinter
    {
        private static AutoResetEvent mEvent = new AutoResetEvent(false);

        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr OpenUsb();

        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseUsb(IntPtr hUsb);

        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteUsb(IntPtr hUsb, byte[] sendBuffer, int bufferSize, ref int sendCount);

        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr OpenComA(string comn, int baud);

        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseCom(IntPtr hCom);

        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteCom(IntPtr hCom, string sendBuffer, int bufferSize, ref int sendCount);

        /// <summary>
        /// Each of these command sequences is written unchanged through WriteUsb. Print writes
        /// small, regular and alignLeft before every element, so bold, big, flat and tall stay in
        /// effect only for the element that asked for them.
        /// </summary>
        public byte[] bold = { 0x1b, 0x45, 0x01 };
        public byte[] regular = { 0x1b, 0x45, 0x00 };
        public byte[] small = { 0x1d, 0x21, 0x00 };
        public byte[] big = { 0x1d, 0x21, 0x11 };
        public byte[] zhCN= {0x1B,0x74,0x15};
        public byte[] alignLeft = { 0x1b, 0x61, 0x00 };
        public byte[] alignMiddle = { 0x1b, 0x61, 0x01 };
        public byte[] newLine = { 0x0A };

        public byte[] normalLineHeight = { 0x1B, 0x32 };
        public byte[] flat = { 0x1d, 0x21, 0x10 };
        public byte[] tall = { 0x1d, 0x21, 0x01 };

        public byte[] cutPaper = { 0x1d, 0x56, 0x42, 0x0c};

        #region 基本枚举结果
        /// <summary>
        /// 打印机命令
        /// </summary>
        public enum EnPrinterInstruction
        {
            PI_SeletCutModeAndCutPaper,         //选择切纸模式并切纸
            PI_SelectPrintMode,                 //选择打印模式
            PI_PrintDownLoadedBMP,              //打印下载到缓冲区的位图
            PI_GenerateDrawerPlse,              //产生钱箱脉冲
            PI_PrintSingleBeeper,               //产生一声报警音
            PI_PrintSingleBeeperAndAlarmLightFlashes,//报警声和警示灯同时闪烁
        }

        /// <summary>
        /// 打印机端口枚举
        /// </summary>
        public enum EnPrinterPort
        {
            PP_COM,
            PP_LPT,
            PP_USB,
            PP_NET,
        }

        /// <summary>
        /// 指示状态
        /// </summary>
        public enum EnStateFlag
        {
            SF_Failed,                          //失败
            SF_Success,                         //成功
        }


        [DllImport("JsUsbDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern EnStateFlag SendInstruction(EnPrinterPort pPort, IntPtr handle, EnPrinterInstruction pInstr, int parameter1, int parameter2, int parameter3, int parameter4);
        #endregion


        /// <summary>
        /// Handle set by OpenPort and shared by every write in this class. Each call to Print
        /// replaces it and closes it again.
        /// </summary>
        private IntPtr hUsb;

        /// <summary>
        /// The content is expected to be an array. Each element is either a plain string, printed
        /// with a trailing CRLF, or an array whose first item is the text and whose later items are
        /// style keywords. An element that is neither only receives the reset commands.
        /// </summary>
        public void Print(Chromium.Remote.CfrV8Value content)
        {
            // The exception is thrown before the try block, so the finally block never runs on a
            // failed open.
            if (!this.OpenPort())
            {
                throw new Exception("打开USB失败，请插入USB打印机!");
            }
            try
            {
                Console.WriteLine("Content Lenght:" + content.ArrayLength);

                int wLen = 0;
                // The loop runs over ArrayLength, so an empty array skips it and only the two
                // closing line feeds are printed.
                for (int i = 0; i < content.ArrayLength; i++)
                {
                    WriteUsb(this.hUsb, small, small.Count(), ref wLen);
                    WriteUsb(this.hUsb, regular, regular.Count(), ref wLen);
                    WriteUsb(this.hUsb, alignLeft, alignLeft.Count(), ref wLen);
                
                    Chromium.Remote.CfrV8Value line = content.GetValue(i);
                    if (line.IsString)
                    {
                        Console.WriteLine("print text:" + line.StringValue);
                        PrintLine(line.StringValue + "\r\n");
                    }
                    else if (line.IsArray)
                    {
                        bool isQrCode = false;
                        bool isNoLine = false;
                        bool isCutPaper = false;
                        string text = "";
                        // Style commands are sent as soon as their keyword is read, so they reach
                        // the printer before the text. Keywords that match no branch are ignored.
                        for (int j = 0; j < line.ArrayLength; j++)
                        {
                            if (j == 0)
                            {
                                //print text
                                text = line.GetValue(j).StringValue;
                            
                            }
                            else
                            {
                                string style = line.GetValue(j).StringValue;
                                if (style.Equals("bold"))
                                {
                                    WriteUsb(this.hUsb, bold, bold.Count(), ref wLen);
                                }
                                else if (style.Equals("big"))
                                {
                                    WriteUsb(this.hUsb, big, big.Count(), ref wLen);
                                }
                                else if (style.Equals("flat"))
                                {
                                    WriteUsb(this.hUsb, flat, flat.Count(), ref wLen);
                                }
                                else if (style.Equals("tall"))
                                {
                                    WriteUsb(this.hUsb, tall, tall.Count(), ref wLen);
                                }
                                else if(style.Equals("qrcode")){
                                    isQrCode = true;
                                
                                }
                                else if (style.Equals("cutpaper")){
                                    isCutPaper = true;

                                }
                                else if (style.Equals("nowrap"))
                                {
                                    isNoLine = true;

                                }
                            }
                        }
                        // When several flags are set, qrcode wins over cutpaper, and cutpaper wins
                        // over plain text. With cutpaper alone, the text in item 0 is not printed
                        // at all.
                        if (isQrCode)
                        {
                            // The width passed is MillimetresToPixels(58), which is 228. The
                            // bitmap is disposed once its bytes have been sent.
                            using (Bitmap qrCode = DriverPrint.GenByZXingNet(text,MillimetresToPixels(58)))
                            {
                                PrintBitmap(qrCode);
                            }
                        }
                        else if (isCutPaper)
                        {
                            Console.WriteLine("切纸");
                            WriteUsb(this.hUsb, cutPaper, cutPaper.Count(), ref wLen);
                        }
                        else
                        {
                            Console.WriteLine("print text:" + text);
                            // With nowrap, the text ends without CRLF, so the next element
                            // continues on the same printed line.
                            if (!isNoLine)
                            {
                                text += "\r\n";
                            }
                            PrintLine(text);
                        }
                    }
                }
                // Two line feeds after the last element push the final line out past the print
                // head.
                WriteUsb(this.hUsb, newLine, newLine.Count(), ref wLen);
                WriteUsb(this.hUsb, newLine, newLine.Count(), ref wLen);
            }
            finally
            {
                // IntPtr.ToString gives the handle's numeric value, so this skips CloseUsb only
                // when the handle is -1, the value OpenPort treats as failure.
                if ("-1" != this.hUsb.ToString()) CloseUsb(this.hUsb);
            }
        }

        
        private int MillimetresToPixels(int value)
        {
            // 58 * 100 is computed as an integer before the float divide, so MillimetresToPixels(58)
            // gives 5800 / 25.4 = 228.3, truncated to 228 pixels.
            return (int)(value * 100 / 25.4f);
        }

        /// <summary>
        /// Prints the image in horizontal bands 24 pixels tall, each sent as one command followed
        /// by a line feed. The device must already be open.
        /// </summary>
        public void PrintBitmap(Bitmap bmp)
        {
            int wLen = 0;
            byte[] tbuffer= { 0x1B, 0x33, 0x00 };
            
            WriteUsb(this.hUsb, alignMiddle, alignMiddle.Count(), ref wLen);
            WriteUsb(this.hUsb, tbuffer, tbuffer.Count(), ref wLen);

            // From here tbuffer is reused to collect one column of 24 pixels.
            tbuffer[0] = 0x00;
            tbuffer[1] = 0X00;
            tbuffer[2] = 0X00;
            Color color;

            byte[] buffer = { 0x1B, 0x2A, 0, 0x00, 0x00 };
            buffer[2] = 33;
            // The width is split into a low byte and a high byte. For example, 228 gives 228 and
            // 0, and 300 gives 44 and 1.
            buffer[3] = (byte)(bmp.Width % 256);
            buffer[4] = (byte)(bmp.Width / 256);

            // A height of 228 gives 228/24 + 1 = 10 bands. The last band covers rows 216 to 239,
            // and the check below leaves rows 228 and up as blank bits.
            for (int h = 0; h < bmp.Height / 24 + 1; ++h)
            {
                List<byte> buffersend = new List<byte>();
                buffersend.Add(buffer[0]);
                buffersend.Add(buffer[1]);
                buffersend.Add(buffer[2]);
                buffersend.Add(buffer[3]);
                buffersend.Add(buffer[4]);

                for (int w = 0; w < bmp.Width; w++)
                {
                    for (int t = 0; t < 24; ++t)
                    {
                        if (h * 24 + t < bmp.Height)
                        {
                            color = bmp.GetPixel(w, h * 24 + t);
                            // A pixel is printed when its red component is 0. Pixel t sets one
                            // bit, with the top pixel as the highest bit of byte 0. For example, t
                            // = 9 goes to byte 1 with value 128 >> 1 = 64. Each bit is added only
                            // once, so += behaves like OR.
                            if(color.R==0) 
                            tbuffer[t / 8] += (byte)(128 >> (t % 8));
                        }

                    }

                    buffersend.Add(tbuffer[0]);
                    buffersend.Add(tbuffer[1]);
                    buffersend.Add(tbuffer[2]);
                    // The buffer is cleared after each column so bits do not carry over into the
                    // next column.
                    tbuffer[0] = 0x00;
                    tbuffer[1] = 0X00;
                    tbuffer[2] = 0X00;
                }
                WriteUsb(this.hUsb, buffersend.ToArray(), buffersend.Count, ref wLen);
                WriteUsb(this.hUsb, newLine, newLine.Count(), ref wLen);
            }
            // This is sent after all bands so that text printed later is not spaced like the image
            // rows.
            WriteUsb(this.hUsb, normalLineHeight, normalLineHeight.Count(), ref wLen);
            WriteUsb(this.hUsb, newLine, newLine.Count(), ref wLen);
           
        }

        /// <summary>
        /// Converts each character to GBK bytes one at a time, joins the results, and sends them in
        /// a single write. Line breaks must already be in strSend.
        /// </summary>
        public void PrintLine(string strSend)
        {
            int wLen = 0;
            List<byte> strSend_b = new List<byte>();
            foreach (char c in strSend)
            {
                foreach (byte b in Encoding.GetEncoding("GBK").GetBytes(new[] { c }))
                {
                    strSend_b.Add(b);
                }
            }
            WriteUsb(this.hUsb, strSend_b.ToArray(), strSend_b.Count, ref wLen);
        }

        /// <summary>
        /// Returns true for any handle except -1. The handle is kept in hUsb even when the open
        /// fails.
        /// </summary>
        public bool OpenPort()
        {
            
            this.hUsb = XP58SeriesPrinter.OpenUsb();
            if ("-1" != this.hUsb.ToString())
            {
                return true;
            }
            return false;
        }
    }
}
