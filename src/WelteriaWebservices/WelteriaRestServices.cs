/*
 * Wraps a remote signing service's REST endpoints with RestSharp. Each public method builds a URL
 * from ApiBaseUri and one of the path templates below, then sends one request, usually carrying a
 * token as a Bearer header and often also as api_key. The response becomes raw bytes, strings, a
 * dictionary, a JSON object or a 0 status code. Most methods first call
 * Common.NativeMethods.InternetDisconnected and throw a RestException before any request. After
 * the call, 401 maps to one RestException and any other non-200 status to another built from the
 * ErrorMessages body. The small Send* wrappers only format a URI and file name and hand off to the
 * shared SendSignedXml* and SendSignedXmlArrayAsync helpers, while DownloadInvoiceReportAsync
 * chains into DownloadPDFAsync for each listed file.
 */
using EInvoiceTools.Common;
using EInvoiceTools.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace EInvoiceTools.WelteriaWebservices
{
    /// <summary>
    /// Each instance is bound to one server base URL and one token given at construction; the
    /// fields are never reassigned, and every method creates its own RestClient, so calls can be
    /// made in any order.
    /// </summary>
    public class WelteriaRestServices
    {
        /// <summary>
        /// Prefix for every endpoint; the templates below all begin with '/', so a base ending in
        /// '/' would put '//' into the path.
        /// </summary>
        private string ApiBaseUri;
        /// <summary>
        /// Sent as the Bearer value in Authorization and, on several endpoints, also as the api_key
        /// header; the four methods that take their own _JWTToken parameter shadow this field and
        /// send the parameter instead.
        /// </summary>
        private string _JWTToken;

        /// <summary>
        /// Templates with {0} are filled by String.Format with ApiBaseUri and then an id, e.g. base
        /// 'BASE' and id '42' give 'BASE/invoice/download/seller-signing?invoiceId=42'; the id is
        /// inserted as given, without URL escaping.
        /// </summary>
        string InvoiceUri = "{0}/invoice/download/seller-signing?invoiceId={1}";
        /// <summary>
        /// Templates without placeholders are plain paths joined to ApiBaseUri by concatenation,
        /// and any query string is added by the calling method.
        /// </summary>
        string DownloadInvoicesUri = "/invoice/download/multiple-invoices-seller-signing";
		string DownloadTicketsUri = "/ticket/draft/download-seller-signing";
        string InvoiceXmlUri = "{0}/welteria-entry/invoices/{1}/xml";
        string InvoiceHeaderUri = "{0}/welteria-entry/invoices/{1}/header-info";
        string AgrtMessage300Uri = "{0}/err-annouce/download-seller-signing?errAnnouceId={1}";

        /// <summary>
        /// Upload templates; where a template has {1}, the id passed to String.Format becomes a
        /// path segment.
        /// </summary>
        string SendInvoiceXmlUri = "{0}/invoice/complete-seller-signing";
        string SendInvoicesXmlUri = "/invoice/complete-seller-signing";
		string SendTicketsXmlUri = "/ticket/draft/complete-seller-signing";
        string SendInvoiceBuyerXmlUri = "{0}/welteria-entry/invoices/{1}/complete-signing-buyer";
        string SendAgrtMessage300XmlUri = "{0}/err-annouce/complete-seller-signing";
        string SendAgreementXmlUri = "{0}/sign-tool/complete-signing-agreement/{1}";
        string SendDataSummaryTableXmlUri = "{0}/sign-tool/complete-signing-data-summary-table/{1}";
        string SendDigitalSignatureUri = "{0}/sign-tool/digital-signatures";
        string AgrtUsingRegUri = "{0}/sign-tool/get-registration-xml/{1}";
        string DataSumTableUsingRegUri = "{0}/sign-tool/get-data-summary-table-xml/{1}";

        /// <summary>
        /// {1} here receives a caller-supplied token string as a path segment (see
        /// DownloadInvoiceReportAsync and SendSignedInvoiceReportPDF), separate from the Bearer
        /// header.
        /// </summary>
        string InvoiceReportUri = "{0}/sign-tool/get-sign-report/{1}";
        string SendInvoiceReportPdfUri = "{0}/sign-tool/complete-signing-report/{1}";
        string DownloadSellerSigningSummaryInvoice = "{0}/invoice/download-seller-signing-summary-invoice";
        string SendSummaryInvoiceXmlUri = "{0}/invoice/complete-seller-signing-summary-invoice";
        string CheckSignToolVersionUri = "{0}/misc/get-sign-tool-version";

        /// <summary>
        /// Paths for the template-paper and accounting-document calls; they are concatenated onto
        /// ApiBaseUri, and the lookups append their id as a query parameter.
        /// </summary>
        string GetTemplatePaperByID = "/templatePaper/findbyId";
        string SignTemplatePaperUsb = "/templatePaper/signUsb";
        string GetAccountingDocumentsByID = "/accounting-documents/findById";
        string SignAccountingDocumentsUsb = "/accounting-documents/signUsb";



        /// <summary>
        /// Stores both values without checks; a null token only shows up later as the header value
        /// 'Bearer ' with nothing after it.
        /// </summary>
        public WelteriaRestServices(string serverBaseUrl, string JWTToken)
        {
            ApiBaseUri = serverBaseUrl;
            _JWTToken = JWTToken;
        }

        /// <summary>
        /// Returns the Data string of a SuccessResponseString; this call sends no Authorization
        /// header, so it does not depend on the stored token.
        /// </summary>
        public async Task<string> CheckSignToolVersionAsync()
        {
            // Fails fast with a RestException before any client is created; the same guard opens
            // most methods below.
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            // CheckSignToolVersionUri has only {0}, so the result is ApiBaseUri followed by the
            // version path.
            string uri = String.Format(CheckSignToolVersionUri, ApiBaseUri);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/json");
            // ExecuteTaskAsync does not throw on HTTP error statuses, so the status must be
            // checked explicitly; a transport failure leaves StatusCode at 0, which also falls
            // into the non-OK branch.
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                // Reads the body as ErrorMessages; an empty body deserializes to null and is
                // replaced with 'Fatal error', while a non-JSON body makes JsonConvert throw its
                // own exception instead of the RestException.
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                // Combines the server text with the HttpStatusCode enum name, e.g. 'Fatal error'
                // with status 500 puts 'Fatal error' and 'InternalServerError' into the message.
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            string content = response.Content;
            // A 200 body is expected to be JSON with a Data field; a body that deserializes to
            // null makes the .Data access throw a NullReferenceException.
            var successResponse = JsonConvert.DeserializeObject<SuccessResponseString>(content);
            return successResponse.Data;
        }

        /// <summary>
        /// Posts the whole batch in one JSON request through SendSignedXmlArrayAsync; only the
        /// endpoint differs from SendSignedTicketsXml, and signInvoice is left at null.
        /// </summary>
        public async Task<int> SendSignedInvoicesXml(List<string> signedXmls, string signedBy, string taxCode)
		{
			// Plain concatenation, since SendInvoicesXmlUri has no placeholders: ApiBaseUri +
			// '/invoice/complete-seller-signing'.
			string uri = ApiBaseUri + SendInvoicesXmlUri;
			return await SendSignedXmlArrayAsync(signedXmls, uri, signedBy, taxCode);
		}
		
		/// <summary>
		/// Ticket counterpart of SendSignedInvoicesXml: same body shape, posted to the ticket
		/// completion path.
		/// </summary>
		public async Task<int> SendSignedTicketsXml(List<string> signedXmls, string signedBy, string taxCode)
		{
			string uri = ApiBaseUri + SendTicketsXmlUri;
            return await SendSignedXmlArrayAsync(signedXmls, uri, signedBy, taxCode);
        }

        /// <summary>
        /// Fetches several tickets in one GET by repeating the ticketDraftItemIds query key, and
        /// returns the server's Data list of strings.
        /// </summary>
        public async Task<List<string>> DownloadTicketsXmlAsync(string[] ticketIds)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }
            // Builds repeated keys, e.g. ids ['a','b'] give
            // 'ticketDraftItemIds=a&ticketDraftItemIds=b'; an empty array gives an empty query, so
            // the URI ends in a bare '?', and a null array throws inside Select.
            var ticketIdsQuery = String.Join("&", ticketIds.Select((string id) => "ticketDraftItemIds=" + id));
            string uri = ApiBaseUri + DownloadTicketsUri + "?" + ticketIdsQuery;
            // Writes the full request URI, ids included, to the console.
            Console.WriteLine(uri);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
			// The token goes out twice here, as the Bearer Authorization value and as api_key.
			request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);

            IRestResponse response = await client.ExecuteTaskAsync(request);

            // 401 is checked before the generic non-OK branch, so a rejected token gets its own
            // fixed message instead of the ErrorMessages text.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            string content = response.Content;
            // The successful body is read as SuccessResponse, and its Data list is returned
            // unchanged.
            var successResponse = JsonConvert.DeserializeObject<SuccessResponse>(content);
            var invoiceData = successResponse.Data;
            Console.WriteLine(successResponse.Data);
            return invoiceData;
        }

        /// <summary>
        /// Unlike the ticket download, ids travel in a JSON POST body together with invoiceClassify
        /// rather than in the query string.
        /// </summary>
        public async Task<List<string>> DownloadInvoicesXmlAsync(string[] invoiceIds, string invoiceClassify)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            // No query is appended here because the ids go in the body.
            string uri = ApiBaseUri + DownloadInvoicesUri;
            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            // The anonymous object serializes with keys invoiceIds and invoiceClassify taken from
            // the variable names, so renaming the parameters changes the JSON keys the server
            // receives.
            request.AddJsonBody(new
            {
                invoiceIds,
                invoiceClassify
            });

            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            string content = response.Content;
            var successResponse = JsonConvert.DeserializeObject<SuccessResponse>(content);
            var invoiceData = successResponse.Data;
            Console.WriteLine(successResponse.Data);
            return invoiceData;
        }

        /// <summary>
        /// Downloads one XML by id and returns it as raw bytes, with only the Bearer header and no
        /// api_key.
        /// </summary>
        public async Task<byte[]> DownloadAgreementXmlAsync(string agreementId)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }
            // The id fills {1}, e.g. 'A1' gives ApiBaseUri + '/sign-tool/get-registration-xml/A1'.
            string uri = String.Format(AgrtUsingRegUri, ApiBaseUri, agreementId);

            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/xml");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            // RawBytes is returned instead of Content, so no text decoding is applied to the XML.
            var data = response.RawBytes;
            return data;
        }

        /// <summary>
        /// Same flow as DownloadAgreementXmlAsync against the data-summary-table path, again with
        /// only the Bearer header.
        /// </summary>
        public async Task<byte[]> DownloadDataSummaryTableXmlAsync(string dataSummaryTableId)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            string uri = String.Format(DataSumTableUsingRegUri, ApiBaseUri, dataSummaryTableId);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/xml");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);

            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            var data = response.RawBytes;
            return data;
        }
        /// <summary>
        /// Same POST-and-list pattern as DownloadInvoicesXmlAsync, with the optional signInvoice
        /// passed through in the body beside invoiceIds.
        /// </summary>
        public async Task<List<string>> DownloadSellerSigningSummaryInvoiceXmlAsync(string[] invoiceIds, string signInvoice = null)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            string uri = String.Format(DownloadSellerSigningSummaryInvoice, ApiBaseUri);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            request.AddJsonBody(new
            {
                invoiceIds,
                signInvoice
            });

            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            // Unlike DownloadInvoicesXmlAsync, the Data list is returned without console output.
            string content = response.Content;
            var successResponse = JsonConvert.DeserializeObject<SuccessResponse>(content);
            var invoiceData = successResponse.Data;
            return invoiceData;
        }
        /// <summary>
        /// jwtToken is placed in the URL path to select the report, while the Authorization header
        /// uses the stored token. The returned dynamic is the server's data array, with each
        /// entry's data replaced by its downloaded PDF bytes.
        /// </summary>
        public async Task<dynamic> DownloadInvoiceReportAsync(string jwtToken)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            string uri = String.Format(InvoiceReportUri, ApiBaseUri, jwtToken);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/pdf");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            // Parsed as dynamic so the JSON can be navigated without a model class; respData.data
            // must be iterable and each item must carry a url.
            var respData = JsonConvert.DeserializeObject<dynamic>(response.Content);
            var listcontracts = respData.data;
            // PDFs are fetched one at a time in list order, each through DownloadPDFAsync with its
            // own connectivity and status checks. One failing url aborts the whole call after
            // earlier items have already been filled.
            foreach (var item in listcontracts)
            {
                string _uri = item.url;
                var pdffile = await DownloadPDFAsync(_uri);
                // Overwrites the item's data property with the byte array, so callers read each
                // PDF from item.data.
                item.data = pdffile;
            }
            return listcontracts;
        }
        /// <summary>
        /// Fetches one XML by id through the AgrtMessage300Uri template and returns the raw bytes,
        /// sending both the Bearer and api_key headers.
        /// </summary>
        public async Task<byte[]> DownloadAgrtMessage300XmlAsync(string agreementId)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }
        
            string uri = String.Format(AgrtMessage300Uri, ApiBaseUri, agreementId);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/xml");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            var data = response.RawBytes;
            return data;
        }

        /// <summary>
        /// Single-invoice download by id; the id fills the invoiceId query value, and the raw bytes
        /// are returned.
        /// </summary>
        public async Task<byte[]> DownloadInvoiceXmlAsync(string invoiceId)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            string uri = String.Format(InvoiceUri, ApiBaseUri, invoiceId);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/xml");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            var data = response.RawBytes;
            return data;
        }

        /// <summary>
        /// Looks up by reference number and sends no Authorization or api_key header, so only the
        /// reference in the path identifies the invoice.
        /// </summary>
        public async Task<byte[]> DownloadInvoiceXmlByReference(string referenceNumber)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            string uri = String.Format(InvoiceXmlUri, ApiBaseUri, referenceNumber);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/xml");
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            var data = response.RawBytes;
            return data;
        }
        /// <summary>
        /// Header lookup by reference, also without credentials; the body must be a flat JSON
        /// object of string values, since it is deserialized into Dictionary&lt;string, string&gt;.
        /// </summary>
        public async Task<Dictionary<string, string>> GetInvoiceHeaderByReference(string referenceNumber)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            string uri = String.Format(InvoiceHeaderUri, ApiBaseUri, referenceNumber);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/xml");
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            string data = response.Content;
            Dictionary<string, string> respData = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
            return respData;
        }
        /// <summary>
        /// With four arguments this resolves to the multipart POST overload of SendSignedXmlAsync,
        /// naming the file part after the id, e.g. '42' gives 'invoice_42.xml'.
        /// </summary>
        public async Task<int> SendSignedInvoiceXml(byte[] signedXml, string invoiceId, string signedBy)
        {
            string uri = String.Format(SendInvoiceXmlUri, ApiBaseUri, invoiceId);
            string fileName = String.Format("invoice_{0}.xml", invoiceId);
            return await SendSignedXmlAsync(signedXml, uri, fileName, signedBy);
        }

        /// <summary>
        /// Uses the anonymous upload: clientId goes as a form field and no token is attached.
        /// </summary>
        public async Task<int> SendSignedInvoiceBuyerXml(byte[] signedXml, string referenceNumber, string clientId)
        {
            string uri = String.Format(SendInvoiceBuyerXmlUri, ApiBaseUri, referenceNumber);
            string fileName = String.Format("invoice_{0}.xml", referenceNumber);
            return await SendSignedXmlAnonymous(signedXml, uri, fileName, clientId);
        }

        /// <summary>
        /// Passing taxCode selects the five-argument SendSignedXmlAsync, which PUTs JSON with the
        /// XML decoded as UTF-8 text rather than a multipart file.
        /// </summary>
        public async Task<int> SendSignedAgreementXml(byte[] signedXml, string agreementId, string signedBy, string taxCode)
        {
            string uri = String.Format(SendAgreementXmlUri, ApiBaseUri, agreementId);
            string fileName = String.Format("agreement_{0}.xml", agreementId);
            return await SendSignedXmlAsync(signedXml, uri, fileName, signedBy, taxCode);
        }
        /// <summary>
        /// Summary invoices go through the array helper with signInvoice set, posting all signed
        /// XML strings together.
        /// </summary>
        public async Task<int> SendSignedSummaryInvoiceXml(List<string> signedXmls, string signedBy, string taxCode, string signInvoice)
        {
            string uri = String.Format(SendSummaryInvoiceXmlUri, ApiBaseUri);
            return await SendSignedXmlArrayAsync(signedXmls, uri, signedBy, taxCode, signInvoice);
        }

        /// <summary>
        /// Same five-argument PUT route as SendSignedAgreementXml, targeting the data-summary-table
        /// path with the id in it.
        /// </summary>
        public async Task<int> SendSignedDataSummaryTableXml(byte[] signedXml, string dataSummaryTableId, string signedBy, string taxCode)
        {
            string uri = String.Format(SendDataSummaryTableXmlUri, ApiBaseUri, dataSummaryTableId);
            string fileName = String.Format("data_summary_table_{0}.xml", dataSummaryTableId);
            return await SendSignedXmlAsync(signedXml, uri, fileName, signedBy, taxCode);
        }
        /// <summary>
        /// The given string fills the path segment of the report upload; the PDF is then sent as a
        /// multipart PUT by SendSignedInvoiceReportPDFAsync.
        /// </summary>
        public async Task<int> SendSignedInvoiceReportPDF(byte[] signedPDF, string jwtToken)
        {
            string uri = String.Format(SendInvoiceReportPdfUri, ApiBaseUri, jwtToken);
            return await SendSignedInvoiceReportPDFAsync(signedPDF, uri);
        }
        /// <summary>
        /// Four arguments select the multipart POST overload, with a file name built from
        /// 'err_annouce_' and the id.
        /// </summary>
        public async Task<int> SendSignedAgreementMessage300Xml(byte[] signedXml, string agreementId, string signedBy)
        {
            string uri = String.Format(SendAgrtMessage300XmlUri, ApiBaseUri, agreementId);
            string fileName = String.Format("err_annouce_{0}.xml", agreementId);
            return await SendSignedXmlAsync(signedXml, uri, fileName, signedBy);
        }

        /// <summary>
        /// Multipart POST without Authorization, where only the clientId form field identifies the
        /// caller; it returns 0 on 200 and throws otherwise, so the int carries no other
        /// information.
        /// </summary>
        public async Task<int> SendSignedXmlAnonymous(byte[] signedXml, string uri, string fileName, string clientId)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddParameter("clientId", clientId);
            // A null signedXml still sends the request, only without the contentFile part.
            if (signedXml != null)
            {
                request.AddFileBytes("contentFile", signedXml, fileName, "text/xml");
            }
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }

        /// <summary>
        /// Multipart POST variant: signedBy goes as a named parameter, and the XML as a 'signedXml'
        /// file part of type text/xml. Success always returns 0, and failures are exceptions.
        /// </summary>
        public async Task<int> SendSignedXmlAsync(byte[] signedXml, string uri, string fileName, string signedBy)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            request.AddParameter("signedBy", signedBy, ParameterType.RequestBody);
            if (signedXml != null)
            {
                request.AddFileBytes("signedXml", signedXml, fileName, "text/xml");
            }
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }
        /// <summary>
        /// Sends the signed XML as text inside a JSON PUT body with signUser and xmlSigned; a null
        /// signedXml makes Encoding.UTF8.GetString throw ArgumentNullException before any request.
        /// </summary>
        public async Task<int> SendSignedStringXmlAsync(byte[] signedXml, string uri, string fileName, string signedBy)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            var client = new RestClient(uri);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            // The bytes are decoded as UTF-8 and embedded as a JSON string, so the serializer
            // escapes the XML's quotes rather than sending them raw.
            request.AddJsonBody(new { signUser = signedBy, xmlSigned = Encoding.UTF8.GetString(signedXml) });
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }

        /// <summary>
        /// The bytes are sent as a part named signedReport with a fixed file name and
        /// application/pdf type, using PUT rather than POST.
        /// </summary>
        public async Task<int> SendSignedInvoiceReportPDFAsync(byte[] signedXml, string uri)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            var client = new RestClient(uri);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "multipart/form-data");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            if (signedXml != null)
            {
                request.AddFileBytes("signedReport", signedXml, "Biên bản.pdf", "application/pdf");
            }
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }

        /// <summary>
        /// JSON PUT carrying signUser, taxCode and xmlSigned; this is the overload chosen whenever
        /// a caller passes a taxCode.
        /// </summary>
        public async Task<int> SendSignedXmlAsync(byte[] signedXml, string uri, string fileName, string signedBy, string taxCode)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }

            var client = new RestClient(uri);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            // A null signedXml throws here in GetString, before the request is sent.
            request.AddJsonBody(new { signUser = signedBy, taxCode = taxCode, xmlSigned = Encoding.UTF8.GetString(signedXml) });
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }

        /// <summary>
        /// Posts four fields of RequestData as JSON under fixed lowercase keys, independent of
        /// RequestData's own property names.
        /// </summary>
        public async Task<int> SendDigitalSignature(RequestData requestData)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }
            // SendDigitalSignatureUri has only {0}, so the body alone identifies what is being
            // registered.
            string uri = String.Format(SendDigitalSignatureUri, ApiBaseUri);
            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddJsonBody(new
            {
                idValue = requestData.IdValue,
                issuedBy = requestData.IssuedBy,
                fromDate = requestData.FromDate,
                thruDate = requestData.ThruDate
            });
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }
        /// <summary>
        /// Shared batch sender: the list is serialized as a JSON array under xmlSigned, e.g. two
        /// strings become a two-element array, with signUser, taxCode and signInvoice beside it. It
        /// always POSTs and always returns 0 on success.
        /// </summary>
        public async Task<int> SendSignedXmlArrayAsync(List<string> signedXmls, string uri, string signedBy, string taxCode, string signInvoice = null)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }
            // uri arrives fully built from the caller; this helper adds no path of its own.
            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddJsonBody(new
            {
                signUser = signedBy,
                taxCode,
                xmlSigned = signedXmls,
                signInvoice
            });
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }
            return 0;
        }
        /// <summary>
        /// Used by DownloadInvoiceReportAsync with urls taken from the server's list; the uri is
        /// used as-is, so it must be absolute.
        /// </summary>
        public async Task<byte[]> DownloadPDFAsync(string uri)
        {
            if (Common.NativeMethods.InternetDisconnected())
            {
                throw new RestException("Máy tính của bạn không kết nối internet. Hãy kiểm tra và thử lại sau");
            }
            var client = new RestClient(uri);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                string errContent = response.Content;
                var error = JsonConvert.DeserializeObject<ErrorMessages>(errContent);
                if (error == null) error = new ErrorMessages { Message = "Fatal error" };
                throw new RestException(String.Format("Lỗi: {0} - Mã lỗi: {1}", error.Message, response.StatusCode));
            }

            var data = response.RawBytes;
            return data;
        }
        /// <summary>
        /// No connectivity check and no non-OK status branch: after the 401 check, success is
        /// decided only by the JSON message field equalling 'success'.
        /// </summary>
        public async Task<JObject> GetXmlTemplatePaper(string templatePaperId, string _JWTToken)
        {
            // The id is appended as templatePaperId without escaping.
            string uri = ApiBaseUri + GetTemplatePaperByID + "?templatePaperId=" + templatePaperId;
            var request = new RestRequest(Method.GET);
            var client = new RestClient(uri);
            request.AddHeader("Content-Type", "application/json");
            // This is the method's _JWTToken parameter, not the field set in the constructor.
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }
            // JObject.Parse throws a JsonReaderException on an empty or non-JSON body, so such
            // failures surface as parse errors rather than RestException.
            var dataResponse = JObject.Parse(response.Content);
            var message = (string)dataResponse["message"];
            // The comparison is exact and case-sensitive; a missing message field yields null and
            // takes the error branch, which discards any server text.
            if (message == "success")
            {
                return dataResponse;
            }
            else
            {
                throw new RestException("Lỗi nội bộ máy chủ");
            }

        }
        /// <summary>
        /// Same pattern as GetXmlTemplatePaper against the accounting-documents lookup, with the id
        /// sent as accounting_documentsId.
        /// </summary>
        public async Task<JObject> GetXmlAccountingDocuments(string accounting_documentsId, string _JWTToken)
        {
            string uri = ApiBaseUri + GetAccountingDocumentsByID + "?accounting_documentsId=" + accounting_documentsId;
            var request = new RestRequest(Method.GET);
            var client = new RestClient(uri);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            IRestResponse response = await client.ExecuteTaskAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }
            var dataResponse = JObject.Parse(response.Content);
            var message = (string)dataResponse["message"];
            if (message == "success")
            {
                return dataResponse;
            }
            else
            {
                throw new RestException("Lỗi nội bộ máy chủ");
            }

        }

        /// <summary>
        /// Posts ip, templatePaperId and xml as JSON, with the parameter token in both the Bearer
        /// and api_key headers, and returns the whole parsed response when message is 'success'.
        /// </summary>
        public async Task<JObject> SignUSBServiceTemplatePaper(string templatePaperId, string _JWTToken, string ip, string xml)
        {
            // Fixed path with no id; the document id travels in the body.
            string uri = ApiBaseUri + SignTemplatePaperUsb;
            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            request.AddJsonBody(new
            {
                ip,
                templatePaperId,
                xml
            });
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }
            var dataResponse = JObject.Parse(response.Content);
            var message = (string)dataResponse["message"];
            if (message == "success")
            {
                return dataResponse;
            }
            else
            {
                throw new RestException("Lỗi nội bộ máy chủ");
            }
        }
        /// <summary>
        /// Accounting-document counterpart of SignUSBServiceTemplatePaper; its JSON key is
        /// accounting_documentsId, taken from the parameter name.
        /// </summary>
        public async Task<JObject> SignUSBServiceAccountingDocuments(string accounting_documentsId, string _JWTToken, string ip, string xml)
        {
            string uri = ApiBaseUri + SignAccountingDocumentsUsb;
            var client = new RestClient(uri);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + _JWTToken);
            request.AddHeader("api_key", _JWTToken);
            request.AddJsonBody(new
            {
                ip,
                accounting_documentsId,
                xml
            });
            IRestResponse response = await client.ExecuteTaskAsync(request);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new RestException("Phiên đăng nhập hết hạn. Hãy đăng nhập và thử lại sau");
            }
            var dataResponse = JObject.Parse(response.Content);
            var message = (string)dataResponse["message"];
            if (message == "success")
            {
                return dataResponse;
            }
            else
            {
                throw new RestException("Lỗi nội bộ máy chủ");
            }

        }
    }
}
