/*
 * Holds one imported object's fields and writes them into an SQLite database, merging its
 * parameters and dimensions with what is already stored. Each scalar setter records a change flag,
 * and Updater puts only the flagged columns into the UPDATE it builds, along with titles,
 * parameters, dimensions and a generated thumbnail image. Save looks the object up by name. For an
 * existing row, the stored parameter values and srcDimValues are merged with the new ones by
 * ChangeParamDim; a missing row first gets the next free objID inserted. The KVP dictionary
 * carries the parsed stored pairs from the two-argument ChangeParamDim into the one-argument one,
 * which clears it after building its string. The whole write, including any tree link for Tree,
 * runs in one transaction, and the static MultiObjects and MultiO are shared by all instances.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DataImporter {
    /// <summary>
    /// A Class containing all the needed properties of a PDM object to be searchable in modelSight
    /// </summary>
    public class tblObject {
        private string _name;
        /// <summary>
        /// Set only by the Name setter; Updater adds the WHERE name clause only when this is true.
        /// </summary>
        private bool _name_changed = false;

        private string _tree;
        /// <summary>
        /// Set only by the Tree setter; Save_ tries to link the object under the object named Tree
        /// only when this is true.
        /// </summary>
        private bool _tree_changed = false;

        private string _path;
        private bool _path_changed = false;

        private int _objType;
        /// <summary>
        /// Public, unlike the other flags, so callers can set or clear it directly; the ObjType
        /// setter also sets it, and Updater writes the objType column only while it is true.
        /// </summary>
        public bool _objType_changed {
            get; set;
        }

        private string _image;
        /// <summary>
        /// Also set when Updater stores a generated thumbnail path through Image, so a thumbnail
        /// alone makes the image column part of the update.
        /// </summary>
        private bool _image_changed = false;

        private int _status;
        private bool _status_changed = false;

        private string _info;
        private bool _info_changed = false;

        public string Name {
            get {
                return _name;
            }
            set {
                _name = value;
                _name_changed = true;
            }
        }
        public string Tree {
            get {
                return _tree;
            }
            set {
                _tree = value;
                _tree_changed = true;
            }
        }
        public string Path {
            get {
                return _path;
            }
            set {
                _path = value;
                _path_changed = true;
            }
        }
        public int ObjType {
            get {
                return _objType;
            }
            set {
                _objType = value;
                _objType_changed = true;

            }
        }
        public string Image {
            get {
                return _image;
            }
            set {
                _image = value;
                _image_changed = true;
            }
        }
        public int Status {
            get {
                return _status;
            }
            set {
                _status = value;
                _status_changed = true;
            }
        }
        public string Info {
            get {
                return _info;
            }
            set {
                _info = value;
                _info_changed = true;
            }
        }
        /// <summary>
        /// Each pair becomes a column named "title" plus its key; pairs with an empty value are
        /// left out of the update.
        /// </summary>
        public List<KeyValuePair<string, string>> Titles {
            get;
            set;
        }
        /// <summary>
        /// Merged with the stored srcDimValues list and also written row by row into tbldimvalues;
        /// Save_ and Updater read it without a null check, so it must be set before Save.
        /// </summary>
        public List<KeyValuePair<string, string>> Dimensions {
            get;
            set;
        }

        /// <summary>
        /// Must be set before Save. It is searched for the configured change parameter to decide
        /// whether the object is unchanged, merged into srcParamValues and written row by row into
        /// tblparamvalues.
        /// </summary>
        public List<KeyValuePair<string, string>> Parameters {
            get;
            set;
        }

        /// <summary>
        /// Updater uses the first three entries only when all are non-empty. Entry 1, when it
        /// starts with "OR:", is looked up through the REST API and replaced with the returned
        /// thumbnail URL; entry 0 is passed to ThumbSaver.
        /// </summary>
        public String[] Thumbnail {
            get;
            set;
        }

        /// <summary>
        /// If an Object appears multiple times inside a table, those names will be added to this List.
        /// </summary>
        public static List<String> MultiObjects {
            get;
        } = new List<String>();

        /// <summary>
        /// Set to true whenever Save_ skips a name found more than once; nothing in this class
        /// clears it.
        /// </summary>
        public static bool MultiO {
            get;
            set;
        }

        /// <summary>
        /// Scratch map shared by the two ChangeParamDim overloads: the two-argument form fills it
        /// from the stored pairs, and the one-argument form overlays the new pairs, builds its
        /// string and clears it, so each call starts empty.
        /// </summary>
        private Dictionary<string, string> KVP {
            get;
            set;
        } = new Dictionary<string, string>();


        /// <summary>
        /// Saves the tblObject to an SQLite database
        /// </summary>
        /// <returns>Returns true or false depending on saving results</returns>
        public bool Save(SQLiteConnection connect) {
            // A null connection makes Save_ open, and later close, its own connection to the
            // configured database file; a passed connection is used as is and left open.
            return Save_(connect);
        }

        /// <summary>
        /// Returns true also when nothing is written: an unchanged object and a name matched by
        /// several rows both end with true, and only database errors or other exceptions return
        /// false.
        /// </summary>
        private bool Save_(SQLiteConnection _connect) {
            /*
             * Read Parameters and Dimensions from Table, restructure the data
             * Check if SearchedObject already exists
             * Check if parameters.CHANGE_DATE of search object has the same value as the one of existing object
             * Create statements to update or generate parameters and dimensions
             */
            
            CfgParser c = CfgParser.GetInstance();
            // pStatement and dStatement hold the merged parameter and dimension strings. statement
            // is the SQL that Updater builds, and statement2 is only the text of the insert for a
            // new object, used for logging and for choosing what to log at the end.
            String pStatement = "";
            String dStatement = "";
            String statement = "";
            String statement2 = "";
            SQLiteConnection conn = null;
            
            try {

                // The connection is closed and disposed below only when this method opened it,
                // on every way out.
                conn = (_connect == null ? new SQLiteConnection("URI=file:" + c.GetConfigoptionAsString("gtl_dataimporter_db_path")) : _connect);

                if (_connect == null) {
                    conn.Open();
                }
                // The new tblobjects row, the update and the tree link are committed together; an
                // early return before Commit disposes the transaction without committing, which
                // rolls it back.
                using (SQLiteTransaction transaction = conn.BeginTransaction()) {

                    sharedMethods.Logger("\r\n### " + Name + " ###\r\n");

                    using (SQLiteCommand command = new SQLiteCommand(conn)) {
                        command.CommandText = "SELECT * FROM tblobjects WHERE name = @name";
                        // Double quotes in the name become two single quotes before the lookup,
                        // the same form in which Name is inserted and used in the WHERE clause, so
                        // stored names match.
                        command.Parameters.AddWithValue("@name", Name.Replace("\"", "''"));

                        SQLiteDataReader reader = command.ExecuteReader();

                        int oID = -1;

                        // Every matching row is processed. The merge results and oID from the last
                        // row remain, and the row count i decides afterwards whether the object is
                        // saved at all.
                        if (reader.HasRows) {
                            int i = 0;
                            while (reader.Read()) {

                                i++;
                                List<String> existingParameters = new List<String>();

                                using (SQLiteCommand fcommand = new SQLiteCommand(conn)) {
                                    // Collects the stored parameters of this row as "name=value"
                                    // strings for the merge.
                                    fcommand.CommandText = "SELECT * FROM tblparamvalues WHERE objID = \"" + reader["objID"]?.ToString() + "\"";

                                    SQLiteDataReader fReader = fcommand.ExecuteReader();

                                    if (fReader.HasRows) {

                                        while (fReader.Read()) {
                                            
                                            String oldDate = "";
                                            String newDate = "";
                                            // The configured change parameter acts as a
                                            // last-changed marker: if its stored value equals the
                                            // new, non-empty value in Parameters, the object is
                                            // taken as unchanged and nothing is written.
                                            if (fReader["name"].ToString() == c.GetConfigoptionAsString("gtl_dataimporter_change_parameter")) {

                                                oldDate = fReader["value"].ToString();

                                                sharedMethods.Logger("OldDate: " + oldDate);
                                                
                                                // If Parameters holds the key more than once, the
                                                // last value wins. The new value is trimmed and the
                                                // stored one is not, so stored "v3" and new " v3 "
                                                // count as equal.
                                                foreach (KeyValuePair<string, string> p in Parameters) {
                                                    if (p.Key == c.GetConfigoptionAsString("gtl_dataimporter_change_parameter")) {
                                                        newDate = p.Value.Trim();
                                                        sharedMethods.Logger("NewDate: " + newDate);
                                                    }
                                                }
                                                if (newDate == oldDate && !String.IsNullOrEmpty(newDate)) {
                                                    sharedMethods.Logger("Object " + Name + " didn't change since last update\r\n");
                                                    fReader.Close();
                                                    fReader.Dispose();
                                                    reader.Close();
                                                    reader.Dispose();
                                                    // Returns before the transaction commits; a
                                                    // connection opened here is still disposed by the
                                                    // finally block.
                                                    return true;
                                                } 
                                            }

                                            // The change parameter row is kept as well when it
                                            // differs, so its old value enters the merge and is
                                            // then overwritten by the new one.
                                            existingParameters.Add(fReader["name"]?.ToString() + "=" + fReader["value"]?.ToString());
                                        }
                                    }
                                    fReader.Close();
                                    fReader.Dispose();
                                }

                                pStatement = ChangeParamDim(Parameters, existingParameters.ToArray());

                                // srcDimValues is stored as ';'-separated name=value pairs, the
                                // format ChangeParamDim builds, so it is split back at ';' and the
                                // empty piece before the leading ';' is dropped by the merge.
                                String[] sDims = reader["srcDimValues"].ToString().Split(new char[] { ';' });
                                dStatement = ChangeParamDim(Dimensions, sDims);

                                // With several rows the last objID read wins, but such an object
                                // is not saved below.
                                oID = Convert.ToInt32(reader["objID"].ToString());
                            }

                            reader.Close();
                            reader.Dispose();

                            // Skips the whole object without writing anything and still returns
                            // true, so the caller counts it as handled; the name is recorded only
                            // once in MultiObjects.
                            if (i > 1) {
                                sharedMethods.Logger("Object " + Name + " is multiple times inside the table. It will not be saved to database.");
                                if (!MultiObjects.Contains(Name)) {
                                    MultiObjects.Add(Name);
                                }
                                MultiO = true;
                                return true;
                            }

                        } else {
                            reader.Close();
                            reader.Dispose();

                            // Clears the @name parameter before the command is reused for the
                            // scalar query.
                            command.Parameters.Clear();
                            command.CommandText = "SELECT MAX(objID) FROM tblobjects";
                            // On an empty table the scalar is DBNull, and the first object gets
                            // objID 1.
                            object maxID = command.ExecuteScalar();
                            oID = (maxID is DBNull ? 0 : int.Parse(maxID.ToString())) + 1;
                            statement2 = "INSERT INTO tblobjects (name, objID) VALUES (\"" + Name.Replace("\"", "''") + "\", " + oID.ToString() + ");";
                            command.CommandText = "INSERT INTO tblobjects (name, objID) VALUES(@name, " + oID.ToString() + ");";
                            command.Parameters.AddWithValue("@name", Name.Replace("\"", "''"));
                            command.ExecuteNonQuery();

                            // KVP is empty here, so the strings hold only the new pairs; for
                            // example, Parameters [W=10] gives ";W=10;".
                            pStatement = ChangeParamDim(Parameters);
                            dStatement = ChangeParamDim(Dimensions);

                        }

                        command.Parameters.Clear();
                        // oID is the existing row's objID or the newly inserted one, so the
                        // tblparamvalues and tbldimvalues rows that Updater adds point at this
                        // object.
                        statement = Updater(oID, pStatement, dStatement);
                        
                        reader.Close();
                        reader.Dispose();
                        
                        #region Write to DB

                        try {
                            // Updater returns exactly this text only when it found no column to
                            // set and there are no parameters or dimensions. Then nothing runs,
                            // and statement is emptied for the final log check.
                            if (statement != "UPDATE tblobjects SET ;") {
                                command.CommandText = statement;
                                command.ExecuteNonQuery();
                            } else {
                                statement = "";
                            }

                        } catch (Exception e) {
                            sharedMethods.Logger("ERROR: Data could not be saved to database!\r\n" + e);
                            // A failed update also undoes the insert of a new tblobjects row,
                            // because both ran in this transaction.
                            transaction.Rollback();
                            if (_connect == null) {
                                conn.Close();
                                conn.Dispose();
                            }
                            return false;
                        }

                        #endregion

                        #region Save new tree connections
                        try {
                            if (_tree_changed) {
                                int pID = -2;
                                command.CommandText = "SELECT objID FROM tblobjects WHERE name = @tree";
                                command.Parameters.AddWithValue("@tree", Tree.Replace("\"", "''"));
                                SQLiteDataReader treereader = command.ExecuteReader();
                                // Counts the objects named Tree; pID ends as the objID of the last
                                // one read.
                                if (treereader.HasRows) {
                                    int i = 0;
                                    while (treereader.Read()) {
                                        i++;
                                        pID = Convert.ToInt32(treereader["objID"].ToString());
                                    }
                                    treereader.Close();
                                    treereader.Dispose();
                                    command.Parameters.Clear();

                                    // More than one match for Tree, or none, is only logged; the
                                    // object itself is still committed.
                                    if (i > 1) {
                                        sharedMethods.Logger("ERROR: The defined tree " + Tree + " exists more than once. Object " + Name + " could not be added. "
                                                                                            + "It will be added to database though if no other errors occured and may be added manually in GT Library afterwards.");
                                    } else {
                                        using (SQLiteCommand fcommand = new SQLiteCommand(conn)) {
                                            // Checks for an existing parent-child link so the same
                                            // link is not inserted twice.
                                            fcommand.CommandText = "SELECT * FROM tbltree WHERE pID = \"" + pID.ToString() + "\" AND cID = \"" + oID.ToString() + "\"";

                                            SQLiteDataReader freader = fcommand.ExecuteReader();
                                            if (!freader.HasRows) {
                                                command.CommandText = "SELECT MAX(tID) FROM tbltree";
                                                // Same rule as objID: an empty tbltree gives tID 1.
                                                object maxTID = command.ExecuteScalar();
                                                int treeID = (maxTID is DBNull ? 0 : int.Parse(maxTID.ToString())) + 1;
                                                // The insert is logged before it runs.
                                                sharedMethods.Logger("INSERT INTO tbltree (tID,pID,cID) VALUES(\"" + treeID.ToString().Replace("\"", "''") + "\", \"" + pID.ToString().Replace("\"", "''") + "\",\"" + oID.ToString().Replace("\"", "''") + "\");");
                                                command.CommandText = "INSERT INTO tbltree (tID,pID,cID) VALUES(\"" + treeID.ToString().Replace("\"", "''") + "\", \"" + pID.ToString().Replace("\"", "''") + "\",\"" + oID.ToString().Replace("\"", "''") + "\");";
                                                command.ExecuteNonQuery();
                                            }
                                            freader.Close();
                                            freader.Dispose();
                                        }
                                    }
                                } else {
                                    treereader.Close();
                                    treereader.Dispose();
                                    sharedMethods.Logger("ERROR: The defined tree " + Tree + " does not exist. Object " + Name + " could not be added. " 
                                                                                        + "It will be added to database though if no other errors occured and may be added manually in GT Library afterwards.");
                                }

                            }
                        } catch (Exception e) {
                            // Tree errors are only logged and roll nothing back, so the object
                            // data written above is still committed.
                            sharedMethods.Logger("ERROR: TREE PROBLEMS: " + e);
                        }

                        #endregion


                        command.Dispose();
                    }

                    // The transaction is also committed when no value changed, so that a tree link
                    // inserted above is kept.
                    if (String.IsNullOrEmpty(statement.Trim()) && String.IsNullOrEmpty(statement2.Trim())) {
                        sharedMethods.Logger("There were no new values for the existing object " + Name);
                        transaction.Commit();
                        transaction.Dispose();
                    } else {
                        // Both branches commit and differ only in what is logged; when a new
                        // object was inserted, its insert is logged before the update.
                        if (!String.IsNullOrEmpty(statement2.Trim())) {
                            sharedMethods.Logger(statement2 +"\r\n" + statement);
                        } else {
                            sharedMethods.Logger(statement);
                        }
                        transaction.Commit();
                        transaction.Dispose();
                    }

                    
                }
                
                // A connection opened here is closed on success; one passed by the caller stays
                // open.
                if (_connect == null) {
                    conn.Close();
                    conn.Dispose();
                }


            } catch (Exception e) {
                sharedMethods.Logger("ERROR: Object " + Name + " was not saved to database\r\n" + e);
                return false;
            } finally {
                // Also runs after the early returns and after an exception, so a connection owned
                // by this method is disposed on every path.
                if (_connect == null) {
                    conn?.Dispose();
                }
            }

            // Reached only after a commit; Titles, Parameters and Dimensions must be non-null here
            // as well.
            sharedMethods.Logger("Writing " + Name + " to database successful");
            sharedMethods.Logger("Name: " + Name + "\r\nPath: " + Path + "\r\nObjectType: " + ObjType + "\r\nImage: " + Image + "\r\nStatus: " + Status + "\r\nInfo: " + Info);

            foreach (KeyValuePair<string, string> t in Titles) {
                sharedMethods.Logger("title" + t.Key + " = " + t.Value);
            }
            foreach (KeyValuePair<string, string> p in Parameters) {
                sharedMethods.Logger("Parameter: " + p.Key + " = " + p.Value);
            }
            foreach (KeyValuePair<string, string> d in Dimensions) {
                sharedMethods.Logger("Dimension: " + d.Key + " = " + d.Value);
            }

            return true;

        }


        /// <summary>
        /// updates the parameter and dimension string
        /// </summary>
        /// <param name="pairs"></param>
        /// <param name="splitDBPairs"></param>
        /// <returns></returns>
        private string ChangeParamDim(List<KeyValuePair<string, string>> pairs, String[] splitDBPairs) {
            // Parse the currently saved Parameters and Dimensions and add them to the lists
            try {
                // Entries are split at the first '=', so a value keeps any further '='. Empty-name
                // entries, such as the empty piece before a leading ';', are dropped. Example: " W
                // = 10 " becomes key "W" with value "10".
                var subArrays = splitDBPairs.Select(subArray => new { subArrayLine = subArray.Split(new[] { '=' }, 2) })
                    .Where(e => e.subArrayLine[0] != "");

                // The query runs lazily here. An entry without '=' throws inside this loop.
                // Entries added before that point stay in KVP, and the rest are skipped. A
                // repeated name, as the multiple value separator stores it, joins its values
                // with that separator again.
                foreach (var subArray in subArrays) {
                    // Trimming writes back into the split array held by each projected item, so
                    // the trimmed key and value are what go into KVP.
                    subArray.subArrayLine[1] = subArray.subArrayLine[1].Trim(new[] { ' ', '\t', '\r', '\n' });
                    subArray.subArrayLine[0] = subArray.subArrayLine[0].Trim(new[] { ' ', '\t', '\r', '\n' });
                    KVP[subArray.subArrayLine[0]] = KVP.ContainsKey(subArray.subArrayLine[0]) ? KVP[subArray.subArrayLine[0]] + CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_multiple_value_separator") + subArray.subArrayLine[1] : subArray.subArrayLine[1];
                }
            } catch (Exception e) {
                // A parse error is only logged; the new pairs are still merged with whatever
                // reached KVP.
                sharedMethods.Logger("Linq-Array-Problem" + e);
            }
            

            return ChangeParamDim(pairs);
        }

        /// <summary>
        /// updates the parameter and dimension string
        /// </summary>
        /// <param name="pairs"></param>
        /// <returns></returns>
        private string ChangeParamDim(List<KeyValuePair<string, string>> pairs) {

            // Starts with ';', so every result begins and ends with ';', as in ";W=10;H=5;". An
            // empty merge gives just ";".
            string dbStatement = ";";

            //Add new stuff to the old one
            foreach (KeyValuePair<string, string> element in pairs) {
                // New pairs overwrite stored values of the same name, so the import wins over the
                // database; for example, stored W=10 and new W=12 give W=12.
                if (KVP.ContainsKey(element.Key)) {
                    KVP[element.Key] = element.Value;
                } else {
                    KVP.Add(element.Key, element.Value);
                }
            }

            // Combine the pairs to one database statement element
            char[] splitChar = new char[CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_multiple_value_separator").Count()];
            // Each character of the separator becomes its own split character, so with a separator
            // of several characters a value is split at any one of them.
            for (int i = 0; i < CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_multiple_value_separator").Count(); i++) {
                splitChar[i] = CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_multiple_value_separator")[i];
            }

            // Names in this list, compared in upper case, are left out of the string that is
            // built.
            List<String> dbNoneSearchableParameter = sharedMethods.DbNoneSearchableParameter();

            foreach (KeyValuePair<string, string> element in KVP) {
                if (dbNoneSearchableParameter.Contains(element.Key.ToUpper())) {
                    continue;
                }
                // A value holding the separator is written as one name=value entry per part, with
                // empty parts dropped. With a separator of "|", for example, W = "10|12" gives
                // "W=10;W=12;", which the two-argument overload joins back into "10|12" on the
                // next save.
                if (!String.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_multiple_value_separator")) 
                    && element.Value.Contains(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_multiple_value_separator"))) {

                    string[] multiValueSplitterArray = element.Value.Split(splitChar, StringSplitOptions.RemoveEmptyEntries);
                    foreach(String s in multiValueSplitterArray) {
                        dbStatement += element.Key + "=" + s + ";";
                    }
                    
                } else {
                    dbStatement += element.Key + "=" + element.Value + ";";
                }
            }

            // Cleared so that the next call, such as the one for dimensions after parameters,
            // starts without these entries.
            KVP.Clear();
            // Double quotes also become two single quotes in the stored string.
            return dbStatement.Replace("\"", "''");
        }


        /// <summary>
        /// Constructs the Updatestatement from the most current parameters and dimensions
        /// </summary>
        /// <param name="objID"></param>
        /// <param name="paraUpdate"></param>
        /// <param name="dimUpdate"></param>
        /// <returns></returns>
        private string Updater(int objID, string paraUpdate, string dimUpdate) {

            // Maps column name to value for the SET list; Add throws if a column name comes twice,
            // for example from two titles with the same key.
            Dictionary<String, string> outputString = new Dictionary<string, string>();

            string statement = "";
            string wherestatement = "";

            // Walks the public properties by reflection and handles only the names in the switch;
            // Tree, the static members and every other property reach default and are skipped.
            foreach (PropertyInfo tpi in typeof(tblObject).GetProperties()) {

                switch (tpi.Name) {

                    case "Name":
                        if (!_name_changed) {
                            continue;
                        }
                        // The name is quoted in the same doubled-quote form used for the lookup
                        // and the insert.
                        wherestatement = " WHERE name = " + QuoteLiteral(Name.Replace("\"", "''"));
                        break;

                    case "Path":
                        if (!_path_changed) {
                            continue;
                        }
                        // Each scalar column is added only if its setter ran on this instance.
                        outputString.Add("path", Path.Replace("\"", "''"));
                        break;

                    case "ObjType":
                        if (!_objType_changed) {
                            continue;
                        }
                        outputString.Add("objType", ObjType.ToString());
                        break;

                    case "Status":
                        if (!_status_changed) {
                            continue;
                        }
                        outputString.Add("status", Status.ToString());

                        break;



                    case "Thumbnail":
                        try {
                            // A thumbnail is made only when a thumbnail path is configured and
                            // Thumbnail holds three non-empty entries; otherwise only an Image set
                            // by the caller is written.
                            if (!String.IsNullOrWhiteSpace(CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_db_thumbnail_path")) && Thumbnail != null && !String.IsNullOrEmpty(Thumbnail[0]) && !String.IsNullOrEmpty(Thumbnail[1]) && !String.IsNullOrEmpty(Thumbnail[2])) {
                                sharedMethods.Logger("## Creating thumbnail ##");
                                Base64Parser base64Parser = new Base64Parser();
                                
                                // An "OR:" reference is resolved through the OData Representations
                                // of that CAD document, with ':' escaped as %3A in the key.
                                if (Thumbnail[1].StartsWith("OR:")) {
                                    sharedMethods.Logger("Trying to get thumbnail via Rest-Api");
                                    String wcThumbOID = "";
                                    JsonSerializer serializer = new JsonSerializer();

                                    string wcRestApiGetThumbnail = CfgParser.GetInstance().GetConfigoptionAsString("gtl_dataimporter_wc_server").Trim(new[] { ' ', '\t', '\r', '\n' }) + "/servlet/odata/v1/CADDocumentMgmt/CADDocuments('" + Thumbnail[1].Replace(":", "%3A") + "')/Representations?%24count=false";
                                    sharedMethods.Logger(wcRestApiGetThumbnail);
                                    using (JsonTextReader reader = new JsonTextReader(new StreamReader(sharedMethods.WebStream(wcRestApiGetThumbnail).GetResponseStream()))) {
                                        wcThumbOID = serializer.Deserialize(reader).ToString();

                                        if (wcThumbOID.Contains("TwoDThumbnailURL")) {
                                            try {

                                                // Takes the URL of the first representation. A
                                                // missing entry throws, is logged and leaves
                                                // Thumbnail[1] as it was, so conversion still runs
                                                // on the reference.
                                                wcThumbOID = (string)JObject.Parse(wcThumbOID)["value"][0]["TwoDThumbnailURL"]["URL"];

                                                if (!String.IsNullOrEmpty(wcThumbOID)) {
                                                    Thumbnail[1] = wcThumbOID;
                                                }

                                            } catch (Exception ex) {
                                                sharedMethods.Logger("ERROR:" + ex.Message);
                                            }
                                        } else {
                                            sharedMethods.Logger("No thumbnail via rest in Windchill in object " + Name);
                                            // Without a thumbnail URL in the response this case
                                            // ends here, so not even an Image set earlier by the
                                            // caller is written.
                                            continue;
                                        }
                                    }
                                }
                               
                                
                                // StringConverter is given the array itself. ThumbSaver's result
                                // becomes the new image path, and an empty result leaves Image
                                // unchanged.
                                base64Parser.StringConverter(Thumbnail);
                                string imagePath = base64Parser.ThumbSaver(Thumbnail[0]);

                                if (imagePath != "") {
                                    Image = imagePath;
                                    sharedMethods.Logger("Thumbnail: " + Image + " created");
                                } else {
                                    sharedMethods.Logger("\r\nThumbnails of " + Thumbnail[0] + " need to be saved manually if exist\r\n");
                                }
                            }
                        } catch (Exception e) {
                            sharedMethods.Logger("\r\nERROR: The thumbnail of Object" + Name + " could not be generated\r\n" + e);
                        }
                        // Reached after a thumbnail attempt, whether it failed or not;
                        // _image_changed is true either from the caller or from the assignment
                        // above.
                        if (!_image_changed) {
                            continue;
                        }
                        outputString.Add("image", Image.Replace("\"", "''"));

                        break;

                    case "Info":
                        if (!_info_changed) {
                            continue;
                        }
                        outputString.Add("info", Info.Replace("\"", "''"));
                        break;

                    case "Titles":
                        // Titles must be non-null; each non-empty title becomes a column named
                        // "title" plus its key, so key 2 gives title2.
                        foreach (KeyValuePair<string, string> element in Titles) {
                            if (element.Value != "") {
                                outputString.Add("title" + element.Key, element.Value.Replace("\"", "''"));
                            }
                        }
                        break;

                    case "Parameters":
                        // An empty Parameters list leaves the srcParamValues column untouched,
                        // even though a merged string was built.
                        if (!Parameters.Any()) { continue; }
                        outputString.Add("srcParamValues", paraUpdate.Replace("\"", "''"));
                        break;

                    case "Dimensions":
                        if (!Dimensions.Any()) { continue; }
                        outputString.Add("srcDimValues", dimUpdate.Replace("\"", "''"));
                        break;

                    default:
                        continue;


                }
            }

            if (Parameters.Any() || Dimensions.Any()) {
                // srcValues joins both strings. Each starts and ends with ';', so the ";;" where
                // they meet is collapsed: ";W=10;" and ";H=5;" give ";W=10;H=5;".
                outputString.Add("srcValues", (paraUpdate.Replace("\"", "''") + dimUpdate.Replace("\"", "''")).Replace(";;", ";"));
            }

            statement = "UPDATE tblobjects SET ";

            int j = 0;
            foreach (KeyValuePair<string, string> element in outputString) {
                // Columns are joined with ", ", and the WHERE clause follows the last one; for
                // example, path a and status 2 for name X give UPDATE tblobjects SET "path" = 'a',
                // "status" = '2' WHERE name = 'X'.
                if (j < outputString.Count - 1) {
                    statement += QuoteIdentifier(element.Key) + " = " + QuoteLiteral(element.Value) + ", ";
                } else {
                    statement += QuoteIdentifier(element.Key) + " = " + QuoteLiteral(element.Value) + wherestatement;
                }
                j++;
            }

            // With no columns the text is exactly "UPDATE tblobjects SET ;", which Save_ checks
            // for.
            statement += ";";

            // Rows are written for the new pairs from this import only, not for the merged ones,
            // and all use this object's objID.
            foreach (KeyValuePair<string, string> element in Parameters) {
                statement += "INSERT OR REPLACE INTO tblparamvalues (objID, name, value) VALUES (" + objID + "," + QuoteLiteral(element.Key.Replace("\"", "''")) + "," + QuoteLiteral(element.Value.Replace("\"", "''")) + ");";
            }

            foreach (KeyValuePair<string, string> element in Dimensions) {
                statement += "INSERT OR REPLACE INTO tbldimvalues (objID, name, value) VALUES (" + objID + "," + QuoteLiteral(element.Key.Replace("\"", "''")) + "," + QuoteLiteral(element.Value.Replace("\"", "''")) + ");";
            }

            return statement;

        }

        /// <summary>
        /// Wraps a value as an SQL string literal, doubling single quotes; null becomes ''.
        /// </summary>
        private static string QuoteLiteral(string value) {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Wraps a column name in double quotes, doubling any inside, so title keys with spaces or
        /// symbols still form one identifier.
        /// </summary>
        private static string QuoteIdentifier(string name) {
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }
    }


}
