/*
 * A function called with arguments and a context, returning an object.
 */
namespace Syrizo.RPC.Api
{
    public interface IFunction
    {
        object Invoke(IFuncArgs args, IFuncContext context);
    }
}
