/*
 * Downloads the server's full object export as a zip into the polling directory, extracts it and
 * then calls sharedMethods.JsonXmler with the configured web-API stylesheet. The download is named
 * by the current tick count. unZipper's ZipParser then extracts every zip in that directory into
 * its own folder and deletes it. The JsonXmler step runs only when ZipParser reports success,
 * which reflects the last zip it handled.
 */
using System;
using System.IO;
using System.Net;

namespace DataImporter {
    public class wcParser {
        /// <summary>
        /// Receives the FULL JSON-File from the Windchill-Server
        /// </summary>
        /// <returns>True or false depending on success of retrieving</returns>
        public bool ZipGetter() {

            /* GET File */
            HttpWebResponse response = null;
            try {
                response = sharedMethods.WebStream(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_server").Trim(new[] { ' ', '\t', '\r', '\n' }) + "/wtcore/jsp/solrino/GET.jsp?action=GetAllObjectsZipped");
                // A response of any other content type returns false without writing or unzipping
                // anything.
                if (response.ContentType.Contains("application/zip")) {
                    using (var fileStream = File.OpenWrite(Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), DateTime.Now.Ticks + "_wcZip.zip"))) {
                        response.GetResponseStream().CopyTo(fileStream);
                    }

                    response.Close();
                } else {
                    response.Close();
                    return false;
                }
            } catch (Exception e) {
                response?.Close();
                // Download failures are rethrown to the caller, while unzip failures below are
                // only logged and give false.
                throw new Exception("ERROR: Could not get files from Windchill server\r\n" + e);
            }


            /* Unzip */
            unZipper unzipper = new unZipper();
            bool success = false;

            try {
                success = unzipper.ZipParser();
            } catch (Exception e) {
                sharedMethods.Logger("ERROR: Failed to unzip file from Windchill\r\n" + e);
            }

            if (success) {
                return sharedMethods.JsonXmler(false, CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_webapi_xslt").Trim(new[] { ' ', '\t', '\r', '\n' }));
            } else {
                return false;
            }

        }
    }
}
