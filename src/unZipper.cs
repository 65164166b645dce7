using System;
using System.IO;
using System.IO.Compression;

namespace DataImporter {
    class unZipper {
        /// <summary>
        /// Unzips all zip files found inside the pollingpath
        /// </summary>
        /// <returns>true or false depending on whether zip has been successfully extracted</returns>
        public bool ZipParser() {
            //Unzips all zips inside pollingpath -> only folders remain
            bool fileExtracted = false;

            // Each archive in the polling directory is extracted into its own
            // "_<ticks>_zipContent" folder, so repeated runs do not collide.
            string[] zipFiles = Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "*.zip");
            foreach (String zippath in zipFiles) {
                //Extract the zip file
                try {
                    using (ZipArchive archive = ZipFile.Open(zippath, ZipArchiveMode.Update)) {

                        string filepath = Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "_" + DateTime.Now.Ticks + "_zipContent");
                        archive.ExtractToDirectory(filepath);
                    }

                    fileExtracted = true;

                } catch (Exception ex) {
                    fileExtracted = false;
                    sharedMethods.Logger("ERROR: Could not extract file from ZIP-Archive\r\n" + ex);
                }

                //Delete the extracted zip
                try {
                    // The archive is deleted whether or not extraction succeeded.
                    sharedMethods.Deleter(zippath);
                } catch (Exception e) {
                    sharedMethods.Logger(e.ToString());
                }
            }


            // Only the last archive's outcome is returned. The result is false when there are no
            // archives.
            return fileExtracted;
        }



    }
}
