/*
 * Declares named context properties, set singly or from a dictionary, and read back typed.
 */
using System.Collections.Generic;
namespace Syrizo.RPC.Api
{
    public interface IFuncContext
    {
        void SetProperty(string name, object value);
        TValue GetProperty<TValue>(string name);
        void SetProperties(IDictionary<string, object> properties);
    }
}
