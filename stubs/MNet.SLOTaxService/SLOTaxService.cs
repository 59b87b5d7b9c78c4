// Stand-in for the MNet.SLOTaxService FURS client library, which no registry serves: only the
// members that taxtest calls. It signs each document with the certificate and posts it to the
// FURS address of the settings (the stand-in in stubs/Servers), computes the protective mark
// (ZOI) and builds FURS's 60-digit barcode and its QR code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using MNet.SLOTaxService.Messages;
using QRCoder;

namespace MNet.SLOTaxService
{
    public class Certificates
    {
        public X509Certificate2 GetBySerialNumber(string serialNumber)
        {
            foreach (X509Certificate2 certificate in GetAll())
            {
                if (serialNumber != "" && string.Equals(certificate.SerialNumber.TrimStart('0'), serialNumber.TrimStart('0'), StringComparison.OrdinalIgnoreCase))
                {
                    return certificate;
                }
            }
            throw new Exception("No certificate with serial number " + serialNumber);
        }

        public X509Certificate2 GetByTaxNumber(string taxNumber)
        {
            foreach (X509Certificate2 certificate in GetAllFursCertificates())
            {
                if (certificate.GetNameInfo(X509NameType.SimpleName, false).Split('-')[0] == taxNumber)
                {
                    return certificate;
                }
            }
            throw new Exception("No FURS certificate for tax number " + taxNumber);
        }

        public X509Certificate2 GetFromFile(string path, string password)
        {
            return new X509Certificate2(path, password);
        }

        // A FURS certificate is one issued by a CA whose common name starts with "TaxCA".
        public List<X509Certificate2> GetAllFursCertificates()
        {
            List<X509Certificate2> result = new List<X509Certificate2>();
            foreach (X509Certificate2 certificate in GetAll())
            {
                if (certificate.GetNameInfo(X509NameType.SimpleName, true).StartsWith("TaxCA"))
                {
                    result.Add(certificate);
                }
            }
            return result;
        }

        private X509Certificate2Collection GetAll()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates;
        }
    }

    public class Settings
    {
        public X509Certificate2 Certificate;
        public string Url;

        public static Settings CreateTestSettings(X509Certificate2 certificate)
        {
            return Create(certificate, "test/");
        }

        public static Settings CreateProductionSettings(X509Certificate2 certificate)
        {
            return Create(certificate, "prod/");
        }

        // FURS_URL points at the FURS service of this machine.
        private static Settings Create(X509Certificate2 certificate, string environment)
        {
            string url = Environment.GetEnvironmentVariable("FURS_URL") ?? "http://localhost:8801/";
            return new Settings { Certificate = certificate, Url = url.TrimEnd('/') + "/" + environment };
        }
    }

    public class BarCodes
    {
        public string BarCodeValue = "";

        public static BarCodes Create(XmlDocument document)
        {
            BarCodes barCodes = new BarCodes();
            string zoi = Services.TaxService.Field(document, "ProtectedID");
            if (zoi != "")
            {
                string value = BigInteger.Parse("0" + zoi, NumberStyles.HexNumber).ToString().PadLeft(39, '0')
                    + Services.TaxService.Field(document, "TaxNumber")
                    + DateTime.Parse(Services.TaxService.Field(document, "IssueDateTime"), CultureInfo.InvariantCulture).ToString("yyMMddHHmmss");
                int sum = 0;
                foreach (char digit in value)
                {
                    sum += digit - '0';
                }
                barCodes.BarCodeValue = value + (sum % 10);
            }
            return barCodes;
        }

        public string[] GetBarCode128Lines(int count)
        {
            string[] lines = new string[count];
            int length = (BarCodeValue.Length + count - 1) / count;
            for (int i = 0; i < count; i++)
            {
                int start = Math.Min(i * length, BarCodeValue.Length);
                lines[i] = BarCodeValue.Substring(start, Math.Min(length, BarCodeValue.Length - start));
            }
            return lines;
        }

        // The image is encoded in the given format, so that Save(path) writes that format.
        public Image DrawQRCode(int size, ImageFormat format)
        {
            QRCodeData data = new QRCodeGenerator().CreateQrCode(BarCodeValue, QRCodeGenerator.ECCLevel.M);
            Bitmap qr = new Bitmap(new QRCode(data).GetGraphic(10), size, size);
            MemoryStream stream = new MemoryStream();
            qr.Save(stream, format);
            return Image.FromStream(stream);
        }
    }
}

