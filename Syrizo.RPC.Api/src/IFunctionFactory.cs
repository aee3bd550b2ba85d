/*
 * Declares creation of a function from its name, to be invoked later.
 */
namespace Syrizo.RPC.Api
{
    public interface IFunctionFactory
    {
        IFunction CreateFunction(string name);
    }
}
