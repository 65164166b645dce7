/*
 * Runs a named saved search through the server's OData REST interface and stores each result page
 * as JSON in the polling directory. SaveSearch first looks up the saved query's ID by its
 * configured name. It then requests the result pages one after another, writing page i to
 * _wcRest{i}.json and calling sharedMethods.JsonXmler with the REST stylesheet after each write.
 * It returns false if no saved search has that name and true after the last page; failures while
 * paging are rethrown as plain Exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace DataImporter {

    public class wcSearchParser {
        /// <summary>
        /// Parses the saved json to xml (with multiple files due to multiple 25entries per file)
        /// </summary>
        /// <returns></returns>
        public bool SaveSearch() {

            string wcServer = CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_server");
            int skipToken = 0;
            string oDataID;
            string jsonString;

            string keyword = CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_keyword");

            int i = 0;
            bool morePages = true;
            NetworkCredential wcCredential = new NetworkCredential(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_login_name"), CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_login_password"));

            JsonSerializer serializer = new JsonSerializer();

            string requestUri = wcServer + "/servlet/odata/v1/SavedSearch/SavedQueries?%24select=Name,ID&%24count=false&%24filter=Name%20eq%20%27" + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wcSearch_name") + "%27";
            HttpWebRequest searchRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            sharedMethods.Logger("SearchURL: " + requestUri);
            searchRequest.UseDefaultCredentials = true;
            searchRequest.PreAuthenticate = true;
            // The timeout is 900000 ms, fifteen minutes. Credentials is assigned after
            // UseDefaultCredentials, so the configured login replaces the default credentials.
            searchRequest.Timeout = 900000;
            searchRequest.Credentials = wcCredential;
            // This lookup is outside the try below, so its failures reach the caller unwrapped.
            HttpWebResponse response = (HttpWebResponse)searchRequest.GetResponse();
            sharedMethods.Logger("Search Step 1");
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(response.GetResponseStream()))) {
                oDataID = serializer.Deserialize(reader).ToString();
            }

            sharedMethods.Logger("Search Step 2: " + oDataID);
            int p = 0;
            JObject o = JObject.Parse(oDataID);
            // Names are compared again exactly with the configured name; p is the index of the
            // first match, and the ID at that index is taken.
            foreach (String s in o["value"].Select(entry => entry["Name"].ToString())) {
                if (s == CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wcSearch_name")) {
                    oDataID = ((string)o["value"][p]["ID"]).Replace(":", "%3A");
                    break;
                }
                p++;
            }
            // The loop ran to the end without a match, which also covers an empty result, where p
            // 0 equals count 0.
            if (p == o["value"].Count()) {
                response.Close();
                sharedMethods.Logger("ERROR: There is no saved search named " + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wcSearch_name"));
                return false;
            }



            response.Close();
            sharedMethods.Logger("SearchID: " + oDataID);

            Console.WriteLine("Request WT Server: " + wcServer);


            try {
                while (morePages) {

                    // The skiptoken is the number of results already read: 0, then 25, 50 and so
                    // on.
                    string pageRequest = wcServer + "/servlet/odata/" + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_search_version") + "/SavedSearch/SavedQueries('" + oDataID + "')/PTC.SavedSearch.ExecuteSavedSearch(Keyword='" + keyword + "')?$skiptoken=" + skipToken + "&ptc.search.latestversion=true";

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pageRequest);
                    request.UseDefaultCredentials = true;
                    request.PreAuthenticate = true;
                    request.Credentials = wcCredential;
                    request.Timeout = 900000;
                    request.Headers.Add("Accept-Language:en-US");

                    sharedMethods.Logger(pageRequest);
                    response = (HttpWebResponse)request.GetResponse();

                    using (JsonTextReader reader = new JsonTextReader(new StreamReader(response.GetResponseStream()))) {
                        jsonString = serializer.Deserialize(reader).ToString();
                    }

                    o = JObject.Parse(jsonString);

                    // Each page goes to its own file because i grows with every further page.
                    File.WriteAllText(Path.Combine(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_polling_dir"), "_wcRest" + i + ".json"), jsonString);
                    //Parse the json to xml
                    sharedMethods.JsonXmler(true, CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_rest_xslt").Trim(new[] { ' ', '\t', '\r', '\n' }));
                    // A nextLink in the response means more pages. Its URL is not used; the
                    // skiptoken is raised by 25 instead.
                    if (o.ContainsKey("@odata.nextLink")) {
                        morePages = true;
                        skipToken += 25;
                        i++;
                    } else {
                        morePages = false;
                    }
                }
                return true;
            } catch (WebException ex) {
                // The server's error body, when there is one, is logged before the exception is
                // rethrown. Every failure reaches the caller as a plain Exception holding the
                // original text.
                if (ex.Response != null) {
                    using (StreamReader errorReader = new StreamReader(ex.Response.GetResponseStream())) {
                        sharedMethods.Logger("Error Response: " + errorReader.ReadToEnd());
                    }
                }
                throw new Exception(ex.ToString());
            } catch (Exception ex) {
                throw new Exception(ex.ToString());
            }

        }
    }
}
