namespace Obrimex.Opc.Common
{
    /// <summary>
    /// NotConnected comes first, so it is the default value.
    /// </summary>
    public enum OpcStatus
    {
        /// <summary>
        /// Not connected
        /// </summary>
        NotConnected,

        /// <summary>
        /// Connected
        /// </summary>
        Connected
    }
}
