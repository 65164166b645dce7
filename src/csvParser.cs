using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DataImporter
{
    /// <summary>
    /// Reads every *.csv file in the polling folder and turns each data line into a dictionary
    /// through the template. The accepted lines of one file are handed to GenerateObject together.
    /// </summary>
    public class csvParser
    {
        /// <summary>
        /// Keys are field names. Values are column indexes, or column header names when the header
        /// option is set. The dictionary is static, so all instances share it.
        /// </summary>
        private static Dictionary<string, string> csvStartTemplate = new Dictionary<string, string>();     //template defined by rulefile
        /// <summary>
        /// Recopied from csvStartTemplate at the start of every file, so changes made by a header
        /// never carry over to the next file.
        /// </summary>
        private Dictionary<string, string> csvWorkTemplate = new Dictionary<string, string>(csvStartTemplate);     //template used for each line
        /// <summary>
        /// Highest column index in the template. A line needs more than maxValue atoms; with
        /// maxValue 4 that means at least 5.
        /// </summary>
        private int maxValue;
        private List<string> CsvFilePathList = new List<string>();      //list of all csv files in directory
        private List<string> CsvFileLineList = new List<string>();      //list of all raw csv lines in current file
        private List<string> CsvLineAtoms = new List<string>();         //individual atoms of current line
        private List<Dictionary<string, string>> RawObjectDicList = new List<Dictionary<string, string>>(); //list of all meaningful objects from csv

        /////////////////
        ///   Methods
        /////////////////

        public bool HandleCsv()
        {
            try
            {
                if (!GetTemplate())                 //Templatefile could not be properly opened/parsed
                {
                    sharedMethods.Logger("ERROR: Invalid template\r\n");
                    return false;
                }
                else
                {
                    return ReadCsv();

                }
            }
            catch (Exception ex)
            {
                sharedMethods.Logger("ERROR: Could not read csvFiles\r\n" + ex);
                return false;
            }
        }
        /// <summary>
        /// Checks all three options before returning, so every missing one is logged in a single
        /// run.
        /// </summary>
        public bool TestPreReq()
        {
            bool boolTmp = true;
            if (String.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_csv_rule_file").Trim(' ', '\t', '\r', '\n')) || !File.Exists(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_csv_rule_file").Trim(' ', '\t', '\r', '\n')))
            {
                sharedMethods.Logger("ERROR: ConfigOption \"gtl_dataimporter_csv_rule_file\" does not exist or is defined wrong");
                boolTmp = false;
            }
            if (String.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_csv_header_bool")))
            {
                sharedMethods.Logger("ERROR: ConfigOption \"gtl_dataimporter_csv_header_bool\" is not defined");
                boolTmp = false;
            }
            if (String.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_csv_separator_char")))
            {
                sharedMethods.Logger("ERROR: ConfigOption \"gtl_dataimporter_csv_separator_char\" is not defined");
                boolTmp = false;
            }
            return boolTmp;
        }

        /// <summary>
        /// Each rule line must be "key=value" with exactly one '='. A blank line, or a line without
        /// '=', fails the whole template. A duplicate key also fails it, either through ContainsKey
        /// or because Add throws on the trimmed key.
        /// </summary>
        private bool GetTemplate()
        {

            try
            {
                // Rules of an earlier call are dropped, so each call reads the rule file afresh.
                csvStartTemplate.Clear();
                var lines = File.ReadLines(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_csv_rule_file"));
                foreach (var line in lines)                     //detect TemplateRules
                {
                    string[] keyVal = line.Split('=');
                    if (!String.IsNullOrWhiteSpace(keyVal[0]) && !String.IsNullOrWhiteSpace(keyVal[1]) && !csvStartTemplate.ContainsKey(keyVal[0]) && keyVal.Count() == 2)
                    {
                      csvStartTemplate.Add(keyVal[0].Trim(' ', '\t', '\r', '\n'), keyVal[1].Trim(' ', '\t', '\r', '\n'));
                             sharedMethods.Logger(keyVal[0] + " = " + keyVal[1]);
                    }
                    else
                    {
                        return false;
                    }

                }
                sharedMethods.Logger("\r\n");
                // Without a header, the values must already be integer positions, so they are
                // checked here. With a header they are column names, checked per file after
                // HeaderTransform.
                if (!CfgParser.GetInstance().GetConfigoptionAsBool("gtl_dataimporter_csv_header_bool"))
            {
                    return MinPositionsTemplate(csvStartTemplate);
                }
                return true;                                    //Template parsed fine
            }

            catch (Exception ex)
            {
                sharedMethods.Logger("ERROR: Template file has wrong format\r\n" + ex);
                return false;
            }

        }

        private bool ReadCsv()
        {
            try
            {
                // A bad sleeptime value is only logged; the import still goes ahead.
                Thread.Sleep(CfgParser.GetInstance().GetConfigoptionAsInt("gtl_dataimporter_sleeptime_int"));
            }
            catch (Exception ex)
            {
                sharedMethods.Logger("ERROR: Badly set sleeptime\r\n" + ex + "\r\nPlease check if your data has been imported properly");
            }
            // GetFiles lists only the top level of the polling folder.
            foreach (string file in Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "*.csv"))
            {
                CsvFilePathList.Add(file);
            }

            //initialize progress-report
            double partsDouble = 0;
            bool needReport = false;    //the progress report will only be shown, if there are enough lines
            int j = 1;                  //counts, how often the "." symbol has been printed


            for (int i = 0; i < CsvFilePathList.Count; i++)                                      //for each recognized csv file
            {
                
                CsvFileLineList.AddRange(File.ReadLines(CsvFilePathList[i]));
                csvWorkTemplate = new Dictionary<string, string>(csvStartTemplate);

                //Just the progress-report
                Console.Write("Reading CSV-File: " + Path.GetFileName(CsvFilePathList[i]));
                // With 9 lines this gives 3.0, and dots are printed when the line index reaches 3
                // and 6.
                partsDouble = CsvFileLineList.Count / 3.0;             //gets the size of each of the 3 sectors
                if (partsDouble * 3 >= 3)           //if there is at least one line, the progress dots are printed
                    needReport = true;
                //report end

                for (int j2 = 0; j2 < CsvFileLineList.Count; j2++)                              //separate lines into lists
                {
                    

                Dictionary<string, string> ObjectDic = new Dictionary<string, string>();        //dictionary for one line of csv

                    

                    CsvFileLineList[j2] = CsvFileLineList[j2].Trim(' ', '\t', '\r', '\n');      //trim whitespaces from beginning and end of each csv line

                    // A line is used if it holds the separator, or if the template has fewer than
                    // two keys, because a single column needs no separator. With two or more keys,
                    // an empty line fails here and the file is moved to the error folder.
                    if (CsvFileLineList[j2].Contains(CfgParser.GetInstance().GetConfigoptionsAsChar("gtl_dataimporter_csv_separator_char")) || csvStartTemplate.Keys.Count < 2)     //Check if line is empty or has enough
                    {
                        

                        try
                        {
                            // Separate throws on an odd number of quote characters in the line.
                            CsvLineAtoms = Separate(CsvFileLineList[j2]);              //the csv line will be separated in substrings here
                        }

                            catch (Exception ex)                                              //stop parsing file, if line has wrong amount of textqualifieres
                            {
                                sharedMethods.Logger(ex + "\\r\\nin this line:\r\n" + CsvFileLineList[j2] + "\\r\\nof current file:\r\n" + CsvFilePathList[i]);
                                sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                                // After FileClear, RawObjectDicList is empty, so nothing from this
                                // file reaches GenerateObject.
                                FileClear();                                                          //this will always clear after the first line. If we continue with this file, it would be all screwed up.
                                break;
                            }                                                          

                        // The first line of a file only builds the template and is never imported.
                        // continue skips the atom clearing and the progress report.
                        if (CfgParser.GetInstance().GetConfigoptionAsBool("gtl_dataimporter_csv_header_bool") && j2 == 0)       //headerline transformation, also if templateimport fails
                        {
                            // A template key whose name is not in the header keeps that name as
                            // its value. MinPositionsTemplate cannot parse it, so the file is
                            // rejected.
                            csvWorkTemplate = HeaderTransform(CsvLineAtoms);            //for this, File MUST have an according header
                            if (!MinPositionsTemplate(csvWorkTemplate))
                            {
                                sharedMethods.Logger("ERROR: Headerline\r\n" + CsvFileLineList[j2] + "\\r\\nin file\r\n" + CsvFilePathList[i] + "\\r\\ndoes not fit into the current template");
                                sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                                FileClear();                                           //this will always clear after the first line. If we continue with this file, it would be all screwed up.
                                break;
                            }
                        continue;
                    }
                        
                    // Index maxValue must exist, so Count has to exceed it. A header with fewer
                    // columns than the template needs also fails here on the next line.
                    if (CsvLineAtoms.Count <= maxValue)      //Check if line has enough atoms, with IF the header has less atoms than the maxvalue of template: ERROR
                    {
                        sharedMethods.Logger("ERROR: CSV-line\r\n" + CsvFileLineList[j2] + "\\r\\nin file\r\n" + CsvFilePathList[i] + "\\r\\ndoes not contain the right amount of separators");
                        sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                        FileClear();                                          //this will always clear after the first line. If we continue with this file, it would be all screwed up.
                            break;
                        }
                        // for all template attributes 
                        foreach (string val in csvWorkTemplate.Keys)                        //for each entry of csvTemplate (for each needed parameter in csv)
                        {
                            try
                            {
                                // The template value is the column index. With name=2, the line
                                // a;b;c stores name=c.
                                ObjectDic.Add(val, CsvLineAtoms[Convert.ToInt32(csvWorkTemplate[val])].Trim(' ', '\t', '\r', '\n'));      //each parameter of that line from the according position will be saved into dictionary
                            }

                            catch (Exception e)
                            {
                                sharedMethods.Logger("ERROR: At least one key or value doesn't fit the necessary format in file\r\n" + CsvFilePathList[i] + "\\r\\nline\r\n" + CsvFileLineList[j2] + "\\r\\n" + e);
                                sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                                FileClear();
                                break;
                            }
                            
                        }
                        // FileClear above has emptied the line list; the file is already moved.
                        if (!CsvFileLineList.Any())
                        {
                            break;
                        }

                        //after line read correctly, create dictionary
                        if (ObjectDic.ContainsKey("name") || ObjectDic.ContainsKey("Name") || CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_reverse_lookup_parameter") != "" && ObjectDic.ContainsKey(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_reverse_lookup_parameter")))
                        {
                            // A line is kept only if it has "name", "Name" or the configured
                            // reverse lookup key. Otherwise the whole file goes to the error
                            // folder.
                            RawObjectDicList.Add(ObjectDic);

                        }
                        else
                        {
                            sharedMethods.Logger("ERROR: Line \r\n" + CsvFileLineList[j2] + "\r\nin File\r\n" + Path.GetFileName(CsvFilePathList[i]) + "\r\ndoes not contain the necessary attribute \"name\"");
                        sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                        FileClear();
                            break;
                        }

                        // Thumbnail values are logged as a placeholder, not as full base64 text.
                        TemplateOutput(ObjectDic);                                          //Console output of templates

                    }
                    else
                    {
                        sharedMethods.Logger("ERROR: Line\r\n" + CsvFileLineList[j2] + "\r\nin file " + Path.GetFileName(CsvFilePathList[i]) + " does not contain the right Separator: \"" + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_csv_separator_char") + "\"");
                        sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                        FileClear();                                         //this will always clear after the first line. If we continue with this file, it would be all screwed up.
                        break;
                    }

                        // Cleared so the next line starts with no atoms from this one.
                        CsvLineAtoms.Clear();                               //csvLine 'dump'
                    
                        ///////////////////////
                        // the progress report
                        ///////////////////////
                        if (needReport && j2 >= (partsDouble * j))
                    {
                        j++;
                        Console.Write(".");
                    }

                }///csv-lines

                //only if there are any better entries then the ERROR-rows eg.header etc.
                try
                {
                    // GenerateObject runs once per file, with all lines accepted from it. If it
                    // throws, the file is moved to the error folder.
                    if (RawObjectDicList.Any())
                    {
                        sharedMethods sm = new sharedMethods();
                        sm.GenerateObject(RawObjectDicList, CsvFilePathList[i] );                //if no error occured, import to the database
                    }
                }
                catch (Exception e)
                {
                    sharedMethods.Logger("ERROR: At least one line of file\r\n" + CsvFilePathList[i] + "\\r\\ncould not be transformed into a tblObject\r\n" + e);
                    sharedMethods.FileMove(CsvFilePathList[i], CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_error_dir"));
                }

                    // Per-file state is reset here; csvWorkTemplate is rebuilt from
                    // csvStartTemplate for the next file.
                    RawObjectDicList.Clear();                    //One file completely parsed, preparing for next file
                    csvWorkTemplate.Clear();
                    CsvFileLineList.Clear();



                //more progress-report
                if (!needReport)
                {
                    Console.Write("...");
                }
                Console.Write("100%");
                Console.WriteLine();
                j = 1;              //to recount the progress dots

            }//files

            // true means csv files are still in the polling folder after this pass; false means
            // none are left.
            if (Directory.GetFiles(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "*.csv").Any())
            {
                return true;
            }
            return false;
            
        }

         ////////////////////////
                  //  Methods
         ////////////////////////


        private Dictionary<string, string> HeaderTransform(List<string> headerAtoms)                        //Parses contents of headerfile into valid csv- template
        {
            //In: attributes of String[] Headerline
            //out: csvWorkTemplate with the column positions found in the header
            //keeps the keys, only changes values (end of template)

            foreach (string key in csvStartTemplate.Keys.ToList())               //for each defined Template.Key
            {
                // Header cells are trimmed and matched without case. If a name appears twice, the
                // last column wins: name=Title with header "id;TITLE" gives name=1.
                for (int i = 0; i < headerAtoms.Count; i++)                         //for each attribute of headerfile
                {
                    if (csvStartTemplate[key].ToLower().Equals(headerAtoms[i].ToLower().Trim()))                     //copy column-position
                    {
                        csvWorkTemplate[key] = i.ToString();                             //header column-position accordingly
                    }
                }
            }
            // Returns the instance field itself, so callers and later reads share the same
            // dictionary.
            return csvWorkTemplate;
        }

        /// <summary>
        /// Returns false at the first value that is not an integer. As a side effect, sets maxValue
        /// to the highest index: {name=2, id=0, price=5} gives 5. An empty template gives 0 and
        /// true.
        /// </summary>
        private bool MinPositionsTemplate(Dictionary<string, string> template)
        {
            //In: csvWorkTemplate
            //out: control if csvWorkTemplate can be used, otherwise sets bool to false
            int tmp;
            maxValue = 0;
            foreach (string key in template.Keys.ToList())
            {
                if (Int32.TryParse(template[key], out tmp))                   //Check if Template values are valid Integers, if not valuetype is wrong
                {
                    if (maxValue < tmp)
                    {
                        maxValue = tmp;
                    }                                               //maxValue = atom doesn't start from zero
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        private void TemplateOutput(Dictionary<string, string> returnTemplate)                         //Template Outprint for Logger
        {
            foreach (string key in returnTemplate.Keys)                      //for each csvTemplate row
            {
                // The key is matched without case. Values starting with "OR:" are still printed in
                // full.
                if (key.ToLower() == "thumbnail" && !returnTemplate[key].StartsWith("OR:"))
                {
                    sharedMethods.Logger(key + " = [base64 bytes]");                                        //don't print out all the basecode64, this is just ugly
                }
                else
                {
                    sharedMethods.Logger(key + " = " + returnTemplate[key]);                                //print out row "key = value"
                }
            }
            sharedMethods.Logger("\r\n");                                                                   //\n
        }

        /// <summary>
        /// csvWorkTemplate is left as is; it is recopied when the next file starts.
        /// </summary>
        private void FileClear()                                                                            //is called if csvfile can't be parsed properly
        {
            CsvLineAtoms.Clear();                          //prepare for next file
            CsvFileLineList.Clear();
            RawObjectDicList.Clear();
        }

        /// <summary>
        /// Splits on the separator, then rejoins pieces while their quote count is odd, so
        /// separators inside quotes stay in the field. With ';', the line a;"b;c";"d""e" gives a,
        /// b;c and d"e.
        /// </summary>
        private List<string> Separate(string _line)                       //TestMethod for Textqualifier strings. 
        {
            List<string> returnList = new List<string>();

            string[] parts = _line.Split(CfgParser.GetInstance().GetConfigoptionsAsChar("gtl_dataimporter_csv_separator_char"));

                                    //check if it contains an even amount of textqualifiers: (x%2)
                                    if (_line.Count(x => x == '"') % 2 == 0)
                                    {
                                        string tmpPart = "";
                                        for (int i = 0; i < parts.Count(); i++)
                                        {
                                            // The separator is put back only between pieces that
                                            // are joined. An empty field gives "" with an even
                                            // count and is added at once.
                                            tmpPart += (tmpPart != "" ? Convert.ToString(CfgParser.GetInstance().GetConfigoptionsAsChar("gtl_dataimporter_csv_separator_char")) : "") + parts[i];
                                            if (tmpPart.Count(x => x == '"') % 2 == 0)     //this ensures that this will only been added and cleared, when it's the last part!
                                            {
                                                // A field wrapped in quotes loses the outer pair,
                                                // and doubled quotes become single ones; "" on its
                                                // own becomes an empty field.
                                                if (tmpPart.Count() >= 2 && tmpPart.First() == '"' && tmpPart.Last() == '"')
                                                {
                                                    returnList.Add(tmpPart.Substring(1, tmpPart.Count() - 2).Replace("\"\"", "\""));            //the combined splitted part
                                                }
                                                else
                                                {
                                                    // Doubled quotes are collapsed in unwrapped fields
                                                    // too.
                                                    returnList.Add(tmpPart.Replace("\"\"", "\""));
                                                }

                                                tmpPart = "";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        //stop parsing file, if line has wrong amount of textqualifieres until file is finished this line will be missed
                                        throw new Exception("ERROR: There is an odd number of textqualifieres");

                                    }
            
            return returnList;
        }
    }
}
