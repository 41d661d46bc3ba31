/*
 * Runs the program as a separate mono process against a Python print-queue server and checks three
 * things: the server's output, the program's console and the PDF that CUPS-PDF writes into ~/PDF.
 * Run puts each job in a per-printer folder under a random temp folder and starts the server. It
 * waits for the server's first line before starting the program, then kills the server and reads
 * the rest of its output. PrintedPages reads the printed text back and compares it with Pages, the
 * text TwoPagePdf builds the input from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Altelor.PrintHelper.Tests
{
    /// <summary>
    /// Runs the program as its users do, against the print queue stand-in on the configured port
    /// </summary>
    public class ProgramTests
    {
        private static readonly string OutputFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string PdfFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
        private static readonly string[] Pages = { "Hello from page one", "Second page words here" };

        [Fact]
        public void PrintsOfficeJobsAndReportsThemPostedOrFailed()
        {
            // Files already in ~/PDF are listed first, so only output from this run is read back.
            var before = Directory.CreateDirectory(PdfFolder).GetFiles().Select(f => f.FullName).ToArray();
            // The asserts expect both Office jobs to be reported, the three-byte one with a
            // different status, and the Warehouse job never to be mentioned.
            var (server, _) = Run("printhelper", ("Office", TwoPagePdf()), ("Office", new byte[] { 1, 2, 3 }), ("Warehouse", TwoPagePdf()));

            Assert.Contains("job 1 on Office: status 3", server);
            Assert.Contains("job 2 on Office: status 4", server);
            Assert.DoesNotContain("Warehouse", server);
            Assert.Equal(Pages, PrintedPages(before));
        }

        [Fact]
        public void RefusedCredentialsAreLoggedAsAnError()
        {
            // A wrong password should end in a logged uncaught exception, not in the empty-queue
            // message, and no PUT should reach the server.
            var (server, console) = Run("another password", ("Office", TwoPagePdf()));

            Assert.Contains("Uncaught exception", console);
            Assert.DoesNotContain("Nothing to print.", console);
            Assert.DoesNotContain("PUT", server);
        }

        [Fact]
        public void ConfigureNLogRoutesTraceToTheLogWithoutAddingTargetsTwice()
        {
            // A fresh GUID keeps the assert from matching text logged by earlier runs.
            var line = Guid.NewGuid().ToString();
            NLogHelper.ConfigureNLog();
            Trace.WriteLine(line);
            // The second call checks that reconfiguring does not add the targets again.
            NLogHelper.ConfigureNLog();
            LogManager.Flush();

            Assert.Equal(2, LogManager.Configuration.AllTargets.Count);
            // FileShare.ReadWrite lets this read open the file while the logger still has it open
            // for writing.
            using (var log = new FileStream(Path.Combine(OutputFolder, "Altelor.PrintHelper.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Assert.Contains(line, new StreamReader(log).ReadToEnd());
            }
        }

        // Queues the jobs on the stand-in server, runs the program, and returns the server's output and the program's console
        private static (string server, string console) Run(string password, params (string printer, byte[] data)[] jobs)
        {
            var jobsFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            for (var i = 0; i < jobs.Length; i++)
            {
                // Jobs go to jobsFolder/printer/i.pdf, and the index keeps two jobs for the same
                // printer apart.
                File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(jobsFolder, jobs[i].printer)).FullName, $"{i}.pdf"), jobs[i].data);
            }

            var server = Start("python3", $"print_queue_server.py \"{jobsFolder}\" --password \"{password}\"");
            string console;
            try
            {
                // Blocking on this line keeps the program from starting before the server listens.
                server.StandardOutput.ReadLine(); // "Serving ..." once it listens
                // ReadToEnd returns only when the program closes its output, which normally means
                // it has exited.
                console = Start("mono", "Altelor.PrintHelper.exe").StandardOutput.ReadToEnd();
            }
            finally
            {
                server.Kill();
            }

            // After Kill, ReadToEnd returns whatever the server wrote before it stopped.
            return (server.StandardOutput.ReadToEnd(), console);
        }

        private static Process Start(string fileName, string arguments) => Process.Start(
            new ProcessStartInfo(fileName, arguments) { WorkingDirectory = OutputFolder, UseShellExecute = false, RedirectStandardOutput = true });

        private static byte[] TwoPagePdf()
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var text in Pages)
            {
                // Text is placed 72 points from the left and 700 points up from the bottom, one
                // line per page.
                builder.AddPage(PageSize.A4).AddText(text, 24, new PdfPoint(72, 700), font);
            }

            return builder.Build();
        }

        // Waits for CUPS-PDF to write the printed job into ~/PDF, and returns the words of each of its pages
        private static string[] PrintedPages(string[] before)
        {
            // Polls up to 60 times, a second apart, and returns null if no new file parses, which
            // fails the Equal assert.
            for (var seconds = 0; seconds < 60; seconds++)
            {
                foreach (var file in Directory.GetFiles(PdfFolder).Except(before))
                {
                    try
                    {
                        using (var pdf = PdfDocument.Open(file))
                        {
                            // Ordering words by their left edge and joining them with spaces
                            // rebuilds each page's single line.
                            return pdf.GetPages().Select(page => string.Join(" ", page.GetWords().OrderBy(word => word.BoundingBox.Left).Select(word => word.Text))).ToArray();
                        }
                    }
                    catch (Exception)
                    {
                        // Still being written
                    }
                }

                Thread.Sleep(1000);
            }

            return null;
        }
    }
}
