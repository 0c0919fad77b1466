/*
 * A plain data holder whose properties are all auto-properties with no checks or defaults, so any
 * value that is not set stays null, including both lists.
 */
using System.Collections.Generic;

namespace EInvoiceTools.Models
{
    /// <summary>
    /// What the launch argument carries: the portal's base URL, the token, the action and its ids.
    /// </summary>
    public class ParameterData
    {
        public string serverBaseUrl { get; set; }
        public string JWTToken { get; set; }
        public string Action { get; set; }
        public string ClientId { get; set; }
        public string InvoiceId { get; set; }
        /// <summary>
        /// Sits beside the single InvoiceId, and nothing here ties the two together, so either,
        /// both or neither may be set.
        /// </summary>
        public List<string> InvoiceIds { get; set; }
        public string InvoiceClassify { get; set; }
        public List<string> TicketIds { get; set; }
        public string AgreementId { get; set; }
        public string DataSummaryTableId { get; set; }
        public string InvoiceRefernceNumber { get; set; }
        public string reportId { get; set; }
        public string SummaryInvoiceSignInvoice { get; set; }
        public string TemplatePaperId { get; set; }
        public string AccountingDocumentsId { get; set; }
    }
}
