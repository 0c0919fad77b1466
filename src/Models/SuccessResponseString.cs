namespace EInvoiceTools.Models
{
    /// <summary>
    /// A success envelope whose data is one string.
    /// </summary>
    public class SuccessResponseString
    {
        public string Data { get; set; }
    }
}
