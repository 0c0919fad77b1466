using System.Configuration;

namespace EInvoiceTools.Common
{
    /// <summary>
    /// The appSettings of App.config.
    /// </summary>
    public class AppConfig
    {
        public static AppConfig Instance { get; } = new AppConfig();

        /// <summary>
        /// The URL scheme the portal launches the tool with.
        /// </summary>
        public string UrlSchemas => ConfigurationManager.AppSettings["UrlSchemas"];

        /// <summary>
        /// Must equal the version the portal reports.
        /// </summary>
        public string SignToolVersion => ConfigurationManager.AppSettings["SignToolVersion"];

        /// <summary>
        /// The image services that draw the visible PDF signatures.
        /// </summary>
        public string ReportSignImageUrl => ConfigurationManager.AppSettings["ReportSignImageUrl"];
        public string FileSignImageUrl => ConfigurationManager.AppSettings["FileSignImageUrl"];
    }
}
