using Newtonsoft.Json.Linq;
using System.Collections.Generic;
namespace Syrizo.RPC.Api
{
    /// <summary>
    /// Stores arguments by name; adding an existing name replaces its value, so the last write
    /// wins.
    /// </summary>
    public class DefaultFuncArgs : IFuncArgs
    {
        private IDictionary<string, object> args = new Dictionary<string, object>();
        public void AddArg(string name, object value)
        {
            args[name] = value;
        }

        public TValue GetArg<TValue>(string name)
        {
            var value = args[name];
            // JSON arrays are converted only when an array type is requested; otherwise a direct
            // cast applies and throws on type mismatch.
            if (typeof(TValue).IsArray && value is JArray arrayValue)
            {
                return arrayValue.ToObject<TValue>();
            }
            return (TValue)value;
        }

        public void AddAll(IDictionary<string, object> args)
        {
            foreach(var pair in args)
            {
                AddArg(pair.Key, pair.Value);
            }
        }
    }
}
