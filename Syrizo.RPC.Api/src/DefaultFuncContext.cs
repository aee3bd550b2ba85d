using Newtonsoft.Json.Linq;
using System.Collections.Generic;
namespace Syrizo.RPC.Api
{
    /// <summary>
    /// Holds per-call named values; setting an existing name replaces the earlier value.
    /// </summary>
    public class DefaultFuncContext: IFuncContext
    {
        private IDictionary<string, object> properties = new Dictionary<string, object>();
        public TValue GetProperty<TValue>(string name)
        {
            // An unknown name throws KeyNotFoundException rather than returning a default.
            var value = properties[name];
            // A JArray becomes a typed array only for array targets; any other mismatch fails at
            // the cast.
            if (typeof(TValue).IsArray && value is JArray arrayValue)
            {
                return arrayValue.ToObject<TValue>();
            }
            return (TValue)value;
        }

        /// <summary>
        /// Merges into existing properties, so names absent from the input keep their values.
        /// </summary>
        public void SetProperties(IDictionary<string, object> properties)
        {
            foreach (var pair in properties)
            {
                SetProperty(pair.Key, pair.Value);
            }
        }

        public void SetProperty(string name, object value)
        {
            properties[name] = value;
        }
    }
}
