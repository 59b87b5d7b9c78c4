/*
 * Runs one fiscal request per invocation: args[0] picks an echo test, an invoice or a
 * business-premise record, and for each of them args[1] selects a row of POD_DB.dbf holding the
 * tax number, certificate serial, input XML path, image path and output settings. The certificate
 * and connection mode from that row build a TaxService, which sends the loaded XML document. The
 * outcome, and for invoices the unique invoice ID, protective mark, barcode value and barcode
 * lines, is written back into that same row by saveToDBF, which also closes the table, so the row
 * read in Main must stay current until then. Failures write one message to DavBlag.log, replacing
 * its earlier contents, and end the run.
 */
using System;
using System.IO;
using System.Text;
using MNet.SLOTaxService;
using MNet.SLOTaxService.Services;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using SocialExplorer.IO.FastDBF;

namespace taxtest
{
    class Program
    {
        //parametri ki smo jih dobili
        public static string TYPE_Test = "test";
        public static string TYPE_Racun = "rac";
        public static string TYPE_PoslovniProstor = "pp";

        /// <summary>
        /// Values of column 17 of the matched row: 0 stops the run before the certificate lookup, 1
        /// selects test settings and 2 production settings.
        /// </summary>
        public static int NIC = 0;
        public static int TEST = 1;
        public static int PRODUKCIJA = 2;

        public static string StatusCode1 = "S001";
        public static string StatusCode2 = "S002";
        public static string StatusCode3 = "S003";
        public static string StatusCode4 = "S004";
        public static string StatusCode5 = "S005";
        public static string StatusCode6 = "S006";
        public static string StatusCode7 = "S007";
        public static string StatusCode8 = "S008";
        public static string StatusCode100 = "S100";

        /// <summary>
        /// Stored as the status in column 6 when the certificate lookup or the XML load fails.
        /// </summary>
        public static string ERROR_NO_CERT = "X1";
        public static string ERROR_NO_XML = "X2";

