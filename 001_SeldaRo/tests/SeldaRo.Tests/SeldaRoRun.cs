/*
 * Base class for end-to-end tests that call the program's Main in a fresh working folder, capture
 * its console output and collect the PDFs its print jobs produce. The constructor points both
 * printer settings at the SeldaRo queue through the program's own set command. Run and RunPrinting
 * then execute further commands the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldaRo.Tests
{
    /// <summary>
    /// Runs the program's own start in a temporary working folder, printing to the printer
    /// stand-in's queue SeldaRo, whose PDFs land in PdfFolder.
    /// </summary>
    public abstract class SeldaRoRun : IDisposable
    {
        /// <summary>
        /// The folder where the SeldaRo queue's PDFs appear; RunPrinting compares its contents
        /// before and after a command.
        /// </summary>
        public const string PdfFolder = "/var/spool/cups-pdf/SeldaRo";
        /// <summary>
        /// Saved so that Dispose can restore the working directory, which the constructor changes
        /// for the whole process.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "seldaro-" + Guid.NewGuid().ToString("N"));

        protected SeldaRoRun()
        {
            Directory.CreateDirectory(folder);
            // The working directory and the Console writers are shared by the whole process, which
            // is why test parallelization is disabled for this assembly.
            Environment.CurrentDirectory = folder;
            Assert.Equal(0, Run("set", "printerName", "SeldaRo").code);
            Assert.Equal(0, Run("set", "ticketPrinterName", "SeldaRo").code);
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// An HTTP prefix on a free loopback port, for the stand-ins hosted in-process.
        /// </summary>
        protected static string FreePrefix()
        {
            // Port 0 lets the system pick a free port; stopping the listener releases it so the
            // caller can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Each access opens a new DbManager on this run's database file.
        /// </summary>
        protected DbManager Db => new DbManager(Path.Combine(folder, "AppData", "seldaro.db"));

        protected static (int code, string output, string error) Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                // Invokes the program's entry point by reflection, with the arguments wrapped as
                // its single string[] parameter.
                var code = (int) typeof(DbManager).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString(), error.ToString());
            }
            finally
            {
                // Restored in finally so that a run which throws does not leave the console
                // redirected.
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        /// <summary>
        /// Runs the command and gives the text of each PDF it printed, waiting (bounded) for the
        /// printer stand-in to write them all.
        /// </summary>
        protected static string[] RunPrinting(int expectedPrintouts, params string[] args)
        {
            var before = Directory.GetFiles(PdfFolder);
            Assert.Equal(0, Run(args).code);
            string[] added = new string[0];
            // Polls up to 300 times at 100 ms, about 30 s, until enough new PDFs exist and lpstat
            // shows no pending job on the queue. With 0 expected, the count check passes at once,
            // so only the empty queue is waited for, then 2 s more so that a late PDF would still
            // be counted.
            for (int i = 0; i < 300; i++)
            {
                added = Directory.GetFiles(PdfFolder).Except(before).ToArray();
                if (added.Length >= expectedPrintouts && Shell("lpstat", "-o SeldaRo").Trim() == "")
                    break;
                Thread.Sleep(100);
            }
            Thread.Sleep(expectedPrintouts == 0 ? 2000 : 0);
            // Sorted by write time, then by name, so the printouts come in print order.
            added = Directory.GetFiles(PdfFolder).Except(before).OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).ToArray();
            Assert.Equal(expectedPrintouts, added.Length);
            // pdftotext with -raw writes each file's text to standard output, named by "-".
            return added.Select(f => Shell("pdftotext", $"-raw \"{f}\" -")).ToArray();
        }

        private static string Shell(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit is called.
                var text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text;
            }
        }
    }
}
