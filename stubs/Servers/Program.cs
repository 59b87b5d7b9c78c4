// Stand-in for FURS and for the maker's EOR web service, on 127.0.0.1 at the port of its argument
// (default 8801). It also serves as the HTTP proxy that taxtest 002 reaches eor-service.example through.
//   POST /test/{echo|invoice|premise}, /prod/...: FURS, for documents signed by MNet.SLOTaxService.
//   POST /api/furs?action=new|rac&data=...: the EOR web service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Servers
{
    class Program
    {
        // Registered issuers' tax numbers, with their programmers'.
        static Dictionary<string, string> issuers = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            // It serves plain HTTP on loopback, while FURS is reached over HTTPS with the issuer's
            // certificate as the TLS client certificate; here the certificate comes in a request
            // header and no TLS takes place.
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 8801);
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        static void Serve(NetworkStream stream)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string requestLine = ReadLine(stream);
            for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
            }
            if (headers.ContainsKey("Expect"))
            {
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            byte[] body = new byte[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
            for (int read = 0; read < body.Length; )
            {
                read += stream.Read(body, read, body.Length - read);
            }
            // A proxied request names the whole URL.
            Uri url = new Uri(new Uri("http://localhost/"), requestLine.Split(' ')[1]);
            Console.WriteLine(requestLine);
            string answer = url.AbsolutePath == "/api/furs" ? EorService(HttpUtility.ParseQueryString(url.Query)) : Furs(url.AbsolutePath, headers, body);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        // Answers with the EOR (a new UUID) or echo, "OK", or the error with its FURS code.
        static string Furs(string path, Dictionary<string, string> headers, byte[] body)
        {
            Match match = Regex.Match(path, "^/(test|prod)/(echo|invoice|premise)$");
            if (!match.Success)
            {
                return "[S001] Neznan naslov " + path;
            }
            try
            {
                X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(headers["X-Certificate"]));
                if (!certificate.GetRSAPublicKey().VerifyData(body, Convert.FromBase64String(headers["X-Signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return "[S003] Podpis ni veljaven";
                }
            }
            catch (Exception)
            {
                return "[S003] Sporocilo ni podpisano";
            }
            XmlDocument document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(body));
            string kind = match.Groups[2].Value;
            if (kind == "echo")
            {
                return document.DocumentElement.InnerText;
            }
            string[] required = kind == "invoice"
                ? new[] { "TaxNumber", "IssueDateTime", "InvoiceNumber", "BusinessPremiseID", "ElectronicDeviceID", "InvoiceAmount", "ProtectedID" }
                : new[] { "TaxNumber", "BusinessPremiseID" };
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string name in required)
            {
                XmlNode node = document.GetElementsByTagName(name, "http://www.fu.gov.si/")[0];
                if (node == null || node.InnerText.Trim() == "")
                {
                    return "[S002] Manjka podatek " + name;
                }
                fields[name] = node.InnerText.Trim();
            }
            if (!Regex.IsMatch(fields["TaxNumber"], "^[0-9]{8}$"))
            {
                return "[S004] Davcna stevilka ni veljavna";
            }
            if (kind == "invoice" && !Regex.IsMatch(fields["ProtectedID"], "^[0-9a-fA-F]{32}$"))
            {
                return "[S005] ZOI ni veljaven";
            }
            return kind == "invoice" ? Guid.NewGuid().ToString() : "OK";
        }

        // Answers a JSON object (status, error, eor) wrapped as a JSON string.
        static string EorService(System.Collections.Specialized.NameValueCollection query)
        {
            System.Collections.Specialized.NameValueCollection data = HttpUtility.ParseQueryString(query["data"] ?? "");
            int status;
            string error = "";
            if (query["action"] == "new" && (data["p2"] ?? "") != "" && (data["p3"] ?? "") != "")
            {
                issuers[data["p2"]] = data["p3"];
                status = 5;
            }
            else if (query["action"] == "rac" && issuers.ContainsKey(data["p2"] ?? ""))
            {
                status = 5;
            }
            else if (query["action"] == "new")
            {
                status = 0;
                error = "Manjka davcna stevilka izdajatelja ali programerja";
            }
            else
            {
                status = 1;
                error = "Izdajatelj " + data["p2"] + " ni registriran";
            }
            string json = "{\"status\":" + status + ",\"error\":\"" + error + "\",\"eor\":\"\"}";
            return "\"" + json.Replace("\"", "\\\"") + "\"";
        }

        static string ReadLine(NetworkStream stream)
        {
            List<byte> line = new List<byte>();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r')
                {
                    line.Add((byte)b);
                }
            }
            return Encoding.ASCII.GetString(line.ToArray());
        }

        static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