        /// <summary>
        /// Steps run in a fixed order (read row, find certificate, load XML, send, save) and each
        /// prints its duration in milliseconds, measured from t1, which is reset after every step,
        /// while t0 times the whole run.
        /// </summary>
        static void Main(string[] args)
        {
            DateTime t0 = DateTime.Now;
            DateTime t1 = DateTime.Now;
            TimeSpan time;
            // These stay null until the row is read.
            DbfRecord dbfRecord = null;
            DbfFile dbfFile = null;

            //parametri
            string vrstaUkaza = "";
            string oznakaRacuna = "";
            string davcnaStevilka = "";
            string stevilkaCertifikata = "";
            string inputXML = "";
            string qrImagePath = "";
            // Defaults used when no row matches; a matching row overwrites them from columns 11,
            // 16 and 17. With the default slConnection of 0 the run stops at the connection check.
            int numOfLines = 4;
            int qrWidthHeight = 100;
            int slConnection = 0;

            //data for response
            string status = "";
            string errorCode = "";
            string success = "";
            string EOR = "";
            string ZOI = "";
            string barkoda = "";

            //qr
            string[] qrLines = new String[] { "", "", "", "" };

            Console.WriteLine("Preverjanje parametrov");
            if (args.Length == 0)                                                   // 1. preverjanje parametrov , da smo dobil vse parametre
            {
                writeToResponsFile("DavBlag.log", "Napaka pri branju parametrov (ni nobenega).");
                Console.WriteLine("Napaka pri branju parametrov (ni nobenega).!");
                Console.WriteLine("Pritisni tipko za nadaljevanje in program se bo ustavil!");
                Console.ReadKey();
                return;
            }

            vrstaUkaza = args[0];                                                     // 2 preverjanje vrste ukaza če so pač pravi parametri

            if (vrstaUkaza != TYPE_Test && vrstaUkaza != TYPE_Racun && vrstaUkaza != TYPE_PoslovniProstor)
            {
                writeToResponsFile("DavBlag.log", "Napaka pri prvem parametru (vrsta ukaza).");
                Console.WriteLine("Napaka pri prvem parametru (vrsta ukaza).");
                Console.WriteLine("Pritisni tipko za nadaljevanje in program se bo ustavil!");
                Console.ReadKey();
                return;
            }

            if (vrstaUkaza == TYPE_PoslovniProstor || vrstaUkaza == TYPE_Racun || vrstaUkaza == TYPE_Test)             // 3 če gre bodisi za račun ali pa za poslovni prostor, najdemo pravi račun v datoteki račun
            {

                // With only one argument, args[1] throws IndexOutOfRangeException, which is
                // reported here as a missing second parameter.
                try
                {
                    oznakaRacuna = args[1];
                }
                catch (Exception)
                {
                    writeToResponsFile("DavBlag.log", "Napaka pri drugem parametru (oznaka racuna).");
                    Console.WriteLine("Napaka pri drugem parametru (oznaka racuna).");
                    Console.WriteLine("Pritisni tipko za nadaljevanje in program se bo ustavil!");
                    Console.ReadKey();
                    return;
                }

                try                                                      //3.1 branje odgovornih datotek in parametra povezave
                {
                    Console.Write("Branje datoteke za odziv: ");
                    dbfFile = new DbfFile(Encoding.GetEncoding(1252)); //reads accent marks
                    // The table stays open from here until saveToDBF updates the matched row and
                    // closes it.
                    dbfFile.Open("POD_DB.dbf", FileMode.Open);
                    dbfRecord = new DbfRecord(dbfFile.Header);

                    // Scans rows in order and stops at the first whose trimmed column 0 equals
                    // args[1]; dbfRecord is then left holding that row for the later update.
                    for (int i = 0; i < dbfFile.Header.RecordCount; i++)
                    {
                        if (!dbfFile.Read(i, dbfRecord))
                        {
                            break;
                        }

                        if (dbfRecord[0].Trim() == oznakaRacuna)
                        {
                            davcnaStevilka = dbfRecord[1].Trim();
                            stevilkaCertifikata = dbfRecord[2].Trim();
                            inputXML = dbfRecord[3].Trim();
                            qrImagePath = dbfRecord[4].Trim();
                            // An empty or non-numeric value in column 11, 16 or 17 makes
                            // Convert.ToInt32 throw, which the catch below logs before ending the
                            // run.
                            numOfLines = Convert.ToInt32(dbfRecord[11].Trim());
                            qrWidthHeight = Convert.ToInt32(dbfRecord[16].Trim());
                            slConnection = Convert.ToInt32(dbfRecord[17].Trim());
                            break;
                        }

                    }
                }
                catch (Exception ex)
                {
                    writeToResponsFile("DavBlag.log", "Napaka pri branju datoteke za odziv!");
                    Console.WriteLine("Napaka pri branju datoteke za odziv!" + ex.Message);
                    return;
                }

            }
            // Prints the elapsed milliseconds of the step just finished and restarts the step
            // timer.
            time = DateTime.Now - t1;
            Console.WriteLine(Convert.ToInt32(time.TotalMilliseconds));
            t1 = DateTime.Now;

            // preverjanje strežnika
            if (slConnection == NIC)
            {
                writeToResponsFile("DavBlag.log", "Napaka pri parametrih. Vrsta komunikacije mora biti test ali pa produkcija!");
                Console.WriteLine("Napaka pri parametrih. Vrsta komunikacije mora biti test ali produkcija!");
                dbfFile.Close();
                return;
            }

           
            //iskanje certifikata
            Console.Write("Iskanje certifikata: ");
            Certificates certificates = new Certificates();                 //4 iskanje certifikata
            System.Security.Cryptography.X509Certificates.X509Certificate2 x509Cert = null;
            // The certificate is first looked up by the serial from column 2; only if that throws
            // is it looked up by the tax number from column 1.
            try
            {
                x509Cert = certificates.GetBySerialNumber(stevilkaCertifikata);
            }
            catch (Exception)
            {
                try
                {
                    x509Cert = certificates.GetByTaxNumber(davcnaStevilka);
                }
                catch (Exception ex)
                {
                    // Both lookups failed, so the row gets errorCode "9", status X1 and the
                    // message, with no invoice data and no barcode lines, before the run ends.
                    errorCode = "9";
                    status = ERROR_NO_CERT;
                    success = "Napaka pri iskanju certifikata" + ex.Message;
                    writeToResponsFile("DavBlag.log", "Napaka pri iskanju certifikata: " + ex.Message);
                    Console.WriteLine("Napaka pri iskanju certifikata: " + ex.Message);
                    saveToDBF(dbfFile, dbfRecord, errorCode, status, success, "", "", "", null, 0);
                    Console.ReadKey();
                    return;
                }
            }
            time = DateTime.Now - t1;
            Console.WriteLine(Convert.ToInt32(time.TotalMilliseconds));
            t1 = DateTime.Now;
            Console.Write("Preverjanje datoteke xml: ");
            Settings settings = null;
            TaxService taxService = null;
            // Builds test or production settings from slConnection around the certificate just
            // found.
            if (slConnection == TEST)
            {
                settings = Settings.CreateTestSettings(x509Cert);
            }
            else if (slConnection == PRODUKCIJA)
            {
                settings = Settings.CreateProductionSettings(x509Cert);
            }

            taxService = TaxService.Create(settings);
            XmlDocument xmlDoc = null;

            try                                                                     //5 branje XML datoteke
            {
                xmlDoc = new XmlDocument();
                // inputXML is the path from column 3; a missing or malformed file is stored as
                // status X2 with errorCode "9".
                xmlDoc.Load(inputXML);
            }
            catch (Exception ex)
            {
                errorCode = "9";
                success = "Napaka pri branju xml datoteke:" + ex.Message;
                status = ERROR_NO_XML;

                writeToResponsFile("DavBlag.log", "Napaka pri branju xml datoteke:" + ex.Message);
                Console.WriteLine("Napaka pri branju xml datoteke: " + ex.Message);
                saveToDBF(dbfFile, dbfRecord, errorCode, status, success, "", "", "", null, 0);
                Console.ReadKey();
                return;

            }
            time = DateTime.Now - t1;
            Console.WriteLine(Convert.ToInt32(time.TotalMilliseconds));
            t1 = DateTime.Now;
            MNet.SLOTaxService.Messages.ReturnValue returnValue = null;
            Console.Write("Pošiljanje na furs: ");
            // Each command sends the same loaded document through a different service call and
            // records "1" and "OK" on success.
            if (vrstaUkaza.Equals(TYPE_Test))                   // 6 pošiljanje na furs  //test, racun, posl premise
            {
                returnValue = taxService.SendEcho(xmlDoc);
                if (returnValue.Success == true)
                {
                    errorCode = "1";
                    success = "OK";
                }
                else
                {
                    errorCode = "9";
                    // On failure, status takes the four characters of ErrorMessage starting at
                    // index 1, so a message "xABCD..." stores "ABCD", while the full message goes
                    // to column 7.
                    status = returnValue.ErrorMessage.Substring(1, 4);
                    success = "Napaka test: " + returnValue.ErrorMessage;
                }
            }

            else if (vrstaUkaza.Equals(TYPE_Racun))
            {
                returnValue = taxService.SendInvoice(xmlDoc);
                // Barcode data is built from the invoice document itself before the result is
                // checked, so it is available on both outcomes.
                BarCodes barCodes = BarCodes.Create(xmlDoc);
                if (returnValue.Success == true)
                {
                    errorCode = "1";
                    success = "OK";
                    EOR = returnValue.UniqueInvoiceID;
                    // EOR must be read before returnValue is reused for the protective-mark
                    // result, which supplies ZOI.
                    returnValue = taxService.CalculateProtectiveMark(xmlDoc);
                    ZOI = returnValue.ProtectedID;
                    barkoda = barCodes.BarCodeValue;
                    // saveToDBF later copies the first numOfLines entries of these lines into
                    // columns 12 onward.
                    qrLines = barCodes.GetBarCode128Lines(numOfLines);

                    ImageFormat format = ImageFormat.Png;
                    // qrImagePath is the path the image is saved to, and its extension picks the
                    // format; matching is case-sensitive, so "qr.JPG" or an unlisted extension
                    // keeps PNG.
                    switch (System.IO.Path.GetExtension(qrImagePath))          // created qr extension
                    {
                        case ".png": format = ImageFormat.Png; break;
                        case ".jpeg": format = ImageFormat.Jpeg; break;
                        case ".jpg": format = ImageFormat.Jpeg; break;
                        case ".bmp": format = ImageFormat.Bmp; break;
                        case ".gif": format = ImageFormat.Gif; break;

                    }
                    // The size argument is qrWidthHeight from column 16, default 100.
                    Image qr = barCodes.DrawQRCode(qrWidthHeight, format);
                    qr.Save(qrImagePath);

                }
                else
                {
                    // On a failed send, ZOI comes from the send's own returnValue and no EOR is
                    // set; the image is still drawn and saved before the failure is recorded.
                    ZOI = returnValue.ProtectedID;
                    barkoda = barCodes.BarCodeValue;
                    qrLines = barCodes.GetBarCode128Lines(numOfLines);


                    ImageFormat format = ImageFormat.Png;
                    switch (System.IO.Path.GetExtension(qrImagePath))          // created qr extension
                    {
                        case ".png": format = ImageFormat.Png; break;
                        case ".jpeg": format = ImageFormat.Jpeg; break;
                        case ".jpg": format = ImageFormat.Jpeg; break;
                        case ".bmp": format = ImageFormat.Bmp; break;
                        case ".gif": format = ImageFormat.Gif; break;

                    }
                    Image qr = barCodes.DrawQRCode(qrWidthHeight, format);
                    qr.Save(qrImagePath);

                    errorCode = "9";
                    // Same four-character cut as in the echo branch.
                    status = returnValue.ErrorMessage.Substring(1, 4);
                    success = "Napaka racun: " + returnValue.ErrorMessage;
                }
            }
            else if (vrstaUkaza.Equals(TYPE_PoslovniProstor))
            {
                returnValue = taxService.SendBusinessPremise(xmlDoc);
                if (returnValue.Success == true)
                {
                    errorCode = "1";
                    success = "OK";
                }
                else
                {
                    errorCode = "9";
                    status = returnValue.ErrorMessage.Substring(1, 4);
                    success = "Napaka pp: " + returnValue.ErrorMessage;
                }
            }

            else
            {
                return;
            }

            time = DateTime.Now - t1;

            Console.WriteLine(Convert.ToInt32(time.TotalMilliseconds));
            t1 = DateTime.Now;
            Console.Write("Shranjevanje podatkov v datoteko za odziv: ");                           //8 shranjevanje v bazo




            // Writes the outcome into the row matched earlier and closes the table.
            try
            {
                saveToDBF(dbfFile, dbfRecord, errorCode, status, success, EOR, ZOI, barkoda, qrLines, numOfLines);
            }
            catch (Exception ex)
            {
                writeToResponsFile("DavBlag.log", "Napaka pri shranjevanju podatkov v bazo");
                Console.WriteLine("Napaka pri shranjevanju podatkov v bazo: " + ex.Message);
                Console.ReadKey();
                return;
            }
            time = DateTime.Now - t1;
            Console.WriteLine(Convert.ToInt32(time.TotalMilliseconds));

            time = DateTime.Now - t0;
            Console.WriteLine("Skupaj: " + Convert.ToInt32(time.TotalMilliseconds));
        }

