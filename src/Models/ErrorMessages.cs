namespace EInvoiceTools.Models
{
    /// <summary>
    /// The JSON body of a non-200 reply.
    /// </summary>
    public class ErrorMessages
    {
        public string Message { get; set; }
    }
}
