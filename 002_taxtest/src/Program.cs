/*
 * Runs one command from the command line against the tax service used through MNet.SLOTaxService:
 * an echo test, an invoice, a business premise, or a QR/bar code. A fifth command instead forwards
 * certificate details to a web endpoint. Main runs the steps in a fixed order.
 * checkParametersAndReadDBF reads the command and, for most commands, finds the matching row in
 * POD_DB.dbf and fills the static fields. An optional web call may supply EOR. The certificate,
 * tax settings and XML document are then loaded, and the command's own method runs. Each step
 * returns OK or ERROR and reports through the shared static fields lastResponseID and
 * lastErrorDescription. saveToDBF then writes those fields, EOR, ZOI and the code lines into the
 * row read at the start and closes the file, so it has to be the last call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MNet.SLOTaxService.Services;//poslovni prostor, racun
using MNet.SLOTaxService.Messages;//obvestila iz fursa
using MNet.SLOTaxService;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;//za izpis xml datoteke
using SocialExplorer.IO.FastDBF;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace taxtest
{
    class Program
    {
        /// <summary>
        /// Shared error text set by each step; Main prints it on failure and saveToDBF stores it in
        /// field 7 of the DBF row, so the last step that ran decides what is saved.
        /// </summary>
        public static string lastErrorDescription = "";
        public static int lastResponseCode = 0;
        /// <summary>
        /// Holds DBF_NO_ERROR or DBF_ERROR after each step and is written to field 5; successful
        /// steps reset it, so an earlier error is overwritten when a later step succeeds.
        /// </summary>
        public static int lastResponseID = 0;
        //constants for lastResponseID and consts for the end of the application
        public const int FILE_NO = 0;
        public const int FILE_UNKNOWN_ERROR = 1;
        public const int FILE_SUCCESS = 2;
        //common constants
        public const int OK = 0;
        public const int ERROR = 1;
        //constants for Response in DBF
        public const int DBF_NO_ERROR = 1;
        public const int DBF_ERROR = 9;
        //constants for getEOR web
        public const int WEB_ERROR = 0;
        /// <summary>
        /// Compared with the integer in the first entry of a web reply; callLinkToGetEOR returns
        /// that integer unchanged, so a value outside this set matches no case in Main's switch.
        /// </summary>
        public const int WEB_NO_CUSTOMER = 1;
        public const int WEB_NO_PERMISSION = 2;
        public const int WEB_NO_CERT = 3;
        public const int WEB_NO_PROGRAMER = 4;
        public const int WEB_SUCCESS = 5;
        //vrsta okolja
        public const int NIC = 0;
        /// <summary>
        /// test_prod is read as an integer from field 17 of the DBF row and compared with these:
        /// NIC stops Main before any tax call, TEST and PRODUKCIJA choose the settings in
        /// createTaxSettings.
        /// </summary>
        public const int TEST = 1;
        public const int PRODUKCIJA = 2;
        //json tags
        public const string TAG_STATUS = "status";
        public const string TAG_ERROR = "error";
        public const string TAG_EOR = "eor";

        /// <summary>
        /// When true, readAllData copies rv.UniqueInvoiceID into EOR; when false, EOR keeps
        /// whatever callLinkToGetEOR stored. Main first sets it from the Windows version and may
        /// later force it to true after the web call.
        /// </summary>
        public static bool getEORLocal = false;
        /// <summary>
        /// Set to true when field 4 (image path) of the DBF row is empty; readAllData then skips
        /// ZOI, the bar code and the image.
        /// </summary>
        public static bool VKR = false; //ali gre za veliko kupno ali ne

        //-----------------------
        public static string TYPE_Test = "test";
        /// <summary>
        /// The first command-line argument must equal one of these exactly (ordinal, case-sensitive
        /// comparison); lastType keeps the chosen one for Main's dispatch.
        /// </summary>
        public static string TYPE_Racun = "rac";
        public static string TYPE_PoslovniProstor = "pp";
        public static string TYPE_CertUpload = "cert";
        public static string TYPE_QR = "qr";
        public static string lastType = "";
        //-----------------------
        //constants for Response
        public static string S001 = "S001";
        public static string S002 = "S002";
        public static string S003 = "S003";
        public static string S004 = "S004";
        public static string S005 = "S005";
        public static string S006 = "S006";
        public static string S007 = "S007";
        public static string S008 = "S008";
        public static string S100 = "S100";
        //-----------------------
        public static string ERROR_NO_CERT = "X1";
        public static string ERROR_NO_XML = "X2";
        //-----------------------
        //DBF paramters
        public static DbfRecord dbfRecord = null;
        /// <summary>
        /// Opened in checkParametersAndReadDBF and kept open, with dbfRecord pointing at the
        /// matched row, until saveToDBF updates the row and closes the file.
        /// </summary>
        public static DbfFile dbfFile = null;
        //vhodni parametri
        public static string oznakaR = "";
        public static string vatNumber = "";
        public static string cerSerialNumber = "";
        public static string xmlFilePath = "";
        public static string qrImagePath = "";
        //-----------------------  
        public static string responseCode = "";
        public static string responseDescription = "";
        //-----------------------
        public static string EOR = "";
        public static string ZOI = "";
        public static string barkoda = "";
        public static int test_prod = 0;
        /// <summary>
        /// Replaced from field 11 of the row (2 when that field is empty); it sets both how many
        /// lines GetBarCode128Lines returns and how many fields saveToDBF writes from 12 onward.
        /// </summary>
        public static int numOfLines = 4;
        /// <summary>
        /// Size passed to DrawQRCode; overwritten from field 16 of the row, or set to 200 when that
        /// field is empty.
        /// </summary>
        public static int qrSize = 100;
        /// <summary>
        /// Four empty strings by default, so saveToDBF writes empty lines when no code is made;
        /// after GetBarCode128Lines it holds the returned array.
        /// </summary>
        public static string[] qrLines = { "", "", "", "" };
        //-----------------------
        public static string certFullPath = "";
        public static string password = "";
        public static string vatIzdajatelj = "";
        public static string vatProgramer = "";
        //-----------------------
        //furs parametri
        public static X509Certificate2 certificate = null;
        /// <summary>
        /// Filled in turn by checkCertificate, createTaxSettings, checkAndLoadXmlFile and the send
        /// methods; Main passes these static fields by ref, so those methods assign the same
        /// fields.
        /// </summary>
        public static Settings settings = null;
        public static TaxService ts = null;
        public static XmlDocument xmlDatoteka = null;
        public static ReturnValue rv = null;

        //other stuff
        public static bool XP = false;

        //common consts
        private const int VK_RETURN = 0x0D;
        private const int WM_KEYDOWN = 0x100;

        [DllImport("User32.Dll", EntryPoint = "PostMessageA")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);
            
        /// <summary>
        /// With no arguments it only lists the certificates returned by GetAllFursCertificates and
        /// waits for a key. Otherwise it times the whole run. A failure in a setup step prints
        /// lastErrorDescription and returns before the DBF is written. A failure in the command
        /// step still falls through to saveToDBF, so the error gets recorded.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("------------------------------");
            Console.WriteLine(".NET verzija: " + Environment.Version.ToString());

            // Vista and later report an NT major version of 6 or more; on those the EOR is taken
            // from the tax service reply, on older systems from the web service.
            if (Program.IsWinVistaOrHigher())
            {
                Console.WriteLine("Windows verzija: Višja od XP");
                XP = false;
                getEORLocal = true; //z vistami dalje izračunava EOR program in ga pošlje naprej
            }
            else
            {
                Console.WriteLine("Windows verzija: XP ali nižja");
                XP = true;
                getEORLocal = false; //z vistami dalje ne izračunava EOR program ampak ga dobi s spletne strani (na webu se izračuna)
            }

            Console.WriteLine("------------------------------");

            if (args.Length == 0)
            {
                Console.WriteLine("------------------------------");
                Certificates certs = new Certificates();
                List<X509Certificate2> certificates = certs.GetAllFursCertificates();
                if (certificates.Count > 0)
                {
                    Console.WriteLine("Furs certifikati so: ");
                    for (int i = 0; i < certificates.Count; i++)
                        Console.WriteLine(certificates[i].GetName());
                }
                else
                    Console.WriteLine("Ni fursovih certifikatov");

                waitForUserKey();
            }
            else
            {
                int i = 0;
                DateTime startTime, endTime;

                startTime = DateTime.Now;

                // Fills vatNumber, xmlFilePath, test_prod and the other inputs from the arguments
                // and the DBF row; nothing later can run without them.
                i = checkParametersAndReadDBF(args);
                if (i == Program.ERROR)
                {
                    Console.WriteLine(lastErrorDescription);
                    waitForUserKey();
                    return;
                }

                // QR commands skip this web call, so for them getEORLocal keeps the value chosen
                // from the Windows version.
                if ((lastType == TYPE_PoslovniProstor || lastType == TYPE_Racun || lastType == TYPE_Test))
                {
                    // Programmer, issuer and permission errors end the run before any tax call.
                    // The three other listed codes set getEORLocal to true, so readAllData
                    // replaces any EOR from the web with rv.UniqueInvoiceID. An integer outside
                    // the listed codes leaves getEORLocal unchanged.
                    i = getEORWeb(xmlFilePath, vatNumber, oznakaR, test_prod, XP);
                    switch (i)
                    {
                        case WEB_NO_PROGRAMER:
                            Console.WriteLine("Napaka pri programerju");
                            waitForUserKey();
                            return;
                        case WEB_NO_CUSTOMER:
                            Console.WriteLine("Napaka pri izdajatelju");
                            waitForUserKey();
                            return;
                        case WEB_NO_PERMISSION:
                            Console.WriteLine("Napaka pri davčni programerja");
                            waitForUserKey();
                            return;
                        case WEB_NO_CERT:
                            Console.WriteLine("Napaka pri potrjevanju računa!!! Račun ne bo potrjen pravilno!!! ");
                            getEORLocal = true;
                            break;
                        case WEB_ERROR:
                            getEORLocal = true;
                            break;
                        case WEB_SUCCESS:
                            getEORLocal = true;
                            break;
                    }
                }

                // Certificate upload needs no certificate, settings or XML. For the other commands
                // the order matters: createTaxSettings needs the certificate, and the send methods
                // need both ts and xmlDatoteka.
                if (lastType != TYPE_CertUpload)
                {
                    // A DBF with no matching row also lands here, because test_prod then keeps its
                    // initial 0.
                    if (test_prod == NIC)
                    {
                        Console.WriteLine("Vrsta ukaza mora biti Test ali Produkcija, trenutno je NIČ");
                        waitForUserKey();
                        return;
                    }

                    i = checkCertificate(ref certificate);
                    if (i == Program.ERROR)
                    {
                        Console.WriteLine(lastErrorDescription);
                        waitForUserKey();
                        return;
                    }
                    createTaxSettings(ref settings, ref certificate, ref ts);

                    i = checkAndLoadXmlFile(ref xmlDatoteka);
                    if (i == Program.ERROR)
                    {
                        Console.WriteLine(lastErrorDescription);
                        waitForUserKey();
                        return;
                    }
                }

                // Only the branch chosen by lastType runs. A failed command prints its message and
                // waits but does not return, so its DBF_ERROR and description still reach
                // saveToDBF below.
                if (lastType.Equals(TYPE_Test))
                {
                    i = sendEcho(ref rv, ref ts, ref xmlDatoteka);
                    if (i == Program.ERROR)
                    {
                        Console.WriteLine(lastErrorDescription);
                        waitForUserKey();
                    }
                }
                else if (lastType.Equals(TYPE_Racun))
                {
                    i = sendRacun(ref rv, ref ts, ref xmlDatoteka, ref getEORLocal);
                    if (i == Program.ERROR)
                    {
                        Console.WriteLine("Error descrition: " + lastErrorDescription);
                        waitForUserKey();
                    }
                }
                else if (lastType.Equals(TYPE_PoslovniProstor))
                {
                    i = sendPP(ref rv, ref ts, ref xmlDatoteka);

                    if (i == Program.ERROR)
                    {
                        Console.WriteLine(lastErrorDescription);
                        waitForUserKey();
                    }
                }
                else if (lastType.Equals(TYPE_CertUpload))
                {
                    i = uploadCert();

                    if (i == Program.ERROR)
                    {
                        Console.WriteLine(lastErrorDescription);
                        waitForUserKey();
                    }
                }
                else if (lastType.Equals(TYPE_QR))
                {
                    i = makeQRCode(ref rv, ref ts, ref xmlDatoteka, ref getEORLocal);
                    if (i == Program.ERROR)
                    {
                        Console.WriteLine("Error descrition: " + lastErrorDescription);
                        waitForUserKey();
                    }
                }
                else
                {
                    // checkParametersAndReadDBF already rejects other values, so this branch
                    // returns without touching the DBF.
                    Console.WriteLine("Nepravilen ukaz!");
                    return;
                }

                // The cert command never opened the DBF, so it has no row to save. If saving
                // fails, a fixed message goes to DavBlag.log, replacing that file's earlier
                // contents.
                if (lastType != TYPE_CertUpload)
                {
                    try
                    {
                        saveToDBF(dbfFile, dbfRecord, lastResponseID, lastResponseCode, lastErrorDescription, EOR, ZOI, barkoda,  qrLines, numOfLines);
                    }
                    catch(Exception e)
                    {
                        writeToResponsFile("DavBlag.log", "Napaka pri shranjevanju podatkov v bazo");
                        Console.WriteLine("Napaka pri shranjevanju podatkov v bazo: " + e.Message);
                        waitForUserKey();
                        return;
                    }
                       
                }
                endTime = DateTime.Now;
                Console.WriteLine("Čas skupaj: " + Convert.ToInt32((endTime - startTime).TotalMilliseconds));
            }
        }

        #region other functions

        /// <summary>
        /// Prints installed .NET Framework versions from the NDP registry key. Each subkey whose
        /// name starts with "v" is printed with its Version and service pack. When that key has no
        /// Version value of its own, its subkeys are listed instead, indented.
        /// </summary>
        static void GetVersionFromRegistry()
        {
            // Opens the registry key for the .NET Framework entry. 
            using (RegistryKey ndpKey =
                RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").
                OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    if (versionKeyName.StartsWith("v"))
                    {

                        RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        string name = (string)versionKey.GetValue("Version", "");
                        string sp = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        // An empty Install value prints the entry without service-pack text; when
                        // Install is present, a line is printed only if it equals "1" and SP is
                        // non-empty.
                        if (install == "") //no install info, must be later.
                            Console.WriteLine(versionKeyName + "  " + name);
                        else
                        {
                            if (sp != "" && install == "1")
                            {
                                Console.WriteLine(versionKeyName + "  " + name + "  SP" + sp);
                            }

                        }
                        // A version key with its own Version value is complete, so only keys
                        // without one are described through their subkeys.
                        if (name != "")
                        {
                            continue;
                        }
                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                        {
                            RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                            name = (string)subKey.GetValue("Version", "");
                            // sp is read again only when the subkey has a Version, so for other
                            // subkeys the parent's SP value is reused.
                            if (name != "")
                                sp = subKey.GetValue("SP", "").ToString();
                            install = subKey.GetValue("Install", "").ToString();
                            if (install == "") //no install info, must be later.
                                Console.WriteLine(versionKeyName + "  " + name);
                            else
                            {
                                if (sp != "" && install == "1")
                                {
                                    Console.WriteLine("  " + subKeyName + "  " + name + "  SP" + sp);
                                }
                                else if (install == "1")
                                {
                                    Console.WriteLine("  " + subKeyName + "  " + name);
                                }

                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries three sources in turn, each only after the previous one throws. First it looks in
        /// the certificate store by the serial number from field 2. Next it tries the VAT number
        /// from field 1. Last, it loads a certificate file when both certFullPath and password are
        /// set. On success it prints the elapsed milliseconds and clears the shared error state.
        /// </summary>
        static int checkCertificate(ref X509Certificate2 certificate)
        {
            DateTime startTime, endTime;

           
            startTime = DateTime.Now;
            Console.Write("Preverjanje certifikata za davčno št. " + vatNumber + ": ");
            Certificates c = new Certificates();
            try
            {
                certificate = c.GetBySerialNumber(cerSerialNumber);                
            }
            catch
            {
                try
                {
                    certificate = c.GetByTaxNumber(vatNumber);
                }
                catch (Exception e)
                {
                    if (certFullPath != "" && password != "")
                    {
                        try
                        {
                            certificate = c.GetFromFile(certFullPath, password);
                        }
                        catch (Exception e1)
                        {
                            Console.WriteLine("Napaka pri branju certifikata datoteke: " + e1.Message);
                            return ERROR;
                        }
                    }
                    else
                    {
                        // With no file to fall back on, it prints the search error and lists the
                        // certificates found, so the right serial number can be put into the DBF
                        // row, and then fails.
                        Console.WriteLine("Napaka pri iskanju certifikata: " + e.Message);

                        Console.WriteLine("----------------------");
                        List<X509Certificate2> certificates = c.GetAllFursCertificates();
                        if (certificates.Count > 0)
                        {
                            Console.WriteLine("Možni certifikati so: ");
                            for (int i = 0; i < certificates.Count; i++)
                                Console.WriteLine(certificates[i].GetName());
                        }
                        else
                            Console.WriteLine("Ni fursovih certifikatov");
                        Console.WriteLine("----------------------");

                        return ERROR;
                    }
                }
            }
            endTime = DateTime.Now;
            Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));
            lastResponseID = DBF_NO_ERROR;
            lastErrorDescription = "";

            return OK;
        }

        /// <summary>
        /// Chooses test or production settings from test_prod and creates the service from them;
        /// for any other test_prod value, settings is not reassigned before TaxService.Create.
        /// </summary>
        static void createTaxSettings(ref Settings settings, ref X509Certificate2 certificate, ref TaxService ts)
        {
            if (test_prod == TEST)
            {
                settings = Settings.CreateTestSettings(certificate);
            }
            else if (test_prod == PRODUKCIJA)
            {
                settings = Settings.CreateProductionSettings(certificate);
            }
            ts = TaxService.Create(settings);
        }

        /// <summary>
        /// Sends the loaded XML as an echo request and prints how long the call took.
        /// </summary>
        static int sendEcho(ref ReturnValue rv, ref TaxService ts, ref XmlDocument xmlDatoteka)
        {
            DateTime startTime, endTime;

           
            startTime = DateTime.Now;
            Console.Write("Pošiljanje test na furs: ");
            rv = ts.SendEcho(xmlDatoteka);
            endTime = DateTime.Now;
            Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));
            if (rv.Success)
            {
                lastResponseID = DBF_NO_ERROR;
                lastErrorDescription = "";

                return OK;
            }
            else
            {
                lastResponseID = DBF_ERROR;
                // Keeps only the four characters starting at index 1 of the error message;
                // Substring throws if the message is shorter than five characters.
                lastErrorDescription = "Napaka test: " + rv.ErrorMessage.Substring(1, 4);

                return ERROR;
            }
        }

        /// <summary>
        /// Sends the invoice, then readAllData fills EOR, ZOI, barkoda and qrLines and writes the
        /// image, all before the success check. These values are therefore produced even when the
        /// service reports failure. ZOI and the bar code are computed from the XML document, not
        /// from the reply.
        /// </summary>
        static int sendRacun(ref ReturnValue rv, ref TaxService ts, ref XmlDocument xmlDatoteka, ref bool getEORLocal)
        {
            rv = ts.SendInvoice(xmlDatoteka);

            BarCodes bc = BarCodes.Create(xmlDatoteka);
            readAllData(ref rv, ref ts, ref xmlDatoteka, ref bc, ref getEORLocal);

            if (rv.Success)
            {
                lastResponseID = DBF_NO_ERROR;
                lastErrorDescription = "";

                return OK;
            }
            else
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Napaka racun: " + rv.ErrorMessage;
                waitForUserKey();
                return ERROR;
            }
        }

        static int sendPP(ref ReturnValue rv, ref TaxService ts, ref XmlDocument xmlDatoteka)
        {
            DateTime startTime, endTime;

            startTime = DateTime.Now;
            Console.Write("Prijava poslovnega prostora: ");
            rv = ts.SendBusinessPremise(xmlDatoteka);
            endTime = DateTime.Now;
            Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));
            if (rv.Success)
            {
                lastResponseID = DBF_NO_ERROR;
                lastErrorDescription = "";

                return OK;
            }
            else
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Napaka pri prijavi poslovnega prstora: " + rv.ErrorMessage.ToString();

                return ERROR;
            }
        }

        static int uploadCert()
        {
            try
            {
                string parameterString = "p1=" + password + "&p2=" + vatIzdajatelj + "&p3=" + vatProgramer;
                ResponseObject respData;

                try
                {
                    respData = webRequestWithParametersCustomer(false, parameterString);

                }
                catch
                {
                    respData = webRequestWithParametersCustomer(true, parameterString);
                }

                int success = 0;
                int itt = 0;
                foreach (KeyValuePair<string, string> kvp in respData)
                {
                    switch (itt)
                    {
                        case 0:
                            success = Convert.ToInt32(kvp.Value);
                            break;
                        case 1:
                            lastErrorDescription = kvp.Value;
                            break;
                    }
                    itt++;
                }

                return success == WEB_SUCCESS ? OK : ERROR;
            }
            catch(Exception e)
            {
                lastErrorDescription = "Napaka pri nalaganju (cert): " + e.Message;
                return ERROR;
            }
        }

        /// <summary>
        /// Makes the same calls as sendRacun, so a QR command also submits the invoice; in Main it
        /// differs only in skipping the web EOR call first.
        /// </summary>
        static int makeQRCode(ref ReturnValue rv, ref TaxService ts, ref XmlDocument xmlDatoteka, ref bool getEORLocal)
        {
            rv = ts.SendInvoice(xmlDatoteka);

            BarCodes bc = BarCodes.Create(xmlDatoteka);
            readAllData(ref rv, ref ts, ref xmlDatoteka, ref bc, ref getEORLocal);

            if (rv.Success)
            {
                lastResponseID = DBF_NO_ERROR;
                lastErrorDescription = "";

                return OK;
            }
            else
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Napaka racun: " + rv.ErrorMessage;
                waitForUserKey();
                return ERROR;
            }
        }

        /// <summary>
        /// Copies results into the static fields that saveToDBF later writes: EOR from the reply,
        /// ZOI and the bar code from the XML, plus an image file.
        /// </summary>
        static void readAllData(ref ReturnValue rv, ref TaxService ts, ref XmlDocument xmlDatoteka, ref BarCodes qr, ref bool getEORLocal)
        {

            // rv.UniqueInvoiceID is copied whenever getEORLocal is true, even when the call
            // failed.
            if (getEORLocal)
                EOR = rv.UniqueInvoiceID;

            if (rv.Success == false)
            {
                Console.WriteLine("Napaka iz fursa: " + rv.ErrorMessage);
                waitForUserKey();
            }

            // For VKR rows ZOI, barkoda and qrLines keep their previous values, which are empty
            // strings unless set earlier in the run.
            if (!VKR)
            {
                ZOI = ts.CalculateProtectiveMark(xmlDatoteka).ProtectedID;
                // An empty bar code value skips the lines and the image, leaving barkoda and
                // qrLines as they were.
                if (!qr.BarCodeValue.Equals(""))
                {
                    barkoda = qr.BarCodeValue;
                    qrLines = qr.GetBarCode128Lines(numOfLines);
                    System.Drawing.Imaging.ImageFormat imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                    // The extension match is exact and case-sensitive, so ".PNG" or an unlisted
                    // extension falls back to Png.
                    switch (Path.GetExtension(qrImagePath))
                    {
                        case ".png": imgFormat = System.Drawing.Imaging.ImageFormat.Png; break;
                        case ".jpeg": imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg; break;
                        case ".jpg": imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg; break;
                        case ".bmp": imgFormat = System.Drawing.Imaging.ImageFormat.Bmp; break;
                        case ".gif": imgFormat = System.Drawing.Imaging.ImageFormat.Gif; break;
                    }
                    System.Drawing.Image img = qr.DrawQRCode(qrSize, imgFormat);

                    
                    // qrImagePath comes from field 4 of the DBF row; it is non-empty here because
                    // an empty one would have set VKR.
                    img.Save(qrImagePath);
                }
                Console.WriteLine("ZOI: " + ZOI);
            }
            // The L or S prefix shows whether EOR came from the tax service reply or from the web
            // service.
            if (getEORLocal)
            {
                Console.WriteLine("L EOR: " + EOR);
            }
            else
            {
                Console.WriteLine("S EOR: " + EOR);
            }
        }

        /// <summary>
        /// Loads the file named in field 3 of the DBF row and prints the time taken; on failure it
        /// records DBF_ERROR and the parser's message.
        /// </summary>
        static int checkAndLoadXmlFile(ref XmlDocument xmlDatoteka)
        {
            DateTime startTime, endTime;

            startTime = DateTime.Now;
            Console.Write("Preverjanje datoteke xml: ");
            try
            {
                // The new document is assigned before Load, so after a failed load the field
                // refers to an empty document; Main stops at that point anyway.
                xmlDatoteka = new XmlDocument();
                xmlDatoteka.Load(xmlFilePath);
            }
            catch (Exception e)
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Napaka pri branju xml datoteke:" + e.Message;
                return ERROR;
            }

            endTime = DateTime.Now;
            Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));
            lastResponseID = DBF_NO_ERROR;
            lastErrorDescription = "";

            return OK;
        }

        /// <summary>
        /// Replaces the file with the given message rather than appending, so the file holds only
        /// the latest message.
        /// </summary>
        static void writeToResponsFile(string path, string message)
        {
            // FileMode.CreateNew throws if the file exists, which is why the old file is deleted
            // first.
            if (File.Exists(path)) File.Delete(path);

            FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            StreamWriter writer = new StreamWriter(fs);
            writer.Write(message);
            writer.Close();
        }

        /// <summary>
        /// Reads every row of a DBF table through the Visual FoxPro ODBC driver into a DataSet. The
        /// folder is used as the data source and the file name as the table.
        /// </summary>
        public static void GetDataTableDBF(string strFileName)
        {
            // Removing the file name from the full path leaves the folder with its trailing
            // separator, e.g. C:\data\x.dbf gives source C:\data\ and table x.dbf.
            string strServerPath = Path.GetFullPath(strFileName).Replace(Path.GetFileName(strFileName), "");
            string tableName = Path.GetFileName(strFileName);
            // A ';' would end the SourceDB value in the connection string and a ']' would close
            // the bracketed table name, so such names return without querying.
            if (strServerPath.Contains(";") || tableName.Contains("]"))
                return;

            OdbcConnection objDBFConn = new OdbcConnection("Driver={Microsoft Visual FoxPro Driver};" + "SourceType=DBF;" + "SourceDB=" + strServerPath + ";" + "Exclusive=No");
            objDBFConn.Open();

            string odbcDBF;
            odbcDBF = "SELECT * FROM [" + tableName + "]";
            OdbcDataAdapter odbcda = new OdbcDataAdapter(odbcDBF, objDBFConn);

            DataSet ds = new DataSet();
            odbcda.Fill(ds);
            objDBFConn.Close();
        }
        //-------------------------------------------------------------------------------------

        public static void saveToDBF(DbfFile dbfFile, DbfRecord dbfRecord, int responseID, int responseCode, string responseDesc, string EOR, string ZOI, string barkoda, string[] qrLines, int numOfLines)
        {
            // Field layout is shared with checkParametersAndReadDBF: fields 0–4, 11, 16 and 17 are
            // inputs read there, while 5–10 and 12 onward are outputs written here.
            dbfRecord[5] = responseID.ToString();
            dbfRecord[6] = responseCode.ToString();
            dbfRecord[7] = responseDesc;
            dbfRecord[8] = EOR;
            dbfRecord[9] = ZOI;
            dbfRecord[10] = barkoda;
            // Lines go into consecutive fields from 12; with numOfLines 4 that is fields 12–15,
            // and qrLines must hold at least numOfLines entries.
            int offset = 12;
            for (int i = 0; i < numOfLines; i++)
            {
                dbfRecord[offset] = qrLines[i];
                offset++;
            }
            // The matched row is written back in place and the file is closed, so no DBF access
            // can follow this call.
            dbfFile.Update(dbfRecord);
            dbfFile.Close();
        }


        //--------------------------------------------
        public static int getEORWeb(string pathToXml, string companyVat, string xmlFileName, int testOrProd, bool xp)
        {
            // Forwards only the file name of the XML path and the upload flag; any exception
            // becomes WEB_ERROR, which Main treats as non-fatal.
            try
            {
                bool fileUploadSuccess;
                if (xp)
                {
                    fileUploadSuccess = false;
                }
                else 
                {
                    fileUploadSuccess = false;
                }

                return callLinkToGetEOR(fileUploadSuccess, companyVat, System.IO.Path.GetFileName(pathToXml), testOrProd);
            }
            catch
            {
                return WEB_ERROR;
            }           
        }


        /// <summary>
        /// Asks the web service for the result of a file and returns the status integer from the
        /// reply, storing any error text and EOR in the shared fields.
        /// </summary>
        public static int callLinkToGetEOR(bool fileUploadSuccess, string companyVAT, string xmlFileName, int testOrProd)
        {
            DateTime startTime, endTime;

            startTime = DateTime.Now;
            Console.Write("Čakanje na odgovor: ");

            try
            {
                // The bool formats as "True" or "False"; the whole string is URL-encoded as one
                // data value by webRequestWithParameters.
                string parameterString = "p1=" + fileUploadSuccess + "&p2=" + companyVAT + "&p3=" + xmlFileName + "&p4=" + test_prod;
                ResponseObject respData;

                // A failure on the host without www is retried once on the www host; a second
                // failure reaches the outer catch and returns WEB_ERROR.
                try
                {
                    respData = webRequestWithParameters(false, parameterString);

                }
                catch
                {
                    respData = webRequestWithParameters(true, parameterString);
                }
                endTime = DateTime.Now;
                Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));

                int success = 0;
                int itt = 0;
                // Entries are read by position, not by key. The first is the status code. The
                // second is error text, which also marks lastResponseID as DBF_ERROR until a later
                // step resets it. The third is the EOR. Missing entries leave those fields
                // untouched, and a non-numeric status throws, which returns WEB_ERROR.
                foreach (KeyValuePair<string, string> kvp in respData)
                {
                    switch (itt)
                    {
                        case 0:
                            success = Convert.ToInt32(kvp.Value);
                            break;
                        case 1:
                            lastResponseID = DBF_ERROR;
                            lastErrorDescription = kvp.Value;
                            break;
                        case 2:
                            EOR = kvp.Value;
                            break;
                    }
                    itt++;
                }


                return success;
            }
            catch
            {
                return WEB_ERROR;
            }
        }


        /// <summary>
        /// POSTs a form with one empty name/value pair using action new; the actual payload is the
        /// URL-encoded parameter string in the data query value. Exceptions propagate to the
        /// caller, which retries on the other host.
        /// </summary>
        public static ResponseObject webRequestWithParametersCustomer(bool callWithWWW,string parametersString)
        {
            string requestURL = "";

            if (callWithWWW)
            {
                requestURL = "http://www.eor-service.example/api/furs?action=new&data=";
            }
            else
            {
                requestURL = "http://eor-service.example/api/furs?action=new&data=";
            }
            string responseString;

            using (WebClient client = new WebClient())
            {
                Byte[] retData = client.UploadValues(requestURL + HttpUtility.UrlEncode(parametersString), new NameValueCollection() 
                { 
                    { "", "" }
                });
                responseString = Encoding.UTF8.GetString(retData);

            }
            // The reply is handled as a JSON object wrapped in a JSON string. The outer quote
            // characters are cut first, e.g. "{\"status\":\"5\"}" becomes {\"status\":\"5\"}. The
            // next line turns that into {"status":"5"}. A reply shorter than two characters makes
            // Substring throw.
            responseString = responseString.Substring(1, responseString.Length - 2);
            // Escaped line breaks are removed first, then every remaining backslash, including any
            // that belonged to a value.
            responseString = responseString.Replace("\\r\\n", "").Replace("\\r", "").Replace("\\n", "").Replace("\\", "");
            return  JsonConvert.DeserializeObject<ResponseObject>(responseString);
        }



        /// <summary>
        /// Same request and reply handling as webRequestWithParametersCustomer, but with action
        /// rac; used by callLinkToGetEOR.
        /// </summary>
        public static ResponseObject webRequestWithParameters(bool callWithWWW, string parametersString)
        {
            string requestURL = "";

            if (callWithWWW)
            {
                requestURL = "http://www.eor-service.example/api/furs?action=rac&data=";
            }
            else
            {
                requestURL = "http://eor-service.example/api/furs?action=rac&data=";
            }

            string responseString;

            using (WebClient client = new WebClient())
            {
                Byte[] retData = client.UploadValues(requestURL + HttpUtility.UrlEncode(parametersString), new NameValueCollection() 
                { 
                    { "", "" }
                });
                responseString = Encoding.UTF8.GetString(retData);
               
            }
            responseString = responseString.Substring(1, responseString.Length - 2);
            responseString = responseString.Replace("\\r\\n", "").Replace("\\r", "").Replace("\\n", "").Replace("\\", "");
            return JsonConvert.DeserializeObject<ResponseObject>(responseString);
        }

        //---------------------------------------------

        public static bool IsWinXPOrHigher()
        {
            // XP is NT 5.1, so major version 5 needs minor 1 or more, and any major version above
            // 5 qualifies.
            OperatingSystem OS = Environment.OSVersion;
            return (OS.Platform == PlatformID.Win32NT) &&
              ((OS.Version.Major > 5) || ((OS.Version.Major == 5) && (OS.Version.Minor >= 1)));
        }

        public static bool IsWinVistaOrHigher()
        {
            OperatingSystem OS = Environment.OSVersion;
            // Vista is NT 6.0, so Windows 7 (6.1) and later also pass.
            return (OS.Platform == PlatformID.Win32NT) && (OS.Version.Major >= 6);
        }


        /// <summary>
        /// Uploads a file with a multipart POST and reads a status and description from the reply
        /// by position, as callLinkToGetEOR does.
        /// </summary>
        public static bool uploadFile(string fulfilePath)
        {
            DateTime startTime, endTime;
            startTime = DateTime.Now;
            Console.Write("Nalaganje datoteke: ");
            string url = "http://eor-service.example/upload";

            WebClient client = new WebClient();
            // Setting Proxy to null makes WebClient connect directly instead of using the system
            // proxy settings.
            client.Proxy = null;
            byte[] fileContents = client.UploadFile(url, fulfilePath);

            string responseString = Encoding.UTF8.GetString(fileContents);
            // The reply body is wrapped in a span element, and removing its tags leaves the JSON
            // text.
            responseString = System.Text.RegularExpressions.Regex.Replace(responseString, "<span id=\"responseString\">", "").Replace("</span>", "");

            ResponseObject respData = JsonConvert.DeserializeObject<ResponseObject>(responseString);

            int success = 0;
            string descr = "";
            int itt = 0;
            foreach (KeyValuePair<string, string> kvp in respData)
            {
                switch(itt)
                {
                    case 0:
                        success = Convert.ToInt32(kvp.Value);
                        break;
                    case 1:
                        descr = kvp.Value;
                        break;
                }
                itt++;
            }

            // Only WEB_NO_CUSTOMER and WEB_ERROR count as failure; any other status, including
            // WEB_NO_PERMISSION or WEB_NO_CERT, returns true.
            if (success == WEB_NO_CUSTOMER || success == WEB_ERROR)
            {
                Console.Write(descr);
                return false;
            }
            else
            {
                endTime = DateTime.Now;
                Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));
                return true;
            }
        }

        /// <summary>
        /// Sends a file by FTP. The given path is appended to the server root, so the remote name
        /// follows the local path. The file is read as text and sent re-encoded as UTF-8.
        /// </summary>
        public static bool uploadFileFtp(string fulfilePath)
        {
            var request = (FtpWebRequest)WebRequest.Create("ftp://www.eor-service.example/" + fulfilePath);
            request.Method = WebRequestMethods.Ftp.UploadFile;

            request.Credentials = new NetworkCredential("FTP_USER", "FTP_PASSWORD");

            // Copy the contents of the file to the request stream.
            var sourceStream = new StreamReader(fulfilePath);
            var fileContents = Encoding.UTF8.GetBytes(sourceStream.ReadToEnd());
            sourceStream.Close();
            request.ContentLength = fileContents.Length;

            var requestStream = request.GetRequestStream();
            requestStream.Write(fileContents, 0, fileContents.Length);
            requestStream.Close();

            var response = (FtpWebResponse)request.GetResponse();

            response.Close();

            // FTP status 226 means the transfer completed; only the first three characters of the
            // status description are compared, after the response has been closed.
            if (response.StatusDescription.Substring(0, 3).Equals("226"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Validates the arguments and, for the four DBF-based commands, loads the matching row's
        /// inputs into static fields. Apart from a missing or unknown command, every failure
        /// returns ERROR with DBF_ERROR and a description.
        /// </summary>
        public static int checkParametersAndReadDBF(string[] args)
        {
            DateTime startTime, endTime;
            // This local hides the static oznakaR, so the row key read below is not stored in the
            // static field.
            string oznakaR = "";

            startTime = DateTime.Now;

            if (args.Length == 0)
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Napaka pri branju parametrov (ni nobenega).";
                return ERROR;
            }

            // Any value other than the five TYPE_ strings is rejected before the DBF is touched.
            lastType = args[0];
            if (lastType != TYPE_Test && lastType != TYPE_Racun && lastType != TYPE_PoslovniProstor && lastType != TYPE_CertUpload && lastType != TYPE_QR)
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Napaka pri prvem parametru (vrsta ukaza).";
                return ERROR;
            }

            if (lastType == TYPE_PoslovniProstor || lastType == TYPE_Racun || lastType == TYPE_QR || lastType == TYPE_Test)
            {
                try
                {
                    // args[1] is the key matched against field 0; a missing argument throws and is
                    // reported as a second-parameter error.
                    oznakaR = args[1];
                }
                catch
                {
                    lastResponseID = DBF_ERROR;
                    lastErrorDescription = "Napaka pri drugem parametru (oznaka racuna).";

                    return ERROR;
                }

                try
                {
                    Console.Write("Branje datoteke za odziv: ");
                    // POD_DB.dbf is opened from the current working directory, with text read as
                    // code page 1252.
                    dbfFile = new DbfFile(Encoding.GetEncoding(1252));
                    dbfFile.Open("POD_DB.dbf", FileMode.Open);
                    DbfRecord oneRecord = new DbfRecord(dbfFile.Header);



                    // Scans until field 0, trimmed, equals the key. With no match the loop ends
                    // with oneRecord holding the last row read and test_prod still 0, so Main
                    // stops at the NIC check before anything is written.
                    for (int rowIndex = 0; rowIndex < dbfFile.Header.RecordCount; ++rowIndex)
                    {
                        if (false == dbfFile.Read(rowIndex, oneRecord))
                        {
                            break;
                        }

                        if (oneRecord[0].Trim().Equals(oznakaR))
                        {
                            vatNumber = oneRecord[1].Trim();
                            cerSerialNumber = oneRecord[2].Trim();
                            xmlFilePath = oneRecord[3].Trim();
                            // An empty image path marks the row as VKR, which means no ZOI, bar
                            // code or image will be produced.
                            if (oneRecord[4].Trim().Equals(""))
                            {
                                VKR = true;
                            }
                            else
                            {
                                VKR = false;
                                qrImagePath = oneRecord[4].Trim();
                            }

                            // An empty line count gives 2 lines; a non-numeric value throws and is
                            // reported by the catch below.
                            if (oneRecord[11].Trim().Equals(""))
                            {
                                numOfLines = 2;
                            }
                            else
                            {
                                numOfLines = Convert.ToInt32(oneRecord[11].Trim());
                            }
                            // An empty size gives 200; a non-numeric value throws and is reported
                            // by the catch below.
                            if (oneRecord[16].Trim().Equals(""))
                            {                                
                                qrSize = 200;
                            }
                            else
                            {
                                qrSize = Convert.ToInt32(oneRecord[16].Trim());
                            }
                            // The mode field has no default: an empty or non-numeric value throws
                            // and fails the whole read.
                            test_prod = Convert.ToInt32(oneRecord[17].Trim());
                            break;
                        }
                    }
                    dbfRecord = oneRecord;
                    lastResponseID = DBF_NO_ERROR;
                    lastErrorDescription = "";

                    endTime = DateTime.Now;
                    Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));

                    return OK;  
                }
                catch(Exception e)
                {
                    lastResponseID = DBF_ERROR;
                    lastErrorDescription = "Napaka pri branju datoteke za odziv!" + e.Message;
                    return ERROR;
                }
            }

            if (lastType == TYPE_CertUpload)
            {
                // Exactly five arguments are required: command, certificate path, password, issuer
                // VAT and programmer VAT; no DBF is opened for this command.
                if (args.Length != 5)
                {
                    lastResponseID = DBF_ERROR;
                    lastErrorDescription = "Napačno število parametrov (cert)";
                    return ERROR;
                }
                else
                {
                    certFullPath = args[1];
                    password = args[2];
                    vatIzdajatelj = args[3];
                    vatProgramer = args[4];

                    lastResponseID = DBF_NO_ERROR;
                    lastErrorDescription = "";
                    return OK;
                }
            }
            else
            {
                lastResponseID = DBF_ERROR;
                lastErrorDescription = "Neznana napaka pri branju parametrov in dbf datoteke";
                endTime = DateTime.Now;
                Console.WriteLine(Convert.ToInt32((endTime - startTime).TotalMilliseconds));
                return ERROR;
            }
            
        }
      
        //koncaj program, ko uporabnik pritisne vnos
        public static void waitForUserKey()
        {
            Console.WriteLine("------------------------------------");
            Console.WriteLine("Pritisni preslednico za nadaljevanje");
            Console.WriteLine("------------------------------------");
            // ReadKey returns on any key, not only the space bar named in the prompt.
            Console.ReadKey();
        }
        #endregion


    }

    /// <summary>
    /// Holds the string pairs of a web reply, deserialized through the DictionaryWrapperConverter
    /// named in the attribute; callers only enumerate the pairs and take them by position.
    /// </summary>
    [JsonConverter(typeof(DictionaryWrapperConverter))]
    class ResponseObject : IEnumerable
    {
        private Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so a reply repeating a key cannot be built.
        /// </summary>
        public void Add(string key, string value)
        {
            values.Add(key, value);
        }

        /// <summary>
        /// Only the non-generic enumerator is exposed, so callers' foreach loops cast each item to
        /// KeyValuePair&lt;string, string&gt;.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}
