/*
 * End-to-end tests for both taxtest versions: each test runs taxtest.exe under Mono in its own
 * temporary copy of example/, with every request going to the server on port 8802. Each test then
 * checks what the program printed, DavBlag.log, or the row it wrote into POD_DB.dbf. One server
 * process, started after the certificate script by the class fixture, serves all tests of the
 * class, so whatever it keeps in memory between requests carries over from test to test. A row is
 * read only after its Run has exited.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SocialExplorer.IO.FastDBF;
using Xunit;

namespace Tests
{
    // Runs the real taxtest.exe of each version under Mono in a copy of example/, with the
    // stand-in FURS and EOR service on loopback and the test certificate in the store.
    public class Jobs : IClassFixture<Jobs.Server>
    {
        /// <summary>
        /// Computed once, and every path to version folders, stubs and example/ is built from it.
        /// </summary>
        static readonly string Root = FindRoot();

        // Stops the server once all tests have run, so the next run starts its own.
        public class Server : IDisposable
        {
            readonly Process process = StartServer();

            public void Dispose()
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Walks up one parent at a time until a directory holds taxtest.slnx; if the file system
        /// root is reached first, GetDirectoryName gives null and Path.Combine throws.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "taxtest.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        static Process StartServer()
        {
            // The script runs to completion before the server is started.
            Process.Start("bash", Path.Combine(Root, "stubs/make-cert.sh")).WaitForExit();
            Process server = Process.Start(new ProcessStartInfo("mono", Path.Combine(Root, "stubs/Servers/bin/Debug/net48/Servers.exe") + " 8802") { UseShellExecute = false });
            // Polls by connecting every 100 ms, at most 100 times (about 10 seconds); if the port
            // never opens, the process is returned anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new System.Net.Sockets.TcpClient("127.0.0.1", 8802).Close();
                    break;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            return server;
        }

        string dir;

        /// <summary>
        /// xUnit builds a new Jobs for each test, so every test starts from an unmodified copy of
        /// the top-level files of example/, in a directory named by a new GUID.
        /// </summary>
        public Jobs()
        {
            dir = Path.Combine(Path.GetTempPath(), "taxtest-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "example")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
        }

        string Run(string version, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Root, version + "_taxtest/bin/Debug/net48/taxtest.exe") + " " + args)
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // The proxy variable and FURS_URL both point at the fixture's port, not the server's
            // default of 8801.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:8802";
            info.EnvironmentVariables["FURS_URL"] = "http://127.0.0.1:8802/";
            Process process = Process.Start(info);
            // Eight characters go to standard input, which is then closed, so a console read gets
            // them and then end of input instead of waiting.
            process.StandardInput.Write("xxxxxxxx");
            process.StandardInput.Close();
            // Output is read to the end before WaitForExit, because a full pipe would otherwise
            // leave both processes waiting; only standard output is returned.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Scans POD_DB.dbf with one reused record for the first row whose column 0 trims to key,
        /// and returns its first 18 columns trimmed; it returns null when no row matches.
        /// </summary>
        string[] Row(string key)
        {
            DbfFile file = new DbfFile(Encoding.GetEncoding(1252));
            file.Open(Path.Combine(dir, "POD_DB.dbf"), FileMode.Open);
            DbfRecord record = new DbfRecord(file.Header);
            for (int i = 0; file.Read(i, record); i++)
            {
                if (record[0].Trim() == key)
                {
                    string[] row = Enumerable.Range(0, 18).Select(c => record[c].Trim()).ToArray();
                    file.Close();
                    return row;
                }
            }
            file.Close();
            return null;
        }

        string Log()
        {
            // Version 001 reports parameter errors in this file, whereas version 002 prints them.
            return File.ReadAllText(Path.Combine(dir, "DavBlag.log"));
        }

        // EOR a UUID, ZOI 32 hex, 60-digit barcode whose check digit fits, lines that join to it, image of the row's size.
        void AssertInvoice(string[] row, string image, int size, bool withEor, string description)
        {
            // Columns as the tests use them: 5 status (1 done, 9 failed), 6 error code, 7 message,
            // 8 EOR, 9 ZOI, 10 barcode, 11 number of barcode lines, 12 onward those lines.
            Assert.Equal(new[] { "1", description }, new[] { row[5], row[7] });
            Assert.Equal(withEor, Guid.TryParse(row[8], out _));
            Assert.Matches("^[0-9a-f]{32}$", row[9]);
            Assert.Matches("^[0-9]{60}$", row[10]);
            // The check digit is the sum of the first 59 digits modulo 10, so digits summing to
            // 237 need a last digit of 7.
            Assert.Equal(row[10].Take(59).Sum(c => c - '0') % 10, row[10][59] - '0');
            // Only as many lines as column 11 names are joined, so a count of 3 compares columns
            // 12 to 14.
            Assert.Equal(row[10], string.Concat(row.Skip(12).Take(int.Parse(row[11]))));
            using (Image qr = Image.FromFile(Path.Combine(dir, image)))
            {
                Assert.Equal(new Size(size, size), qr.Size);
            }
        }

        [Fact]
        public void V1Invoice()
        {
            Run("001", "rac R1");
            // Version 001 writes OK as the message on success, where version 002 leaves it empty.
            AssertInvoice(Row("R1"), "qr_r1.png", 150, true, "OK");
        }

        [Fact]
        public void V1Premise()
        {
            Run("001", "pp P1");
            string[] row = Row("P1");
            Assert.Equal(new[] { "1", "OK" }, new[] { row[5], row[7] });
        }

        [Fact]
        public void V1Test()
        {
            Run("001", "test R1");
            string[] row = Row("R1");
            Assert.Equal(new[] { "1", "OK" }, new[] { row[5], row[7] });
        }

        [Theory]
        [InlineData("", "Napaka pri branju parametrov (ni nobenega).")]
        [InlineData("xyz", "Napaka pri prvem parametru (vrsta ukaza).")]
        [InlineData("rac", "Napaka pri drugem parametru (oznaka racuna).")]
        public void V1ParameterErrors(string args, string message)
        {
            Run("001", args);
            // The whole log must equal the message, so nothing else may be written to it.
            Assert.Equal(message, Log());
        }

        [Theory]
        [InlineData("C1", "X1", "Napaka pri iskanju certifikata")]
        [InlineData("X2", "X2", "Napaka pri branju xml datoteke")]
        [InlineData("F1", "S002", "Napaka racun: [S002]")]
        public void V1FailuresAreSavedToTheRow(string key, string code, string message)
        {
            // C1 fails finding the certificate, X2 reading its XML and F1 at FURS, and column 6
            // holds X1, X2 or the FURS code.
            Run("001", "rac " + key);
            string[] row = Row(key);
            Assert.Equal(new[] { "9", code }, new[] { row[5], row[6] });
            Assert.StartsWith(message, row[7]);
        }

        [Fact]
        public void V2ListsFursCertificates()
        {
            Assert.Contains("CN=12345678-1", Run("002", ""));
        }

        [Fact]
        public void V2CertThenInvoice()
        {
            // Issuer 12345678 is the part before '-' in the certificate's CN=12345678-1, which is
            // how the client library finds a certificate by tax number.
            Run("002", "cert cert.p12 test 12345678 87654321");
            Run("002", "rac R1");
            AssertInvoice(Row("R1"), "qr_r1.png", 150, true, "");
        }

        [Fact]
        public void V2QrWithoutWebService()
        {
            Run("002", "qr Q1");
            // qr reaches no web service, so column 8 holds no EOR, and the code is a 120-pixel
            // JPEG instead of a 150-pixel PNG.
            AssertInvoice(Row("Q1"), "qr_q1.jpg", 120, false, "");
        }

        [Fact]
        public void V2Premise()
        {
            Run("002", "cert cert.p12 test 12345678 87654321");
            Run("002", "pp P1");
            string[] row = Row("P1");
            Assert.Equal(new[] { "1", "" }, new[] { row[5], row[7] });
        }

        [Fact]
        public void V2Test()
        {
            Run("002", "cert cert.p12 test 12345678 87654321");
            Run("002", "test R1");
            Assert.Equal("1", Row("R1")[5]);
        }

        [Theory]
        [InlineData("cert cert.p12 test \"\" 87654321", "Manjka davcna stevilka izdajatelja ali programerja")]
        [InlineData("rac F9", "Napaka pri izdajatelju")]
        [InlineData("xyz", "Napaka pri prvem parametru (vrsta ukaza).")]
        [InlineData("qr", "Napaka pri drugem parametru (oznaka racuna).")]
        [InlineData("cert a b", "Napačno število parametrov (cert)")]
        public void V2StopsWithMessage(string args, string message)
        {
            // An empty issuer tax number brings back the EOR service's error for its new action.
            Assert.Contains(message, Run("002", args));
        }

        [Fact]
        public void V2UnknownCertificateListsFursCertificates()
        {
            Run("002", "cert cert.p12 test 99999999 87654321");
            // No certificate's CN starts with 99999999, so rac prints the lookup error and then
            // the list; (.|\n)* lets the pattern span lines.
            Assert.Matches("Napaka pri iskanju certifikata(.|\n)*Možni certifikati so:(.|\n)*CN=12345678-1", Run("002", "rac C1"));
        }

        [Fact]
        public void V2FailuresAreSavedToTheRow()
        {
            Run("002", "cert cert.p12 test 12345678 87654321");
            // The XML error is only printed, while F1's FURS error is saved to the row; the server
            // answers S002 for the first required field that is missing.
            Assert.Contains("Napaka pri branju xml datoteke", Run("002", "rac X2"));
            Run("002", "rac F1");
            string[] row = Row("F1");
            Assert.Equal(new[] { "9", "Napaka racun: [S002] Manjka podatek ElectronicDeviceID" }, new[] { row[5], row[7] });
        }
    }
}
