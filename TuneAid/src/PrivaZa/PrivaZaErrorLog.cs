/*
 * Records errors as rows of an "error" table, saved to one XML file per day under the user's
 * application-data folder, and can upload that file to a report service. writeLog rereads the
 * day's file, appends one row and rewrites the file. sendLog wraps the saved rows in a product
 * envelope and posts them through httpPost, but only when internetConnexionExists reaches the
 * host. Failures while reading, checking or sending are swallowed.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Xml;
using System.Net.Sockets;
using System.Net;

namespace PrivaZa
{
    public class PrivaZaErrorLog : DataSet
    {
        public DataTable errors;

        public string errorsFilePath;

        /// <summary>
        /// The columns are defined first because ReadXml with IgnoreSchema keeps only data that
        /// fits existing columns. The path is fixed once, so an instance kept past midnight goes on
        /// writing to the day it was created.
        /// </summary>
        public PrivaZaErrorLog()
        {
            DataSetName = "PrivaZa";
            errors = Tables.Add("error");
            errors.Columns.Add("id", System.Type.GetType("System.String"));
            errors.Columns.Add("code", System.Type.GetType("System.Int16"));
            errors.Columns.Add("date", System.Type.GetType("System.String"));
            errors.Columns.Add("title", System.Type.GetType("System.String"));
            errors.Columns.Add("user_error_message", System.Type.GetType("System.String"));
            errors.Columns.Add("system_error", System.Type.GetType("System.String"));
            errors.Columns.Add("system_specs", System.Type.GetType("System.String"));

            // init the error file path
            string tmpLogsDir = null;

            tmpLogsDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\TuneAid\logs";

            // if not directory, create one
            if (!Directory.Exists(tmpLogsDir))
                Directory.CreateDirectory(tmpLogsDir);

            // error file is an XML file
            this.errorsFilePath = tmpLogsDir + @"\error_" + DateTime.Now.Day.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Year.ToString() + ".xml";
        }

        public void writeLog(string title, string userErrorMsg, string systemError, string systemSpecs)
        {
            DataRow r = null;

            // clear the current table
            this.errors.Clear();

            // read the log file if it exists
            try
            {
                // Only the error table is emptied beforehand, so each row comes from the file
                // once. If the read throws, the rows already loaded plus the new one are written
                // back over the file.
                if (File.Exists(this.errorsFilePath))
                {
                    this.ReadXml(this.errorsFilePath, XmlReadMode.IgnoreSchema);
                    this.errors = this.Tables["error"];
                }
            }
            catch (Exception)
            {
            }

            // prepare the row
            r = this.errors.NewRow();

            Guid tmpGuid = Guid.NewGuid();
            r["id"] = tmpGuid.ToString().ToUpper();
            r["code"] = 0;
            // All parts are unpadded: month 3, day 5 at 9:07:02 gives "-3-5 9:7:2" after the year.
            r["date"] = DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Day.ToString() + " " + DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString();
            r["title"] = title;
            r["user_error_message"] = userErrorMsg;
            r["system_error"] = systemError;
            r["system_specs"] = systemSpecs;

            // add the error info
            errors.Rows.Add(r);

            // save this error file
            WriteXml(this.errorsFilePath, XmlWriteMode.IgnoreSchema);
        }

        public void sendLog(string productName, string productVersion, string userEMail)
        {

            string dataToPost = null;
            XmlDocument errorLog = null;
            XmlNode dataNode = null;

            try
            {
                if (File.Exists(this.errorsFilePath))
                {
                    // The body is a single form field holding the URL-encoded XML; product, version
                    // and e-mail go into the XML unescaped.
                    dataToPost = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                    dataToPost += "<PrivaZa>";
                    dataToPost += "<product>" + productName + "</product>";
                    dataToPost += "<version>" + productVersion + "</version>";
                    dataToPost += "<sys>win</sys>";
                    dataToPost += "<email>" + userEMail + "</email>";
                    dataToPost += "<errors>";

                    // read the xml file log
                    errorLog = new System.Xml.XmlDocument();
                    // A null resolver stops Load from fetching any external DTD or entity that the
                    // file names.
                    errorLog.XmlResolver = null;
                    errorLog.Load(this.errorsFilePath);

                    // WriteXml uses the DataSetName "PrivaZa" as the root element, so its inner
                    // XML is the list of error rows. A file without that element leaves dataNode
                    // null, and the catch swallows the resulting exception.
                    dataNode = errorLog.SelectSingleNode("//PrivaZa");

                    dataToPost += dataNode.InnerXml;
                    dataToPost += "</errors>";
                    dataToPost += "</PrivaZa>";

                    // The response text returned by httpPost is not used.
                    if (this.internetConnexionExists())
                    {
                        this.httpPost("http://www.reports.example/support/logs_reports.php", "xmlData=" + WebUtility.UrlEncode(dataToPost));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens a TCP connection to port 80 on the report host and closes it at once; any
        /// exception, such as a failed lookup or a refused connection, yields false.
        /// </summary>
        public bool internetConnexionExists()
        {

            TcpClient testConnexion = null;

            try
            {
                testConnexion = new TcpClient("www.reports.example", 80);
                testConnexion.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed response text, or null when sending or receiving throws a
        /// WebException; other exceptions reach the caller.
        /// </summary>
        public string httpPost(string url, string parameters)
        {
            WebRequest req = null;

            req = WebRequest.Create(url);
            req.ContentType = "application/x-www-form-urlencoded";
            req.Method = "POST";

            Byte[] bytes = Encoding.UTF8.GetBytes(parameters);

            Stream os = null;

            try
            {
                                // ContentLength counts UTF-8 bytes, not characters, so it stays
                                // correct for multi-byte text.
                                req.ContentLength = bytes.Length;
                os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
            }
            catch (WebException)
            {
                //something wrong just return as there's nothing to be read (not error just a non response)
                return null;
            } finally{
                // Closing the request stream completes the body before GetResponse is called.
                if (os != null)
                os.Close();
            }
            try
            {
                using WebResponse rsp = req.GetResponse();
                if (rsp == null) return null;
                StreamReader rspStr = new StreamReader(rsp.GetResponseStream());
                return rspStr.ReadToEnd().Trim();
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
