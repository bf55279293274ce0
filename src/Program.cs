using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Chromium.Remote;

namespace WinChrome
{
    class Program
    {
        /// <summary>
        /// Does the browser's part: reads the JSON array that a page passes to print from the file
        /// named on the command line and hands it to the printer.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                object receipt = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[0]));
                new XP58SeriesPrinter().Print(ToV8Value(receipt));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// A JSON string becomes a V8 string and a JSON array a V8 array, as the browser hands them on.
        /// </summary>
        public static CfrV8Value ToV8Value(object value)
        {
            object[] values = value as object[];
            if (values == null)
            {
                return new CfrV8Value(value as string);
            }
            return new CfrV8Value(values.Select(ToV8Value).ToArray());
        }
    }
}
