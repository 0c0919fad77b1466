/*
 * Runs a one-shot signing job described by the launch argument: GetParameter splits that argument
 * into the server address, a JWT and an action with its ids, and refuses to go on when the
 * certificate's tax code does not match the token. InitProcess then test-signs a sample invoice
 * with the certificate's RSA key, checks the tool version against the server, starts the progress
 * timer and hands off to one Sign* method per action. Each Sign* method downloads XML or PDF data
 * through WelteriaRestServices, signs it at a fixed node path, uploads the result and closes the
 * application from a message box. Progress comes from two sources: the timer adds Step on each
 * tick, and the methods report fixed milestones (55, 78 or 88, then 100) through the shared
 * progress object; ExecuteSign sets Step to 0 while signing.
 */
using iTextSharp.text.exceptions;
using EInvoiceTools.Business;
using EInvoiceTools.Common;
using EInvoiceTools.Extensions;
using EInvoiceTools.WelteriaWebservices;
using EInvoiceTools.Models;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Security.Claims;
using System.Net;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Threading;
using System.Threading.Tasks;

namespace EInvoiceTools
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Signing certificate passed to the constructor; InitProcess stores it, and every Sign*
        /// method reads its private key and subject from here.
        /// </summary>
        private X509Certificate2 _x509;
        /// <summary>
        /// Launch parameters filled by GetParameter; InitProcess and every Sign* method read the
        /// action, ids, server URL and JWT from this object.
        /// </summary>
        private ParameterData _parameterData;
        /// <summary>
        /// REST client built from the server URL and JWT. InitProcess creates it before the version
        /// check; SignTemplatePaper and SignAccountingDocuments create their own.
        /// </summary>
        private WelteriaRestServices _webservices;
        /// <summary>
        /// Lock object for changeProgressbarValue, so the read of the current value and the report
        /// that follows happen as one step.
        /// </summary>
        private readonly object progressValueLock = new object();
        /// <summary>
        /// Set in InitProcess and null until then; any report made before InitProcess runs would
        /// throw.
        /// </summary>
        IProgress<int> progress = null;
        /// <summary>
        /// Timer increment restored after each signing step. It matches the designer's Step of 2,
        /// so a 300 ms tick moves the bar two points.
        /// </summary>
        private int _defaultProgressStep = 2;
        /// <summary>
        /// The order is required: the controls must exist before the progress callback touches
        /// them, and GetParameter must fill _parameterData before InitProcess reads it. InitProcess
        /// is async void, so the constructor returns at its first incomplete await; the sample
        /// signature before that await still runs inside the constructor.
        /// </summary>
        public Form1(X509Certificate2 x509, string[] args)
        {
            InitializeComponent();
            GetParameter(x509, args);
            InitProcess(x509);
        }

        #region function util

        private void GetParameter(X509Certificate2 x509, string[] args)
        {
            _parameterData = new ParameterData();
            if (args.Length == 0)
            {
            }
            else
            {
                // Any trailing slash is trimmed before the split, so "…/TOKEN,toKhai100,42/" gives
                // three parts and the last is "42".
                string[] values = args[0].TrimEnd('/').Split(',');
                if (values.Length == 0)
                {
                    return;
                }
                else
                {
                    // The scheme prefix from AppConfig is removed and the rest URL-decoded; the
                    // segment before the first '/' is the host. For "host:8080/TOKEN" the host is
                    // "host:8080", and the token is taken from segment [1] below.
                    string url = values[0]
                        .Replace(AppConfig.Instance.UrlSchemas + "://", "")
                        .DecodeUrl()
                        .Split('/')[0];
                    // Any host containing "localhost" gets plain http; every other host gets
                    // https. Both are given the /api/v1 suffix.
                    if (url.Contains("localhost"))
                    {
                        _parameterData.serverBaseUrl = "http://" + url + "/api/v1";
                    }
                    else
                    {
                        _parameterData.serverBaseUrl = "https://" + url + "/api/v1";
                    }
                    // Segment [1] after the host is taken as the whole JWT. The token uses '.'
                    // separators rather than '/', so it stays in one piece.
                    _parameterData.JWTToken = values[0].Replace(AppConfig.Instance.UrlSchemas + "://", "")
                        .DecodeUrl()
                        .Split('/')[1];

                    //compare taxc code with taxcode jwt token and userid 
                    //get token taxcode
                    string taxCodeCert = GetTokenTaxCode(x509.Subject);
                    string taxCode = string.Empty;
                    string identifyNumber = string.Empty;                    
                    // ReadJwtToken only parses the token to read its claims; no signature or
                    // expiry validation happens here.
                    JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                    JwtSecurityToken jwtSecurityToken = handler.ReadJwtToken(_parameterData.JWTToken);

                    // If both taxCode and signerTaxCode are present, the one that comes later in
                    // the claim list is kept.
                    foreach (Claim claim in jwtSecurityToken.Claims)
                    {
                        if (claim.Type == "taxCode" || claim.Type == "signerTaxCode")
                            taxCode = claim.Value;
                        if (claim.Type == "identifyNumber")
                            identifyNumber = claim.Value;
                    }
                    //if(The tax code on the certificate and the tax code obtained from the token are not the same and 
                    //the tax code on the certificate is not the same as the identification number), an alert will pop up and exit.
                    if (taxCodeCert.IsNullOrEmpty() || taxCode.IsNullOrEmpty() || (taxCodeCert != taxCode && taxCodeCert != identifyNumber))
                    {
                        DialogResult dialog = MessageBox.Show($"Mã số thuế không trùng khớp. Mã số thuế trên chữ ký số: {taxCodeCert}, mã số thuế hợp lệ: {taxCode}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        if (dialog == DialogResult.OK)
                        {
                            // Environment.Exit ends the process at once, so the window never opens
                            // with a mismatched certificate.
                            Environment.Exit(0);
                            return;
                        }
                    }                                  
                    // With only a host/token part, no action is set here; InitProcess then matches
                    // none of its action branches.
                    if (values.Length > 1)
                    {
                        string actionType = values[1];
                        if (actionType == "addDigitalSignature")
                        {
                            _parameterData.Action = "addDigitalSignature";
                        }
                        else if (actionType == "ticketsSignedBySeller")
                        {
                            _parameterData.Action = "ticketsSignedBySeller";
                            if (values.Length > 2)
                            {
                                // Slashes are removed before splitting on ';', so "12;13/" becomes
                                // the ticket ids ["12","13"].
                                _parameterData.TicketIds = values[2].Replace("/", "").Split(';').ToList();
                            }
                            else
                            {
                                DialogResult dialog = MessageBox.Show("Thiếu tham số hệ thống. Hãy xem lại", "Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                if (dialog == DialogResult.OK)
                                {
                                    // Application.Exit only asks the message loop to close, so
                                    // parsing returns normally and InitProcess still runs
                                    // afterwards.
                                    Application.Exit();
                                }
                            }
                        }
                        else if (actionType == "toKhai100")
                        {
                            _parameterData.Action = "toKhai100";
                            if (values.Length > 2)
                            {
                                // Only trailing slashes are trimmed here, while the ticket and
                                // invoice branches remove every '/'.
                                _parameterData.AgreementId = values[2].TrimEnd('/');
                            }
                            else
                            {
                                DialogResult dialog = MessageBox.Show("Thiếu tham số hệ thống. Hãy xem lại", "Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                if (dialog == DialogResult.OK)
                                {
                                    Application.Exit();
                                }
                            }
                        }
                        else if (actionType == "message300")
                        {
                            _parameterData.Action = "message300";
                            if (values.Length > 2)
                            {
                                _parameterData.AgreementId = values[2];
                            }
                            else
                            {
                                DialogResult dialog = MessageBox.Show("Thiếu tham số hệ thống. Hãy xem lại", "Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                if (dialog == DialogResult.OK)
                                {
                                    Application.Exit();
                                }
                            }
                        }
                        else if (actionType == "invoiceSignedByBuyer")
                        {
                            _parameterData.Action = "invoiceSignedByBuyer";
                            if (values.Length > 2)
                            {
                                _parameterData.InvoiceRefernceNumber = values[2];
                            }
                            else
                            {
                                DialogResult dialog = MessageBox.Show("Thiếu tham số hệ thống. Hãy xem lại", "Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                if (dialog == DialogResult.OK)
                                {
                                    Application.Exit();
                                }
                            }
                        }
                        else if (actionType == "signReport")
                        {
                            // This action takes no id from the argument; the report id comes from
                            // the token's reportId claim, and only the first such claim is used.
                            _parameterData.Action = "signReport";
                            //Get ReportId from jwttoken
                            
                            foreach (System.Security.Claims.Claim clm in jwtSecurityToken.Claims)
                            {
                                if (clm.Type == "reportId")
                                {
                                    _parameterData.reportId = clm.Value;
                                    break;
                                }
                            }
                        }
                        else if (actionType == "bangTongHop400")
                        {
                            _parameterData.Action = "bangTongHop400";
                            if (values.Length > 2)
                            {
                                // The id of the summary table that SignXmlBangTongHop400 downloads
                                // and uses as the signature id.
                                _parameterData.DataSummaryTableId = values[2].TrimEnd('/');
                            }
                            else
                            {
                                DialogResult dialog = MessageBox.Show("Thiếu tham số hệ thống. Hãy xem lại", "Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                if (dialog == DialogResult.OK)
                                {
                                    Application.Exit();
                                }
                            }
                        }
                        else if (actionType == "summaryInvoiceSignedBySeller")
                        {
                            _parameterData.Action = "summaryInvoiceSignedBySeller";
                            if (values.Length > 2)
                            {
                                // values[3], when present, is passed on as the summary mode;
                                // SignXmlSummaryInvoice signs each embedded invoice only when it
                                // equals "SIGN-INVOICE".
                                _parameterData.InvoiceIds = values[2].Replace("/", "").Split(';').ToList();
                                _parameterData.SummaryInvoiceSignInvoice = (values.Length > 3 && values[3] != null) ? values[3] : null;
                            }
                            else
                            {
                                DialogResult dialog = MessageBox.Show("Thiếu tham số hệ thống. Hãy xem lại", "Lỗi hệ thống", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                if (dialog == DialogResult.OK)
                                {
                                    Application.Exit();
                                }
                            }
                        }
                        else
                        {
                            // Any second part that is not a known action is taken as a client id,
                            // and the call is treated as a seller invoice signing with ids in the
                            // third part.
                            _parameterData.ClientId = values[1];
                            _parameterData.InvoiceId = values[2].Replace("/", "");
                            _parameterData.Action = "invoiceSignedBySeller";
                            _parameterData.InvoiceIds = values[2].Replace("/", "").Split(';').ToList();
                            // The fourth part chooses the document class and defaults to "HD". The
                            // values TemplatePaper and AccountingDocuments switch the action to
                            // the matching template or accounting-document flow below.
                            _parameterData.InvoiceClassify = (values.Length > 3 && values[3] != null) ? values[3] : "HD";
                            // GetLocalIPAddress throws when the host has no IPv4 address, so
                            // parsing fails for this branch on such a machine.
                            string ipAddress = GetLocalIPAddress();
                            if (_parameterData.InvoiceClassify == "TemplatePaper")
                            {
                                _parameterData.Action = "TemplatePaper";
                                _parameterData.TemplatePaperId = values[2].Replace("/", "");
                            }
                            else if (_parameterData.InvoiceClassify == "AccountingDocuments")
                            {
                                _parameterData.Action = "AccountingDocuments";
                                _parameterData.AccountingDocumentsId = values[2].Replace("/", "");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs the startup steps in order: token presence, progress wiring, the certificate
        /// test and the version check. It then starts the timer and calls the Sign* method for the
        /// parsed action. Template-paper and accounting-document actions skip the sample signature,
        /// the version check and the timer.
        /// </summary>
        private async void InitProcess(X509Certificate2 x509)
        {
            // The message box does not return from this method, so the steps below still run after
            // the user closes it.
            if (_parameterData.JWTToken.IsNullOrEmpty())
            {
                DialogResult dialog = MessageBox.Show("Phiên đăng nhập hết hạn", "Lỗi xác thực", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            // Progress<T> captures the synchronization context current when it is built, here the
            // form's UI thread, so the callback can touch controls even when Report is called
            // elsewhere. Reaching Maximum stops the timer, so the bar stays at 100.
            progress = new Progress<int>(value =>
            {
                progressBar1.Value = value;
                // Blocks the thread running the callback for 100 ms on each report before the
                // label is updated.
                System.Threading.Thread.Sleep(100);
                percentLabel.Text = string.Format("{0}% Completed", value);
                if (value >= progressBar1.Maximum)
                    timer1.Stop();
            });
            _x509 = x509;
            // Both the action and its id must be set. GetParameter sets them together in the
            // default branch, so the action name alone decides the route in practice.
            if (_parameterData.TemplatePaperId != null && _parameterData.Action == "TemplatePaper")
            {
                SignTemplatePaper();
            }
            else if (_parameterData.AccountingDocumentsId != null && _parameterData.Action == "AccountingDocuments")
            {
                SignAccountingDocuments();
            }
            else
            {

                //check invoice process
                try
                {
                    //invoice sample
                    RSA rsa = _x509.GetRSAPrivateKey();
                    // A fixed sample invoice whose DLHDon Id is "_1". It is signed with id "1" at
                    // the seller node only to prove the certificate's private key can produce a
                    // signature; the result is discarded.
                    string invoice = "<HDon><DLHDon Id='_1'><TTChung><PBan>2.0.0</PBan><THDon>Hóa đơn GTGT mẫu GT.CB.1.A4.01 GD</THDon><KHMSHDon>1</KHMSHDon><KHHDon>C24TGD</KHHDon><SHDon>00037485</SHDon><NLap>2024-03-22</NLap><DVTTe>VNĐ</DVTTe><TGia>1</TGia><HTTToan>Tiền mặt</HTTToan><MSTTCGP>0100000001</MSTTCGP><TTKhac><TTin><TTruong>Mã tra cứu</TTruong><KDLieu>string</KDLieu><DLieu>A5RN1CODWL5D</DLieu></TTin></TTKhac></TTChung><NDHDon><NBan><Ten>DOANH NGHIỆP MẪU</Ten><MST>0100000000-999</MST><DChi>Địa chỉ mẫu</DChi><SDThoai>0900000000</SDThoai><DCTDTu>seller@mail.example</DCTDTu><STKNHang>0000000000</STKNHang><TNHang>Ngân hàng mẫu</TNHang><Fax/><Website/></NBan><NMua><Ten/><MST/><DChi/><HVTNMHang>Test's</HVTNMHang><SDThoai/><STKNHang/><TNHang/><MKHang/><TTKhac/></NMua><DSHHDVu><HHDVu><TChat>1</TChat><STT>1</STT><THHDVu>Xăng RON 95-III</THHDVu><DVTinh>Lít</DVTinh><SLuong>12.74</SLuong><DGia>21400</DGia><TLCKhau>0.00</TLCKhau><STCKhau>0</STCKhau><ThTien>272727</ThTien><TSuat>10%</TSuat><TTKhac><TTin><TTruong>TThue</TTruong><KDLieu>string</KDLieu><DLieu>27273</DLieu></TTin></TTKhac></HHDVu></DSHHDVu><TToan><THTTLTSuat><LTSuat><TSuat>10%</TSuat><ThTien>272727</ThTien><TThue>27273</TThue></LTSuat></THTTLTSuat><TgTCThue>272727</TgTCThue><TTCKTMai>0</TTCKTMai><TgTThue>27273</TgTThue><TgTTTBSo>300000</TgTTTBSo><TgTTTBChu>Ba trăm nghìn đồng chẵn </TgTTTBChu><TTKhac><TTin><TTruong>TgTTTNTe</TTruong><KDLieu>string</KDLieu><DLieu>300000</DLieu></TTin></TTKhac></TToan></NDHDon></DLHDon><DSCKS><NBan></NBan></DSCKS></HDon>";
                    byte[] byteInvoiceData = System.Text.Encoding.UTF8.GetBytes(invoice);
                    // ExecuteSignNoProcess leaves progressBar1.Step alone, because the timer has
                    // not started yet.
                    byte[] signedXml = ExecuteSignNoProcess(byteInvoiceData, "1", "/HDon/DSCKS/NBan", rsa);
                }
                catch (Exception ex)
                {
                    DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    if (dialog == DialogResult.OK)
                    {
                        // A key that cannot sign ends the process before any server call is made.
                        Environment.Exit(0);
                        return;
                    }            
                }

                // The client must exist before CheckSignToolVersion, which calls it.
                _webservices = new WelteriaRestServices(_parameterData.serverBaseUrl, _parameterData.JWTToken);
                // Awaited so no signing starts until the version matches; on a mismatch or an
                // error that method ends the process.
                await CheckSignToolVersion();
                // Starts the 300 ms tick that adds Step to the bar; the Sign* methods add
                // milestone values on top.
                timer1.Start();                
                // Each Sign* method is async void and is not awaited, so InitProcess finishes once
                // the first await inside the chosen method yields.
                if (_parameterData.Action == "ticketsSignedBySeller")
                {
                    SignXmlTickets();
                }
                else if (_parameterData.Action == "invoiceSignedBySeller")
                {
                    SignXmlInvoices();
                }
                else if (_parameterData.Action == "addDigitalSignature")
                {
                    AddDigitalSignature();
                }
                else if (_parameterData.Action == "toKhai100")
                {
                    SignXmlToKhai100();
                }
                else if (_parameterData.Action == "message300")
                {
                    SignXmlToMessage300();
                }
                else if (_parameterData.Action == "invoiceSignedByBuyer")
                {
                    SignXmlInvoiceByBuyer();
                }
                else if (_parameterData.Action == "signReport")
                {
                    SignReport();
                }

                else if(_parameterData.Action == "bangTongHop400")
                {
                    SignXmlBangTongHop400();
                }
                else if (_parameterData.Action == "summaryInvoiceSignedBySeller")
                {
                    SignXmlSummaryInvoice();
                }
            }
        }

        /// <summary>
        /// Fetches the tool version from the server and compares it with AppConfig.SignToolVersion.
        /// Any failure, an empty configured version or a different value fills the bar and ends the
        /// process.
        /// </summary>
        private async Task CheckSignToolVersion()
        {
            // Enables TLS 1.0, 1.1 and 1.2 for the whole process through ServicePointManager
            // before the HTTPS call; every Sign* method sets the same flags again.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string version = "";
            try
            {
                // The short delay makes the method yield before the network call, so control
                // returns to the caller first.
                await Task.Delay(5);
                version = await _webservices.CheckSignToolVersionAsync();
            }
            catch (RestException ex)
            {
                // Fills the bar to 100 before the box; reaching Maximum stops the timer in the
                // progress callback.
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Environment.Exit(0);
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện kiểm tra phiên bản. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Environment.Exit(0);
                    return;
                }
            }

            // The comparison is exact string equality: "1.2" and "1.2.0" count as different and
            // end the process.
            if (AppConfig.Instance.SignToolVersion.IsNullOrEmpty() || AppConfig.Instance.SignToolVersion != version)
            {                
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show(string.Format($"Hiện đã có phiên bản Tool ký mới nhất. Vui lòng gỡ Tool ký cũ và tải Tool ký mới nhất từ hệ thống để ký hoá đơn điện tử. Xin cảm ơn!"), "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Environment.Exit(0);
                    return;
                }
            }
        }
        /// <summary>
        /// Downloads one XML per ticket id and signs each at /HDon/DSCKS/NBan with the ticket id as
        /// the signature id. It then uploads the list together with the certificate's CN and tax
        /// code.
        /// </summary>
        private async void SignXmlTickets()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            List<string> ticketsData = new List<string>();
            List<string> signedTicketsData = new List<string>();

            RSA rsa = _x509.GetRSAPrivateKey();
            string[] ticketIds = _parameterData.TicketIds.ToArray();
            try
            {
                await Task.Delay(5);
                // The rest of the method relies on ticketsData having the same order and at least
                // as many items as ticketIds, because ticketIds[i] labels ticketsData[i].
                ticketsData = await _webservices.DownloadTicketsXmlAsync(ticketIds);
                progress.Report(55);
                
            }
            catch (RestException ex)
            {

                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    // The return is needed because Application.Exit returns to its caller; without
                    // it, signing would start on the empty list.
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            
            try
            {
                // Reading index 0 throws on an empty download, and that lands in the catch below.
                Console.WriteLine(ticketsData[0]);
                for (int i = 0; i < ticketIds.Length; i++)
                {
                    byte[] byteInvoiceData = System.Text.Encoding.UTF8.GetBytes(ticketsData[i]);
                    // ExecuteSign sets Step to 0 for the duration of the call, so the timer does
                    // not advance while the key is in use.
                    byte[] signedXml = ExecuteSign(byteInvoiceData, ticketIds[i], "/HDon/DSCKS/NBan", rsa);
                    string stringSignedXml = System.Text.Encoding.UTF8.GetString(signedXml);
                    signedTicketsData.Add(stringSignedXml);
                    // The same milestone 78 is reported after every ticket, so the bar does not
                    // track how many of them are done.
                    progress.Report(78);
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }            
            try
            {
                bool isSuccess = true;
                // A count mismatch still uploads what was signed but ends with the error message
                // instead of the success one.
                if (signedTicketsData.Count != ticketIds.Length)
                {
                    isSuccess = false;
                }
                // signedBy is the CN from the certificate subject and taxCode the value after
                // "MST:"; see GetTokenPartyName and GetTokenTaxCode.
                string signedBy = GetTokenPartyName(_x509.Subject);
                string taxCode = GetTokenTaxCode(_x509.Subject);
                await _webservices.SendSignedTicketsXml(signedTicketsData, signedBy, taxCode);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show((isSuccess ? "Xác thực vé thành công" : "Xác thực lỗi"), "Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Downloads invoice XMLs for the parsed ids and document class and signs each at
        /// /HDon/DSCKS/NBan. The signature id is read from the XML itself rather than from the
        /// argument, and the batch is uploaded with the signer's CN and tax code.
        /// </summary>
        private async void SignXmlInvoices()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            List<string> invoiceData = new List<string>();
            List<string> signedInvoiceData = new List<string>();

            RSA rsa = _x509.GetRSAPrivateKey();
            string[] invoiceIds = _parameterData.InvoiceIds.ToArray();
            string InvoiceClassify = _parameterData.InvoiceClassify;
            try
            {
                await Task.Delay(5);
                // InvoiceClassify ("HD" by default) is passed on so the server can choose which
                // document type to return.
                invoiceData = await _webservices.DownloadInvoicesXmlAsync(invoiceIds, InvoiceClassify);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện lấy dữ liệu xml. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }

            //SignInvoiceXml

            try
            {
                //change key to invoice id
                Console.WriteLine(invoiceData[0]);
                for (int i = 0; i < invoiceIds.Length; i++)
                {
                    // Matches only single-quoted ids: <DLHDon Id='_123'> yields "123". A
                    // double-quoted Id attribute does not match and raises the error below.
                    Regex regex = new Regex(@"<DLHDon Id='_(\d+)'");
                    Match match = regex.Match(invoiceData[i]);

                    if (match.Success)
                    {
                        var invoiceId = match.Groups[1].Value;
                        byte[] byteInvoiceData = System.Text.Encoding.UTF8.GetBytes(invoiceData[i]);
                        // The id from the XML becomes the signature id, so the signature matches
                        // the DLHDon element whatever order the server returned.
                        byte[] signedXml = ExecuteSign(byteInvoiceData, invoiceId, "/HDon/DSCKS/NBan", rsa);
                        string stringSignedXml = System.Text.Encoding.UTF8.GetString(signedXml);
                        signedInvoiceData.Add(stringSignedXml);
                        progress.Report(78);
                    }
                    else
                    {
                        // Stops the whole batch at the first invoice without an id; the invoices
                        // signed before it are not uploaded, because the catch exits.
                        throw new Exception("Không thấy invoiceId trong XML hóa đơn");
                    }                    
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            try
            {
                bool isSuccess = true;
                // Only a short count can trip this, since any unsigned invoice already exited
                // through the catch above.
                if (signedInvoiceData.Count != invoiceIds.Length)
                {
                    isSuccess = false;
                }
                string signedBy = GetTokenPartyName(_x509.Subject);
                string taxCode = GetTokenTaxCode(_x509.Subject);
                await _webservices.SendSignedInvoicesXml(signedInvoiceData, signedBy, taxCode);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show((isSuccess ? "Xác thực hóa đơn thành công" : "Xác thực lỗi"), "Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện gửi hóa đơn lên hệ thống. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Signs summary-message XMLs, each a TDiep document. In SIGN-INVOICE mode every embedded
        /// invoice is first signed at its own seller node. Then the whole message is signed at
        /// /TDiep/CKSNNT with the id of its DLieu element, and the list is uploaded along with the
        /// mode value.
        /// </summary>
        private async void SignXmlSummaryInvoice()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            RSA rsa = _x509.GetRSAPrivateKey();
            string[] invoiceIds = _parameterData.InvoiceIds.ToArray();

            List<string> signedXmls = new List<string>();
            List<string> invoiceSummaryXmls = new List<string>();

            try
            {
                await Task.Delay(5);
                // The mode value from the fourth argument part is passed to the download as well,
                // so the server can shape the XML for that mode.
                invoiceSummaryXmls = await _webservices.DownloadSellerSigningSummaryInvoiceXmlAsync(invoiceIds, _parameterData.SummaryInvoiceSignInvoice);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện lấy dữ liệu xml. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }

            //SignInvoiceXml

            try
            {
                // The loop runs over the downloaded list rather than the requested ids, so the
                // number of signatures follows what the server returned.
                for (int index = 0; index < invoiceSummaryXmls.Count; index++)
                {
                    string invoiceSummaryXmlString = invoiceSummaryXmls[index];

                    //Sign all the invoices inside the summary first
                    byte[] invoiceSummaryXmlBeforeSignInvoice = System.Text.Encoding.UTF8.GetBytes(invoiceSummaryXmlString);

                    // Only the exact string "SIGN-INVOICE" turns on per-invoice signing; null or
                    // any other value signs just the outer message.
                    if (_parameterData.SummaryInvoiceSignInvoice == "SIGN-INVOICE")
                    {
                        //regex from <DLHDon Id='_ to minimaxchars the id
                        Regex regexInv = new Regex(@"<DLHDon Id='_(\d+)'");
                        // Finds every embedded invoice id; a message with invoices _7 and _8 is
                        // signed twice, once for each.
                        MatchCollection matchesInv = regexInv.Matches(invoiceSummaryXmlString);

                        foreach (Match matchInv in matchesInv)
                        {
                            if (matchInv.Success)
                            {
                                // Extract the captured group (inside the parentheses)
                                var invoiceId = matchInv.Groups[1].Value;
                                                               
                                //Alway put this in TDiep at /TDiep/DLieu/DSHDon/HDon/DLHDon/DSCKS/NBan
                                invoiceSummaryXmlBeforeSignInvoice = ExecuteSign(invoiceSummaryXmlBeforeSignInvoice, invoiceId, $"//HDon[DLHDon[@Id='_{invoiceId}']]/DSCKS/NBan", rsa);
                            }
                        }
                    }

                    // The invoice signatures must be in place before the outer signature; in
                    // SIGN-INVOICE mode the text is rebuilt from the signed bytes first.
                    invoiceSummaryXmlString = System.Text.Encoding.UTF8.GetString(invoiceSummaryXmlBeforeSignInvoice);
                    // Accepts single or double quotes: <DLieu Id="_45"> and <DLieu Id='_45'> both
                    // yield "45".
                    Regex regex = new Regex(@"<DLieu Id=['""]_(\d+)['""]");
                    Match match = regex.Match(invoiceSummaryXmlString);
                    if (match.Success)
                    {
                        // Extract the captured group (inside the parentheses)
                        var summaryInvoiceId = match.Groups[1].Value;

                        byte[] byteSummaryInvoiceXmlData = System.Text.Encoding.UTF8.GetBytes(invoiceSummaryXmlString);

                        //Always put this signature in /TDiep/CKSNNT regardless of SIGN-INVOICE or not
                        byte[] signedXml = ExecuteSign(byteSummaryInvoiceXmlData, summaryInvoiceId, "/TDiep/CKSNNT", rsa);
                        
                        string stringSignedXml = System.Text.Encoding.UTF8.GetString(signedXml);
                        signedXmls.Add(stringSignedXml);
                    }
                    else
                    {
                        // Leads to the catch below, which exits without uploading any of the
                        // messages already signed.
                        throw new Exception("Không thấy summaryInvoiceId trong XML");
                    }
                }
                // A single milestone after all messages, unlike the per-item 78 in the other batch
                // methods.
                progress.Report(88);
            }
            catch (Exception ex)
            {
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện ký xác thực thông điệp hóa đơn. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                // The return sits outside the if, so the upload never starts after a signing
                // error, whatever the dialog result.
                return;
            }

            try
            {
                string signedBy = GetTokenPartyName(_x509.Subject);
                string taxCode = GetTokenTaxCode(_x509.Subject);
                // The mode is sent again with the signed list, alongside the signer's CN and tax
                // code.
                await _webservices.SendSignedSummaryInvoiceXml(signedXmls, signedBy, taxCode, _parameterData.SummaryInvoiceSignInvoice);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show("Xác thực thông điệp thành công", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện gửi hóa đơn mtt lên server. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Single-invoice version: downloads raw bytes for InvoiceId and signs them at
        /// /HDon/DSCKS/NBan with that id as the signature id. The upload carries the CN but no tax
        /// code.
        /// </summary>
        private async void SignXmlInvoice()
        {
            byte[] signedXml = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            byte[] invoiceData = null;
            RSA rsa = _x509.GetRSAPrivateKey();
            try
            {
                await Task.Delay(5);
                invoiceData = await _webservices.DownloadInvoiceXmlAsync(_parameterData.InvoiceId);
                string invoiceText = System.Text.Encoding.UTF8.GetString(invoiceData);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            try
            {
                // The signature id comes from the argument here, not from the XML as in
                // SignXmlInvoices.
                signedXml = ExecuteSign(invoiceData, _parameterData.InvoiceId, "/HDon/DSCKS/NBan", rsa);
                progress.Report(78);
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            try
            {
                bool isSuccess = true;
                // A null signedXml turns the final message into the error text, although the
                // upload call above it still runs.
                if (signedXml == null)
                {
                    isSuccess = false;
                }
                string signedBy = GetTokenPartyName(_x509.Subject);
                await _webservices.SendSignedInvoiceXml(signedXml, _parameterData.InvoiceId, signedBy);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show((isSuccess ? "Xác thực hóa đơn thành công" : "Xác thực lỗi"), "Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Registers the certificate with the server: it sends the serial number, the issuer's CN
        /// and the validity window as "yyyy-MM-dd HH:mm:ss.fff" strings. No XML is signed.
        /// </summary>
        private async void AddDigitalSignature()
        {
            try
            {
                // The private key is read but not used for a signature in this flow.
                RSA rsa = _x509.GetRSAPrivateKey();
                // build
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var serialNumber = _x509.SerialNumber;
                string issuedBy = GetTokenPartyName(_x509.Issuer);
                // NotBefore and NotAfter are in local time, so the formatted strings carry this
                // machine's offset without marking it.
                var fromDate = _x509.NotBefore;
                var thruDate = _x509.NotAfter;
                RequestData requestData = new RequestData()
                {
                    IdValue = serialNumber,
                    IssuedBy = issuedBy,
                    FromDate = fromDate.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    ThruDate = thruDate.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                };
                progress.Report(45);
                await _webservices.SendDigitalSignature(requestData);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show(string.Format($"Thêm chữ ký số thành công"), "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} thêm chữ ký số. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Downloads the declaration XML for AgreementId, signs it at /TKhai/DSCKS/NNT with
        /// AgreementId as the signature id, and uploads it with the signer's CN and tax code.
        /// </summary>
        private async void SignXmlToKhai100()
        {
            byte[] signedXml = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            RSA rsa = _x509.GetRSAPrivateKey();
            byte[] agreementData = null;
            try
            {
                await Task.Delay(5);
                agreementData = await _webservices.DownloadAgreementXmlAsync(_parameterData.AgreementId);
                string agreementText = System.Text.Encoding.UTF8.GetString(agreementData);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                // The return is outside the if, so no step after a failed download runs, whatever
                // the dialog result.
                return;
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác thực tờ khai. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            try
            {
                // The declaration form puts the taxpayer's signature under /TKhai/DSCKS/NNT, not
                // under the invoice seller node.
                signedXml = ExecuteSign(agreementData, _parameterData.AgreementId, "/TKhai/DSCKS/NNT", rsa);
                progress.Report(88);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện ký xác thực tờ khai. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                string signedBy = GetTokenPartyName(_x509.Subject);
                string taxCode = GetTokenTaxCode(_x509.Subject);
                await _webservices.SendSignedAgreementXml(signedXml, _parameterData.AgreementId, signedBy, taxCode);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show("Xác thực tờ khai thành công", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện cập nhật trạng thái tờ khai. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Same flow as the declaration, for a summary table: it downloads by DataSummaryTableId,
        /// signs at /BTHDLieu/DSCKS/NNT with that id and uploads with CN and tax code.
        /// </summary>
        private async void SignXmlBangTongHop400()
        {
            byte[] signedXml = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            RSA rsa = _x509.GetRSAPrivateKey();
            byte[] dataSummaryTableData = null;
            try
            {
                await Task.Delay(5);
                dataSummaryTableData = await _webservices.DownloadDataSummaryTableXmlAsync(_parameterData.DataSummaryTableId);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện tải xml bảng tổng hợp. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            try
            {
                // The table id from the argument doubles as the signature id; GetParameter keeps
                // it as given, with only trailing slashes trimmed.
                signedXml = ExecuteSign(dataSummaryTableData, _parameterData.DataSummaryTableId, "/BTHDLieu/DSCKS/NNT", rsa);
                progress.Report(88);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện ký xác thực bảng tổng hợp. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                string signedBy = GetTokenPartyName(_x509.Subject);
                string taxCode = GetTokenTaxCode(_x509.Subject);
                await _webservices.SendSignedDataSummaryTableXml(signedXml, _parameterData.DataSummaryTableId, signedBy, taxCode);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show("Xác thực bảng tổng hợp thành công", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện cập nhật trạng thái tờ khai. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Downloads a notice XML for AgreementId, signs it at /TBao/DSCKS/NNT, and uploads it with
        /// the signer's CN only.
        /// </summary>
        private async void SignXmlToMessage300()
        {
            byte[] signedXml = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            byte[] agreementData = null;
            RSA rsa = _x509.GetRSAPrivateKey();
            try
            {
                await Task.Delay(5);
                agreementData = await _webservices.DownloadAgrtMessage300XmlAsync(_parameterData.AgreementId);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác thực tờ khai. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            try
            {
                // Reuses AgreementId as the signature id, as SignXmlToKhai100 does, though the
                // notice comes from a different download call.
                signedXml = ExecuteSign(agreementData, _parameterData.AgreementId, "/TBao/DSCKS/NNT", rsa);
                progress.Report(78);
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện ký xác thực thông báo. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }

            try
            {
                bool isSuccess = true;
                if (signedXml == null)
                {
                    isSuccess = false;
                }
                string signedBy = GetTokenPartyName(_x509.Subject);
                await _webservices.SendSignedAgreementMessage300Xml(signedXml, _parameterData.AgreementId, signedBy);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show((isSuccess ? "Xác thực thông báo thành công" : "Xảy ra lỗi xác thực thông báo"), "Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện cập nhật trạng thái tờ khai. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Buyer-side signing: fetches the invoice XML and its header by reference number, signs at
        /// the buyer node /HDon/DSCKS/NMua, and uploads by reference number and ClientId.
        /// </summary>
        private async void SignXmlInvoiceByBuyer()
        {
            byte[] signedXml = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            byte[] invoiceData = null;
            Dictionary<string, string> invoiceHeaderData = null;
            RSA rsa = _x509.GetRSAPrivateKey();
            try
            {
                await Task.Delay(5);
                invoiceData = await _webservices.DownloadInvoiceXmlByReference(_parameterData.InvoiceRefernceNumber);
                // The header is needed because the signature id must be the internal invoiceId,
                // which the reference number does not contain.
                invoiceHeaderData = await _webservices.GetInvoiceHeaderByReference(_parameterData.InvoiceRefernceNumber);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            try
            {
                // The indexer throws KeyNotFoundException when the header lacks "invoiceId"; the
                // catch below handles it.
                signedXml = ExecuteSign(invoiceData, invoiceHeaderData["invoiceId"], "/HDon/DSCKS/NMua", rsa);
                progress.Report(78);
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            try
            {
                bool isSuccess = true;
                if (signedXml == null)
                {
                    isSuccess = false;
                }
                string signedBy = GetTokenPartyName(_x509.Subject);
                // The upload passes ClientId, which GetParameter sets only in its default branch,
                // not in the invoiceSignedByBuyer branch.
                await _webservices.SendSignedInvoiceBuyerXml(signedXml, _parameterData.InvoiceRefernceNumber, _parameterData.ClientId);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show((isSuccess ? "Xác thực hóa đơn thành công" : "Xác thực lỗi"), "Thông báo", MessageBoxButtons.OK, isSuccess ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện xác nhận chữ ký. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                    return;
                }
            }
        }

        /// <summary>
        /// Signs report PDFs: downloads them with the JWT, signs them through ExecuteSignPDF and
        /// uploads the signed bytes, again keyed by the JWT.
        /// </summary>
        private async void SignReport()
        {
            byte[] signedPdf = null;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // dynamic, because the download result goes straight to SignPDF.SignWithThisCert
            // without being inspected here.
            dynamic invoiceReports = null;
            try
            {
                await Task.Delay(5);
                invoiceReports = await _webservices.DownloadInvoiceReportAsync(_parameterData.JWTToken);
                progress.Report(55);
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện tải tài liệu để ký biên bản. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            try
            {
                // The cast assumes signedData is a MemoryStream; any other type throws
                // InvalidCastException, which the catch below reports.
                signedPdf = ((MemoryStream)ExecuteSignPDF(invoiceReports, _x509)).ToArray();
                progress.Report(88);
            }
            catch (Exception ex)
            {
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện ký xác thực biên bản. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
                return;
            }
            try
            {
                await _webservices.SendSignedInvoiceReportPDF(signedPdf, _parameterData.JWTToken);
                progress.Report(100);
                DialogResult dialog = MessageBox.Show("Ký biên bản thành công", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (RestException ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"{ex.Message}", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                changeProgressbarValue(null, 100);
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện cập nhật trạng thái biên bản. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Signs the PDFs with the certificate and returns the "signedData" entry of the first
        /// result only; extra results are dropped. Step is 0 during the call so the timer holds the
        /// bar still.
        /// </summary>
        private dynamic ExecuteSignPDF(dynamic pdfs, X509Certificate2 cert)
        {
            progressBar1.Step = 0;
            ArrayList signedResults = SignPDF.SignWithThisCert(pdfs, cert);
            // Throws ArgumentOutOfRangeException when SignWithThisCert returns an empty list.
            Dictionary<string, dynamic> firstResult = (Dictionary<string, object>)signedResults[0];
            progressBar1.Step = _defaultProgressStep;
            return firstResult["signedData"];
        }

        /// <summary>
        /// Wraps SignInvoiceXml.ExecSignData, passing the signature id, target node path, key and
        /// certificate. Step is 0 during the call, so timer ticks add nothing while the signature
        /// is made; it goes back to 2 afterwards.
        /// </summary>
        private byte[] ExecuteSign(byte[] data, string signDataId, string nodePath, RSA rsa)
        {
            progressBar1.Step = 0;
            // When ExecSignData throws, the restore below is skipped and Step stays 0 until
            // another signing call resets it.
            byte[] signedData = SignInvoiceXml.ExecSignData(data, signDataId, nodePath, rsa, _x509);

            progressBar1.Step = _defaultProgressStep;
            return signedData;
        }
        /// <summary>
        /// Same signing call without touching Step; used for the startup test signature, before the
        /// timer runs.
        /// </summary>
        private byte[] ExecuteSignNoProcess(byte[] data, string signDataId, string nodePath, RSA rsa)
        {
            byte[] signedData = SignInvoiceXml.ExecSignData(data, signDataId, nodePath, rsa, _x509);
            return signedData;
        }

        /// <summary>
        /// Returns the text after "CN=" in the first comma-separated piece that contains it, or an
        /// empty string. Example: "CN=Company A, O=X" gives "Company A". Every "CN=" in the piece
        /// is removed, not only the first.
        /// </summary>
        private string GetTokenPartyName(string subJect)
        {
            string key = "CN=";
            string value = string.Empty;
            // Splitting on ',' also splits a CN that contains a comma, so only the text before
            // that comma is returned.
            foreach (var x in subJect.ConvertToList(','))
            {
                string strSplit = x.Trim();
                if (strSplit.Trim().Contains(key))
                {
                    value = strSplit.Replace(key, "");
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Returns the text after "MST:" in the first comma-separated piece that contains it, or an
        /// empty string. Example: "UID=MST:0101234567" gives "0101234567". GetParameter treats the
        /// empty result as a mismatch.
        /// </summary>
        private string GetTokenTaxCode(string subJect)
        {
            string key = "MST:";
            string value = string.Empty;
            foreach (var x in subJect.ConvertToList(','))
            {
                string strSplit = x.Trim();
                if (strSplit.Trim().Contains(key))
                {
                    // Substring starts right after the first "MST:" in the piece, so any prefix
                    // such as "UID=" is skipped.
                    value = strSplit.Substring(strSplit.IndexOf(key) + key.Length);
                    break;
                }
            }
            return value;
        }
        #endregion function util

        #region event
        /// <summary>
        /// Runs every 300 ms once InitProcess starts the timer. It adds Step only while Value &lt;
        /// Maximum - Step, so with Step 2 the bar climbs to 98 at most: 96 becomes 98, then 98 &lt;
        /// 98 fails. Only a report of 100 completes it.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            var increatement = progressBar1.Step;
            if (progressBar1.Value < progressBar1.Maximum - increatement)
            {
                changeProgressbarValue(increatement, null);
            }
        }
        /// <summary>
        /// Either adds increamentValue to the current value, or raises the bar to minValue when it
        /// is lower; calls with both set or both null do nothing. Example: (null, 100) at 40
        /// reports 100, and (2, null) at 40 reports 42.
        /// </summary>
        private void changeProgressbarValue(int? increamentValue, int? minValue)
        {
            lock (progressValueLock)
            {
                int currentValue = progressBar1.Value;
                // Once the bar is full no further report is made, so a late tick or error path
                // cannot go past Maximum.
                if (progressBar1.Value >= progressBar1.Maximum)
                {
                    return;
                }
                if (!increamentValue.HasValue && !minValue.HasValue)
                {
                    return;
                }
                if (!minValue.HasValue)
                {
                    // The tick checks Value < Maximum - Step before calling, so this sum never
                    // goes past Maximum.
                    progress.Report(currentValue + (increamentValue ?? 0));
                }
                else
                {
                    // Lowering is never done: (null, 50) at 70 reports nothing.
                    if (!increamentValue.HasValue && currentValue < (minValue ?? 0) && minValue.HasValue)
                    {
                        progress.Report(minValue ?? 1);
                    }
                }
            }

        }

        /// <summary>
        /// Returns the first IPv4 address that DNS lists for this machine's host name, and throws
        /// if there is none. It is sent with the template and accounting-document signatures.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        /// <summary>
        /// Template-paper flow, run without the version check or the timer. It fetches the template
        /// JSON and refuses if dataCheck reports that this template was already issued for the
        /// year. Otherwise it signs data.xml at CTu/DSCKS/TCTTNhap with TemplatePaperId as the id
        /// and sends it with the local IPv4 address.
        /// </summary>
        private async void SignTemplatePaper()
        {
            try
            {

                // This flow runs before InitProcess would build the client, so it builds its own.
                _webservices = new WelteriaRestServices(_parameterData.serverBaseUrl, _parameterData.JWTToken);
                JObject objectTemplatePaper = await _webservices.GetXmlTemplatePaper(_parameterData.TemplatePaperId, _parameterData.JWTToken);
                if (objectTemplatePaper != null)
                {
                    string message = (string)objectTemplatePaper["message"];
                    if (message == "success")
                    {
                        JObject data = (JObject)objectTemplatePaper["data"];
                        JObject dataCheck = (JObject)objectTemplatePaper["dataCheck"];
                        // A non-null dataCheck means the server reports a clash; its year, code
                        // and type fill the warning, and nothing is signed.
                        if(dataCheck != null)
                        {
                            // The casts throw when symbolYear is missing or not an integer; that
                            // ends in the outer catch and exits the process.
                            int symbolYear = (int)dataCheck["symbolYear"];
                            string symbolCode = (string)dataCheck["symbolCode"];
                            string symbolType = (string)dataCheck["symbolType"];
                            DialogResult dialog = MessageBox.Show(string.Format($"Năm " + symbolYear.ToString() + " đã phát hành mẫu số " + symbolCode + "/" + symbolYear.ToString() + "/" + symbolType +  ". Vui lòng kiểm tra lại! "), "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            if (dialog == DialogResult.OK)
                            {
                                Application.Exit();
                            }
                            return;
                        }
                        string xml = (string)data["xml"];
                        RSA rsa = _x509.GetRSAPrivateKey();
                        byte[] byteInvoiceData = System.Text.Encoding.UTF8.GetBytes(xml);
                        progressBar1.Step = 0;
                        // Uses SignTemplatePaperXml rather than SignInvoiceXml. Step is set to 0
                        // around the call as in ExecuteSign, though the timer was not started on
                        // this path.
                        byte[] signedXml = SignTemplatePaperXml.ExecSignData(byteInvoiceData, _parameterData.TemplatePaperId, "CTu/DSCKS/TCTTNhap", rsa, _x509);
                        progressBar1.Step = _defaultProgressStep;
                        string textXml = System.Text.Encoding.UTF8.GetString(signedXml);
                        // The upload's response is only written to the console and is not checked
                        // before the success message below.
                        JObject objectSign = await this._webservices.SignUSBServiceTemplatePaper(this._parameterData.TemplatePaperId, this._parameterData.JWTToken,GetLocalIPAddress(), textXml);
                        Console.WriteLine(objectSign);
                    }
                    DialogResult dialog1 = MessageBox.Show(string.Format($"Xác thực mẫu thành thành công"), "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (dialog1 == DialogResult.OK)
                    {
                        Environment.Exit(0);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện cập nhật trạng thái biên bản. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Environment.Exit(0);
                    return;
                }
            }
        }
        /// <summary>
        /// Accounting-document flow, built like SignTemplatePaper. It fetches the document JSON,
        /// signs data.xml using "CT" plus data.code as the signature id, and sends it with the
        /// local IPv4 address.
        /// </summary>
        private async void SignAccountingDocuments()
        {
            try
            {
                _webservices = new WelteriaRestServices(_parameterData.serverBaseUrl, _parameterData.JWTToken);
                JObject objectAccountingDocuments = await _webservices.GetXmlAccountingDocuments(_parameterData.AccountingDocumentsId, _parameterData.JWTToken);
                if (objectAccountingDocuments != null)
                {
                    string message = (string)objectAccountingDocuments["message"];
                    if (message == "success")
                    {
                        JObject data = (JObject)objectAccountingDocuments["data"];
                        string xml = (string)data["xml"];
                        // The signature id is built from this code: code "15" gives "CT15".
                        string code = (string)data["code"];
                        RSA rsa = _x509.GetRSAPrivateKey();
                        byte[] byteInvoiceData = System.Text.Encoding.UTF8.GetBytes(xml);
                        progressBar1.Step = 0;
                        // Signed with the same SignTemplatePaperXml routine as template papers,
                        // passing the path string exactly as written here.
                        byte[] signedXml = SignTemplatePaperXml.ExecSignData(byteInvoiceData, "CT" + code, "CTu /DSCKS/TCTTNhap", rsa, _x509);
                        progressBar1.Step = _defaultProgressStep;
                        string textXml = System.Text.Encoding.UTF8.GetString(signedXml);
                        JObject objectSign = await this._webservices.SignUSBServiceAccountingDocuments(this._parameterData.AccountingDocumentsId, this._parameterData.JWTToken, GetLocalIPAddress(), textXml);
                        Console.WriteLine(objectSign);
                    }
                    DialogResult dialog1 = MessageBox.Show(string.Format($"Xác thực mẫu thành thành công"), "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (dialog1 == DialogResult.OK)
                    {
                        // Environment.Exit ends the process at once, without waiting for the
                        // message loop.
                        Environment.Exit(0);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DialogResult dialog = MessageBox.Show($"Xảy ra lỗi: {ex.Message} khi thực hiện cập nhật trạng thái biên bản. Hãy thử lại sau", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                if (dialog == DialogResult.OK)
                {
                    Environment.Exit(0);
                    return;
                }
            }
        }
        #endregion event
    }
}
