namespace Obrimex.Opc.Common
{
    /// <summary>
    /// What a call to the server gave back, e.g. the status code of a write.
    /// </summary>
    public class Result<T>
    {
        public Result(T code)
        {
            Code = code;
        }

        public T Code { get; }
    }
}
