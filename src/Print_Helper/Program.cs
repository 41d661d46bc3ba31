/*
 * Runs one pass of a print agent. It stops if another copy is already running, reads the endpoint,
 * credentials and optional printer filter from app settings, downloads the queued PDF jobs, prints
 * each one and reports each job's result back to the server. ReadSettings fills static fields that
 * both HTTP methods read, so it has to run before RunAsync. A printing error marks only that job
 * Failed and the loop goes on, while any other exception leaves RunAsync and is logged in Main.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using DevExpress.Pdf;
using DevExpress.XtraPdfViewer;
using NLog;
using Newtonsoft.Json;

namespace Altelor.PrintHelper
{
    /// <summary>
    /// Print job transaction status values used by the print queue endpoint
    /// </summary>
    internal enum PrintJobTransactionStatus
    {
        /// <summary>
        /// These numbers are sent as the PUT body by UpdateQueueItemStatus after a cast to int.
        /// </summary>
        Posted = 3,
        Failed = 4
    }

    internal static class Program
    {
        private static string endpoint;
        private static string username;
        private static string password;
        /// <summary>
        /// Stays null when PrinterNames is missing or empty, and then no printer filter is added to
        /// the job query.
        /// </summary>
        private static string[] printerNames;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            NLogHelper.ConfigureNLog();
            Logger.Info("Starting Altelor Print Helper...");

            // The running process matches too, so a count of 1 means it is alone; any process
            // whose name merely contains the text also counts.
            var processCount = Process.GetProcesses().Count(p => p.ProcessName.Contains("Altelor.PrintHelper"));
            if (processCount > 1)
            {
                Logger.Warn("Instance of Altelor Print Helper is already running. Terminating.");
                return;
            }

            // C# allows calling the local function before its declaration; it has to run here
            // because the HTTP calls read the fields it sets.
            ReadSettings();

            void ReadSettings()
            {
                endpoint = ConfigurationManager.AppSettings["Endpoint"];
                username = ConfigurationManager.AppSettings["Username"];
                password = ConfigurationManager.AppSettings["Password"];

                var pns = ConfigurationManager.AppSettings["PrinterNames"];
                if (!string.IsNullOrEmpty(pns))
                {
                    // Empty entries are kept: "A;B" gives two names and "A;B;" gives three, the
                    // last one empty.
                    printerNames = pns.Split(';');
                }

                if (endpoint.Contains("localhost") || endpoint.Contains("127.0.0.1"))
                {
                    Logger.Info("Calling local endpoint, ignoring TLS");
                    ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                        sslPolicyErrors == SslPolicyErrors.None
                        || (sender is HttpWebRequest request && request.RequestUri.IsLoopback);
                }
            }

            try
            {
                Logger.Info("Executing RunAsync()...");
                // GetResult blocks the STA thread until the run ends and rethrows the original
                // exception instead of an AggregateException.
                RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Uncaught exception");
            }

            Logger.Info("Altelor Print Helper execution completed.");
        }

        public static async Task RunAsync()
        {
            var results = await GetQueuedItems().ConfigureAwait(false);
            if (results == null || results.Count == 0)
            {
                Logger.Info("Nothing to print.");
                return;
            }

            // Jobs are handled one after another, in the order the server returns them.
            foreach (var (id, printData, printerName) in results)
            {
                // The flag keeps the Posted update outside the try, so an exception from that call
                // is not caught here and does not trigger a second update to Failed.
                var success = true;
                try
                {
                    Logger.Info($"Printing queue item {id} to {printerName}...");
                    PrintPdf(printData, printerName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Printing failed");
                    Logger.Info($"Updating status of queue item {id} to 'Failed'");

                    // Failure, update status
                    await UpdateQueueItemStatus(id, (int)PrintJobTransactionStatus.Failed).ConfigureAwait(false);

                    success = false;
                }

                if (success)
                {
                    Logger.Info($"Updating status of queue item {id} to 'Posted'");

                    // Success, update status
                    await UpdateQueueItemStatus(id, (int)PrintJobTransactionStatus.Posted).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Call the print queue endpoint to retrieve a list of items to print
        /// </summary>
        /// <returns>
        /// Returns a list of tuples containing transaction id, PDF to print and printer name
        /// </returns>
        private static async Task<List<(int id, byte[] printData, string printerName)>> GetQueuedItems()
        {
            // Lets the server send the job list compressed with gzip or deflate.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            // Relative URIs are resolved against this base, so its path needs a trailing slash: a
            // base ending in "/api/" keeps "api", but one ending in "/api" loses it.
            var uri = new Uri(endpoint);

            using (var httpClient = new HttpClient(handler) { BaseAddress = uri })
            {
                // The response holds the PDF bytes of every queued job, so it gets far longer than
                // the 15 seconds allowed for a status update.
                httpClient.Timeout = TimeSpan.FromMinutes(5);

                // Add basic auth with configured credentials
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password)));

                var relativeUri = "internal/print-jobs";
                // Adds one printerName parameter per name; for names "A B" and "C" the query
                // becomes "?printerName=A+B&printerName=C&".
                if (printerNames != null && printerNames.Any())
                {
                    relativeUri += "?";
                    foreach (var pn in printerNames)
                    {
                        relativeUri += $"printerName={WebUtility.UrlEncode(pn)}&";
                    }
                }
                // Strips the trailing '&' left by the loop; without a printer filter there is
                // nothing to strip.
                relativeUri = relativeUri.Trim('&');

                // Download queued print jobs
                var response = await httpClient.GetAsync(new Uri(httpClient.BaseAddress, relativeUri)).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which ends RunAsync and is
                // logged in Main.
                response.EnsureSuccessStatusCode();
                if (response.IsSuccessStatusCode)
                {
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var sr = new StreamReader(stream))
                    using (var jsonTextReader = new JsonTextReader(sr))
                    {
                        var serializer = new JsonSerializer();
                        // Tuple element names don't exist at runtime, so Json.NET fills each tuple
                        // from its Item1, Item2 and Item3 properties, reading the byte array from
                        // a base64 string.
                        return serializer.Deserialize<List<(int id, byte[] printData, string printerName)>>(jsonTextReader);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Print the specified PDF data using the DevExpress PDF viewer to the specified printer
        /// </summary>
        /// <param name="printData">Data to print</param>
        /// <param name="printerName">Name of printer to print to</param>
        private static void PrintPdf(byte[] printData, string printerName)
        {
            using (var pdfViewer = new PdfViewer())
            {
                // The PDF is loaded straight from the downloaded bytes, so nothing is written to
                // disk.
                pdfViewer.LoadDocument(new MemoryStream(printData));
                var settings = new PdfPrinterSettings(new System.Drawing.Printing.PrinterSettings { PrinterName = printerName })
                {
                    EnableLegacyPrinting = true
                };
                // Hides the print progress dialog so printing needs no user input.
                pdfViewer.ShowPrintStatusDialog = false;
                pdfViewer.Print(settings);
            }
        }

        /// <summary>
        /// Update queue item status
        /// </summary>
        /// <param name="id">Queue item id</param>
        /// <param name="transactionStatus">New transaction status (use PrintJobTransactionStatus enum)</param>
        /// <returns>Awaitable task</returns>
        private static async Task UpdateQueueItemStatus(int id, int transactionStatus)
        {
            var uri = new Uri(endpoint);

            using (var httpClient = new HttpClient { BaseAddress = uri })
            {
                // When the timeout runs out, the call throws, which ends the remaining loop in
                // RunAsync.
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                // Add basic auth with configured credentials
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password)));

                // The body is the bare status number, for example "4" for Failed.
                var content = new StringContent(Convert.ToString(transactionStatus),
                    Encoding.UTF8, "application/json");

                // For id 12 this sends a PUT to "internal/print-jobs/12", resolved against the
                // configured endpoint.
                await httpClient.PutAsync(new Uri(httpClient.BaseAddress, $"internal/print-jobs/{id}"), content).ConfigureAwait(false);
            }
        }
    }
}
