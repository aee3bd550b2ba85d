// Example of a caller of Syrizo.RPC.Api: it supplies the function and the factory, fills the
// arguments from JSON, sets a context property and invokes the function.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Syrizo.RPC.Api;

class ScaledSum : IFunction
{
    public object Invoke(IFuncArgs args, IFuncContext context)
    {
        int[] values = args.GetArg<int[]>("values");
        return values.Sum() * context.GetProperty<int>("scale");
    }
}

class Factory : IFunctionFactory
{
    public IFunction CreateFunction(string name)
    {
        return name == "scaled_sum" ? new ScaledSum() : throw new KeyNotFoundException(name);
    }
}

static class Example
{
    static void Main()
    {
        var args = new DefaultFuncArgs();
        args.AddAll(JObject.Parse("{\"values\": [1, 2, 3, 4]}").ToObject<Dictionary<string, object>>());
        var context = new DefaultFuncContext();
        context.SetProperty("scale", 10);

        IFunction function = new Factory().CreateFunction("scaled_sum");
        Console.WriteLine("scaled_sum([1, 2, 3, 4]) x 10 = " + function.Invoke(args, context));
    }
}
