using System.Collections.Generic;

namespace EInvoiceTools.Models
{
    /// <summary>
    /// A success envelope whose data is a list of XML strings.
    /// </summary>
    public class SuccessResponse
    {
        public List<string> Data { get; set; }
    }
}
