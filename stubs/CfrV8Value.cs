// Stand-in for ChromiumFX's CfrV8Value, a value of the embedded browser's JavaScript, which is a host
// program that doesn't run here. It holds a string or an array of values, with only the members
// that XP58SeriesPrinter.Print calls.
namespace Chromium.Remote
{
    public class CfrV8Value
    {
        private readonly string stringValue;
        private readonly CfrV8Value[] values;

        public CfrV8Value(string stringValue)
        {
            this.stringValue = stringValue;
        }

        public CfrV8Value(CfrV8Value[] values)
        {
            this.values = values;
        }

        public bool IsString { get { return stringValue != null; } }

        public bool IsArray { get { return values != null; } }

        public string StringValue { get { return stringValue; } }

        public int ArrayLength { get { return values.Length; } }

        public CfrV8Value GetValue(int index)
        {
            return values[index];
        }
    }
}
