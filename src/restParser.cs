using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace DataImporter
{
    /// <summary>
    /// Imports Data over the Rest-Api into a local environment
    /// Config-Switch: "gtl_dataimporter_rest_query_days" gets the amount of days which limits the queryamount, if its set to 0 and has no value then it will be ignored
    /// Config-Switch: "gtl_dataimporter_wc_rest_query" gets the url to import Data from the rest-api
    /// </summary>
    internal class restParser
    {
        /// <summary>
        /// Gets all Data in a JSON file.
        /// </summary>
        /// <returns>
        /// True if successful
        /// false if no file is existent
        /// </returns>
        public bool RestGetter()
        {
            try
            {
                JObject queryResult = new JObject();
                int queryInt;
                int queryDays;
                string resultJson = "";

                /*Check if Ops-Management is set
                 * Value in seconds
                 * */
                if (string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_int")))
                {
                    // A blank interval means no widening, so the loop below runs once and filters
                    // the first result.
                    queryInt = 0;
                }
                else
                {
                    try
                    {
                        queryInt = CfgParser.GetInstance().GetConfigoptionAsInt("gtl_dataimporter_rest_query_int");
                    }
                    catch (Exception e)
                    {
                        sharedMethods.Logger("ERROR: The value of \"gtl_dataimporter_rest_query_int\" is no proper int value. It is set as " + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_int") + e);
                        // A malformed setting ends the run with false instead of an exception.
                        return false;                        
                    }
                }

                /*Check if multiple queries are needed
                 * Value in days
                 * */
                if (!string.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_days")) && CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_days").Trim() != "0")
                {
                    /*
                    * Controls if query amounts are fine
                    * */
                    bool widening = true;

                    //Let the program get the oldest date of the query
                    try
                    {
                        queryDays = CfgParser.GetInstance().GetConfigoptionAsInt("gtl_dataimporter_rest_query_days");
                    }
                    catch (Exception e)
                    {
                        sharedMethods.Logger("ERROR: The value of \"gtl_dataimporter_rest_query_days\" is no proper int value. It is set as " + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_days") + e);
                        return false;
                    }

                    //Store amount in until first query is ready and Datevalues will be filled in here
                    List<DateTime> modifyDates = new List<DateTime>();


                    /*
                     * As long as there will be rest-values in Windchill, the program will query asky for more data.
                     * */
                    while (widening)
                    {
                        // On the first pass the suffix is the configured interval, or 0 when that
                        // option is blank.
                        resultJson = GetQueryResult(queryInt);
                        //Loads the Json-File
                        queryResult = JObject.Parse(resultJson ?? "");

                        /*
                         * Checks if the query returned Datasets
                         * */
                        if (queryResult["items"].Count() != 0)
                        {
                            var load = queryResult["items"].Children();

                            /*
                             * Returns all attributes but only the "thePersistInfo.modifyStamp"-attribute
                             * 
                             * 
                             * An example Object from the query-result:
                             * "items": [
                                        {
                                          "className": "wt.doc.WTDocument",
                                          "href": "/servlet/IE/rest/infoengine/object/wt.doc.WTDocument%3A%3A1068173",
                                          ...,
                                          "badgeinfo": "",
                                          "attributes": [
                                            {
                                              "key": "editDfPartNosFrozen",
                                              "value": ""
                                            },
                                            {
                                              "key": "validObjectsAdded",
                                              "value": ""
                                            },                                 
                                            {
                                              "key": "currentVersion",
                                              "value": "A.2"
                                            },
                                            {
                                              "key": "thePersistInfo.modifyStamp",
                                              "value": "2014-11-06T16:48:51.000Z"
                                            }
                                          ]
                                        }, .. (Another Document-Object)
                                      ]
                             * 
                             * */
                            var findValue = load["attributes"].Select(p => p.FirstOrDefault(a => (string)a["key"] == "thePersistInfo.modifyStamp")?["value"]);

                            foreach (var values in findValue)
                            {
                                var param = values.ToString();
                                // DateTime.Parse follows the current culture. A value it rejects
                                // is dropped without logging, while a blank one is logged.
                                try
                                {
                                    if (!string.IsNullOrWhiteSpace(param))
                                    {
                                        //Converts String from Find-Result to DateTime-Value
                                        modifyDates.Add(DateTime.Parse(param));
                                    }
                                    else
                                    {
                                        //If (.. WHERE Var ==(is) Null) was excluded, this can happen
                                        sharedMethods.Logger("At least one date is missing!");
                                    }
                                }
                                catch
                                {
                                    //Object didnt have a proper date, no need to change something
                                }
                            }

                            //First object has to have the attributevalue "thePersistInfo.modifyStamp"
                            if (!modifyDates.Any())
                            {
                                // Reached when items exist but none of them gave a usable date.
                                sharedMethods.Logger("The imported objects from Windchill lack the value \"thePersistentInfo.modifyStamp\"");
                                return false;
                            }
                            /*
                             * Clears the input
                             * until the newest date is bigger than (Now - queryDays)
                             * */
                            //gets newest date
                            DateTime modifyDate = modifyDates[modifyDates.Count - 1].Date;
                            
                            /*Compare query with requested time
                             * Time has to be reached AND Interval must be != 0 
                             * if Interval == 0 then the xlst may not contain date sorting
                             * Fewer items than requested means the server has no more to give
                             * */
                            if (DateTime.Compare(modifyDate, DateTime.Now.Date.AddDays(-queryDays)) >= 0 && queryInt != 0 && queryResult["items"].Count() >= queryInt)
                            {
                                try
                                {
                                    // Widens the query by one more configured interval, so an
                                    // interval of 100 gives the suffixes 100, 200, 300 on
                                    // successive passes. This goes on until the last collected
                                    // date is older than today minus queryDays, or the server
                                    // returned fewer items than were asked for. The list is
                                    // cleared so that only the dates of the widest query get
                                    // filtered below.
                                    queryInt = queryInt + CfgParser.GetInstance().GetConfigoptionAsInt("gtl_dataimporter_rest_query_int");
                                    modifyDates.Clear();
                                    continue;
                                }
                                catch (Exception e)
                                {
                                    sharedMethods.Logger("ERROR: Your interval at \"gtl_dataimporter_rest_query_int\" is probably set to big" + e);
                                    return false;
                                }
                            }

                            /*
                            * Remove Values that are older than the gtl_dataimporter_rest_query_days-value and are not empty
                            * Csv amount isnt lowered
                            */
                            for (int i = modifyDates.Count - 1; i >= 0; i--)
                            {
                                // Walking backwards lets entries be removed without skipping the
                                // next one. Only dates are compared, so an item stamped on the
                                // cutoff day itself is kept. With queryDays 7, anything dated
                                // eight or more days back is dropped.
                                if (DateTime.Compare(modifyDates[i].Date, DateTime.Now.Date.AddDays(-CfgParser.GetInstance().GetConfigoptionAsInt("gtl_dataimporter_rest_query_days"))) < 0
                                    && !string.IsNullOrEmpty(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_days")) && CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_rest_query_days") != "0")
                                {
                                    modifyDates.Remove(modifyDates[i]);
                                }
                            }
                            if (modifyDates.Any())
                            {
                                // The number of dates kept becomes the suffix of one final
                                // request. For example, 250 of 300 fetched items within range
                                // gives a request ending in 250. Its result replaces the earlier
                                // one and is what gets saved.
                                resultJson = GetQueryResult(modifyDates.Count);
                            }
                            else
                            {
                                return false;
                            }
                            // Ends the loop. Every other path through it either continues with a
                            // wider query or returns.
                            widening = false;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Without a day limit, a single request is sent with 0 appended to the URL.
                    resultJson = GetQueryResult(0);
                }

                queryResult = JObject.Parse(resultJson ?? "");

                if (queryResult["items"].Count() != 0)
                {
                    // Overwrites "_wcRest.json" in the polling folder on every run. Nothing is
                    // written when the final result has no items.
                    File.WriteAllText(Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "_wcRest.json"), resultJson);
                }
                else
                {
                    return false;
                }

                //Without Windchill-Server Path, becuase it is not needed in Rest-Mode. We already have a File
                return sharedMethods.JsonXmler(true, CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_xslt").Trim(new char[] { ' ', '\t', '\r', '\n' }));

            }
            catch (Exception e)
            {
                // Any other exception, such as a failed request or an unparsable response, is
                // rethrown with this message and the inner exception's text. Returning false
                // covers only the cases handled above.
                throw new Exception("ERROR: Could not get files from Windchill-Rest server\r\n" + e);
            }
        }

        /// <summary>
        /// Gets the query result from a rest-query and returns it as a string, to store it in a file.
        /// </summary>
        /// <returns>Query Result (Json-Object) as string</returns>
        private string GetQueryResult(int urlInt)
        {
            var serializer = new JsonSerializer();
            var values = "";
            // The integer is appended as text directly to the configured query URL, so that URL
            // must end where the number belongs. Disposing the reader also closes the response
            // stream.
            using (var sr = new JsonTextReader(new StreamReader(sharedMethods.WebStream(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_query") + urlInt).GetResponseStream())))
            {
                // The response is parsed and written back out as a string, so it can be parsed
                // again and saved as text.
                values = serializer.Deserialize(sr).ToString();
            }
            return values;
        }
    }
}
