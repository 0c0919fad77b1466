namespace EInvoiceTools.Models
{
    /// <summary>
    /// The certificate details sent when a digital signature is registered.
    /// </summary>
    public class RequestData
    {
        public string IdValue { get; set; }
        public string IssuedBy { get; set; }
        public string FromDate { get; set; }
        public string ThruDate { get; set; }
    }
}
