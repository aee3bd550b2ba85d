/*
 * Declares named call arguments, added singly or from a dictionary, read back typed.
 */
using System.Collections.Generic;
namespace Syrizo.RPC.Api
{
    public interface IFuncArgs
    {
        void AddArg(string name, object value);
        TValue GetArg<TValue>(string name);
        void AddAll(IDictionary<string, object> args);
    }
}
