// Stand-in for the e-invoice portal's REST API and its generate-image service, which can't be had
// here. It answers the requests that WelteriaRestServices and SignPDF make, and no others:
// downloads come from the documents in data/ beside it, found by the id in the request; uploads
// are stored as received, one file each, in the output folder, and answered 200.
// Usage: mono PortalStub.exe <port> <output folder> <sign tool version>
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PortalStub
{
    class Program
    {
        static string _dataFolder;
        static string _outputFolder;
        static string _version;
        static string _baseUrl;
        static int _uploads;

        static void Main(string[] args)
        {
            _baseUrl = "http://localhost:" + args[0] + "/api/v1";
            _outputFolder = Directory.CreateDirectory(args[1]).FullName;
            _version = args[2];
            _dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("portal stand-in listening on " + _baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (FileNotFoundException ex)
                {
                    Send(context.Response, 404, JsonConvert.SerializeObject(new { message = "Không tìm thấy " + Path.GetFileName(ex.FileName) }));
                }
                catch (Exception ex)
                {
                    Send(context.Response, 500, JsonConvert.SerializeObject(new { message = ex.Message }));
                }
            }
        }

        static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.Replace("/api/v1", "");
            string route = request.HttpMethod + " " + path;
            var query = request.QueryString;
            Console.WriteLine(route + request.Url.Query);

            if (route == "GET /misc/get-sign-tool-version")
            {
                Send(response, 200, JsonConvert.SerializeObject(new { data = _version }));
                return;
            }
            if (route == "GET /misc/generate-image")
            {
                SendImage(response, query["data"], int.Parse(query["width"]), int.Parse(query["height"]));
                return;
            }
            if (TokenExpired(request.Headers["Authorization"]))
            {
                Send(response, 401, JsonConvert.SerializeObject(new { message = "Token expired" }));
                return;
            }

            Match match;
            if (route == "GET /ticket/draft/download-seller-signing")
            {
                SendXmlList(response, query.GetValues("ticketDraftItemIds"), "ticket");
            }
            else if (route == "POST /invoice/download/multiple-invoices-seller-signing")
            {
                SendXmlList(response, ReadJson(request)["invoiceIds"].ToObject<string[]>(), "invoice");
            }
            else if (route == "POST /invoice/download-seller-signing-summary-invoice")
            {
                SendXmlList(response, ReadJson(request)["invoiceIds"].ToObject<string[]>(), "tdiep");
            }
            else if ((match = Regex.Match(route, "^GET /sign-tool/get-registration-xml/(.+)$")).Success)
            {
                SendFile(response, "tokhai_" + match.Groups[1].Value + ".xml");
            }
            else if (route == "GET /err-annouce/download-seller-signing")
            {
                SendFile(response, "tbao_" + query["errAnnouceId"] + ".xml");
            }
            else if ((match = Regex.Match(route, "^GET /sign-tool/get-data-summary-table-xml/(.+)$")).Success)
            {
                SendFile(response, "bthdlieu_" + match.Groups[1].Value + ".xml");
            }
            else if ((match = Regex.Match(route, "^GET /welteria-entry/invoices/(.+)/xml$")).Success)
            {
                SendFile(response, "buyer_" + match.Groups[1].Value + ".xml");
            }
            else if ((match = Regex.Match(route, "^GET /welteria-entry/invoices/(.+)/header-info$")).Success)
            {
                SendFile(response, "buyer_" + match.Groups[1].Value + ".json");
            }
            else if ((match = Regex.Match(route, "^GET /sign-tool/get-sign-report/(.+)$")).Success)
            {
                string reportId = (string)ReadClaims(match.Groups[1].Value)["reportId"];
                var report = JObject.Parse(ReadData("report_" + reportId + ".json"));
                report["url"] = _baseUrl + "/report-files/" + reportId;
                Send(response, 200, new JObject { ["data"] = new JArray(report) }.ToString());
            }
            else if ((match = Regex.Match(route, "^GET /report-files/(.+)$")).Success)
            {
                SendFile(response, "report_" + match.Groups[1].Value + ".pdf");
            }
            else if (route == "GET /templatePaper/findbyId")
            {
                SendFile(response, "templatepaper_" + query["templatePaperId"] + ".json");
            }
            else if (route == "GET /accounting-documents/findById")
            {
                SendFile(response, "accounting_" + query["accounting_documentsId"] + ".json");
            }
            else if (request.HttpMethod != "GET" && Regex.IsMatch(path, "^/(sign-tool/(digital-signatures|complete-signing-(agreement|data-summary-table|report)/.+)|ticket/draft/complete-seller-signing|invoice/complete-seller-signing(-summary-invoice)?|err-annouce/complete-seller-signing|welteria-entry/invoices/.+/complete-signing-buyer|templatePaper/signUsb|accounting-documents/signUsb)$"))
            {
                Store(request, path);
                Send(response, 200, JsonConvert.SerializeObject(new { message = "success" }));
            }
            else
            {
                Send(response, 404, JsonConvert.SerializeObject(new { message = "Không có " + route }));
            }
        }

        static bool TokenExpired(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer "))
            {
                return false;
            }
            var exp = ReadClaims(authorization.Substring(7))["exp"];
            return exp != null && DateTimeOffset.FromUnixTimeSeconds((long)exp) < DateTimeOffset.UtcNow;
        }

        static JObject ReadClaims(string jwt)
        {
            string payload = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
        }

        static JObject ReadJson(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        static string ReadData(string name)
        {
            return File.ReadAllText(Path.Combine(_dataFolder, name), Encoding.UTF8);
        }

        static void SendXmlList(HttpListenerResponse response, string[] ids, string kind)
        {
            var xmls = ids.Select(id => ReadData(kind + "_" + id + ".xml")).ToList();
            Send(response, 200, JsonConvert.SerializeObject(new { data = xmls }));
        }

        static void SendFile(HttpListenerResponse response, string name)
        {
            Send(response, 200, File.ReadAllBytes(Path.Combine(_dataFolder, name)));
        }

        static void SendImage(HttpListenerResponse response, string text, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 8))
            using (var png = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text.Replace("\r\n", "\n"), font, Brushes.Red, new RectangleF(0, 0, width, height));
                bitmap.Save(png, ImageFormat.Png);
                response.ContentType = "image/png";
                Send(response, 200, png.ToArray());
            }
        }

        static void Store(HttpListenerRequest request, string path)
        {
            int number = System.Threading.Interlocked.Increment(ref _uploads);
            string name = string.Format("{0:D3}-{1}{2}", number, request.HttpMethod, path.Replace('/', '_'));
            using (var file = File.Create(Path.Combine(_outputFolder, name)))
            {
                request.InputStream.CopyTo(file);
            }
        }

        static void Send(HttpListenerResponse response, int status, string json)
        {
            response.ContentType = "application/json";
            Send(response, status, Encoding.UTF8.GetBytes(json));
        }

        static void Send(HttpListenerResponse response, int status, byte[] body)
        {
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
