namespace EInvoiceTools.Common
{
    public static class Constants
    {
        public static class MessageError
        {
            public const string InternetNotConnected = "Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau";
        }

        /// <summary>
        /// Action codes exchanged with the signing workflow; values are matched as exact strings,
        /// so changing one breaks callers that send the old value.
        /// </summary>
        public static class UserAction
        {
            //Chứng từ và bảng kê khai không thuộc đối tượng về hóa đơn
            public const string AddDigitalSignature = "addDigitalSignature";
            //Tờ khai ĐKTĐ/thay đổi TĐ
            public const string ToKhai100SignedBySeller = "toKhai100";
            // Thông điệp
            public const string Message300SignedBySeller = "message300";

            //Hóa đơn điện tử
            public const string InvoiceSignedBySeller = "invoiceSignedBySeller";
            /// <summary>
            /// Plural form of InvoiceSignedBySeller; both codes exist and must stay distinct.
            /// </summary>
            public const string InvoicesSignedBySeller = "invoicesSignedBySeller";
            public const string TicketsSignedBySeller = "ticketsSignedBySeller";
            public const string InvoiceSignedByBuyer = "invoiceSignedByBuyer";
            public const string SignReport = "signReport"; // ky xac nhan TTHD
                                                           //Bảng tổng hợp dữ liệu Hóa đơn điện tử
            public const string BangTongHop400SignedBySeller = "bangTongHop400";
            public const string SummaryInvoiceSignedBySeller = "summaryInvoiceSignedBySeller";

            /// <summary>
            /// These two values are capitalised unlike the others; the case must be kept as is.
            /// </summary>
            public const string TemplatePaper = "TemplatePaper";
            public const string AccountingDocuments = "AccountingDocuments";
        }
    }
}