        /// <summary>
        /// Deletes any earlier file first, so DavBlag.log holds only the latest message, without a
        /// timestamp.
        /// </summary>
        private static void writeToResponsFile(string path, string message)
        {
            if (File.Exists(path))
                File.Delete(path);


            FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            sw.Write(message);
            sw.Close();
        }

        //da lahko najde data od VRja
        public static void GetDataTableDBF(string strFileName)
        {
            System.Data.Odbc.OdbcConnection con = new System.Data.Odbc.OdbcConnection("Driver={Microsoft Visual FoxPro Driver};" + "SourceType=DBF;" + "SourceDB=" + System.IO.Path.GetFullPath(strFileName).Replace(System.IO.Path.GetFileName(strFileName), "") + ";Exclusive=No");
            con.Open();
            string SQLCommand = "SELECT * FROM [" + System.IO.Path.GetFileName(strFileName).Replace("]", "]]") + "]";
            System.Data.Odbc.OdbcDataAdapter da = new System.Data.Odbc.OdbcDataAdapter(SQLCommand, con);
            System.Data.DataSet ds = new System.Data.DataSet();
            da.Fill(ds);
            con.Close();
        }



        //save routine
        //shranjevanje v bazo

        public static void saveToDBF(DbfFile dbfFile, DbfRecord dbfRecord, string responseID, string responseCode, string responseDesc, string EOR, string ZOI, string barkoda, string[] qrLines, int numOfLines)
        {
            dbfRecord[5] = responseID;
            dbfRecord[6] = responseCode;
            dbfRecord[7] = responseDesc;
            dbfRecord[8] = EOR;
            dbfRecord[9] = ZOI;
            dbfRecord[10] = barkoda;

            int index = 12;
            for (int i = 0; i < numOfLines; i++)
            {
                dbfRecord[index] = qrLines[i];
                index++;
            }

            // Update writes the record back at the position Main last read it from, so no other
            // row may be read between the lookup and this call; Close then ends the file session.
            dbfFile.Update(dbfRecord);
            dbfFile.Close();
        }
    }
}
