using System.ComponentModel;

namespace Obrimex.Opc.Common
{
    /// <summary>
    /// Unknown comes first, so a default Quality value is Unknown.
    /// </summary>
    public enum Quality
    {
        /// <summary>
        ///  Unknown
        /// </summary>
        [Description("Unknown")]
        Unknown,

        /// <summary>
        ///  Good
        /// </summary>
        [Description("Good")]
        Good,

        /// <summary>
        ///  Bad
        /// </summary>
        [Description("Bad")]
        Bad
    }
}