namespace MNet.SLOTaxService.Messages
{
    public class ReturnValue
    {
        public bool Success;
        public string ErrorMessage;
        public string UniqueInvoiceID;
        public string ProtectedID;
    }
}

namespace MNet.SLOTaxService.Services
{
    public class TaxService
    {
        private Settings settings;

        public static TaxService Create(Settings settings)
        {
            return new TaxService { settings = settings };
        }

        public ReturnValue SendEcho(XmlDocument document)
        {
            return Send("echo", document);
        }

        public ReturnValue SendBusinessPremise(XmlDocument document)
        {
            return Send("premise", document);
        }

        // Writes the protective mark into the invoice's ProtectedID before sending it.
        public ReturnValue SendInvoice(XmlDocument document)
        {
            string zoi = CalculateProtectiveMark(document).ProtectedID;
            XmlElement invoice = (XmlElement)document.GetElementsByTagName("Invoice", Namespace)[0];
            XmlNode protectedID = document.GetElementsByTagName("ProtectedID", Namespace)[0];
            if (protectedID == null && invoice != null)
            {
                protectedID = invoice.AppendChild(document.CreateElement(invoice.Prefix, "ProtectedID", Namespace));
            }
            if (protectedID != null)
            {
                protectedID.InnerText = zoi;
            }
            ReturnValue returnValue = Send("invoice", document);
            returnValue.ProtectedID = zoi;
            if (returnValue.Success)
            {
                returnValue.UniqueInvoiceID = returnValue.ErrorMessage;
                returnValue.ErrorMessage = "";
            }
            return returnValue;
        }

        // ZOI: the MD5 hex of the RSA-SHA256 signature of tax number, issue date and time,
        // invoice number, business premise ID, electronic device ID and invoice amount.
        public ReturnValue CalculateProtectiveMark(XmlDocument document)
        {
            string issued = Field(document, "IssueDateTime");
            string text = Field(document, "TaxNumber")
                + (issued == "" ? "" : DateTime.Parse(issued, CultureInfo.InvariantCulture).ToString("dd.MM.yyyy HH:mm:ss"))
                + Field(document, "InvoiceNumber") + Field(document, "BusinessPremiseID")
                + Field(document, "ElectronicDeviceID") + Field(document, "InvoiceAmount");
            byte[] hash = MD5.Create().ComputeHash(Sign(Encoding.UTF8.GetBytes(text)));
            return new ReturnValue { Success = true, ProtectedID = BitConverter.ToString(hash).Replace("-", "").ToLower() };
        }

        internal const string Namespace = "http://www.fu.gov.si/";

        internal static string Field(XmlDocument document, string name)
        {
            XmlNode node = document.GetElementsByTagName(name, Namespace)[0];
            return node == null ? "" : node.InnerText.Trim();
        }

        private byte[] Sign(byte[] data)
        {
            return settings.Certificate.GetRSAPrivateKey().SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        // FURS answers with the EOR or echo, or with an error that starts with its code: "[S002] ...".
        private ReturnValue Send(string path, XmlDocument document)
        {
            // FURS carries the signature inside the signed message itself, but this stub sends the
            // certificate and a signature of the raw body as HTTP headers, which only the server
            // in stubs/Servers checks.
            byte[] body = Encoding.UTF8.GetBytes(document.OuterXml);
            string answer;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("X-Certificate", Convert.ToBase64String(settings.Certificate.RawData));
                    client.Headers.Add("X-Signature", Convert.ToBase64String(Sign(body)));
                    answer = Encoding.UTF8.GetString(client.UploadData(settings.Url + path, body));
                }
            }
            catch (WebException e)
            {
                answer = "[S100] " + e.Message;
            }
            return new ReturnValue { Success = !answer.StartsWith("["), ErrorMessage = answer };
        }
    }
}
