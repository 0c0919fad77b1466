using System;

namespace EInvoiceTools.Common
{
    /// <summary>
    /// A failed call to the portal; its message is shown to the user as is.
    /// </summary>
    public class RestException : Exception
    {
        public RestException(string message) : base(message)
        {
        }
    }
}
