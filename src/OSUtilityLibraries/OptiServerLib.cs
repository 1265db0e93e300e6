/*
 * Connects the OptiServer REST API and WebSocket with the cobra SQL database. Every REST call goes
 * through Rest, which sends JSON to ApiHost with a bearer token. GetAuthToken uses CompanyKey and
 * ClientKey, most other calls use ApiToken, and WSConnect uses AuthToken, so those properties must
 * be set before the calls that need them. Exports are read and inserted into ADDRESSES, keyed by
 * the column that SetCobraOSIDMapping finds. Blocks come back as a DataTable, and lists are
 * uploaded from the query table or from BLOCKLIST. Each database call opens its own connection
 * from the host's connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Cobra.Common;
using Cobra.Common.Database.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace OSUtilityLibraries
{
    /// <summary>
    /// Handler type for WS_OnMessage. Besides WebSocketSharp's event args, it receives the frame's
    /// Data already deserialized as a WSMessage.
    /// </summary>
    public delegate void WSMessageEventHandler(object sender, MessageEventArgs e, WSMessage message);

    /// <summary>
    /// Zugriff auf den OptiServer (REST-API und WebSocket) und auf die cobra-Datenbank
    /// </summary>
    public class OptiServerLib
    {
        //Felder der Eigen-/Sperrliste (OptiServer-Name -> Spalte in ADDRESSES)
        private static readonly Dictionary<string, string> UploadFields = new Dictionary<string, string>
        {
            { "company-name", "COMPANY" }, { "street", "STREET" }, { "postcode", "ZIP" }, { "place", "CITY" }
        };
        /// <summary>
        /// Replaced on every WSConnect call; WSClose does nothing while it is still null.
        /// </summary>
        private WebSocket ws;

        public string HttpHost { get; set; }
        public string ApiHost { get; set; }
        public string WSHost { get; set; }
        public string LicDat { get; set; }
        public string LogDat { get; set; }
        public string CompanyKey { get; set; }
        public string ClientKey { get; set; }
        public string AuthToken { get; set; }
        public string ApiToken { get; set; }
        public List<string> ListApiToken { get; } = new List<string>();
        public string XClientID { get; } = Guid.NewGuid().ToString();
        public int CobraVersion { get; set; }
        public string CobraOSID { get; set; }
        public string LicType { get; set; }

        public event EventHandler WS_OnOpen;
        public event EventHandler<WebSocketSharp.ErrorEventArgs> WS_OnError;
        public event WSMessageEventHandler WS_OnMessage;
        public event EventHandler<CloseEventArgs> WS_OnClose;

        /// <summary>
        /// REST-Aufruf an {ApiHost}{path} mit JSON und Bearer-Token
        /// </summary>
        private string Rest(string method, string path, string token, object body = null)
        {
            // UTF-8 encoding applies both to the JSON body sent and to the response read back.
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // With a null or empty token no Authorization header is sent, which is how
                // GetAuthToken calls /auth.
                if (!String.IsNullOrEmpty(token))
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                try
                {
                    // GET only downloads. Any other verb uploads the body as JSON, and a null body
                    // goes out as an empty object {}, as in GetApiToken and BuildExport.
                    if (method == "GET")
                        return client.DownloadString(ApiHost + path);
                    return client.UploadString(ApiHost + path, method, JsonConvert.SerializeObject(body ?? new object()));
                }
                catch (WebException e) when (e.Response != null)
                {
                    //Fehlerantwort freigeben, sonst bleibt die Verbindung zum Server belegt
                    e.Response.Close();
                    // The rethrow keeps the original WebException and its Response object, so
                    // SetUpload can still read the status code after Close.
                    throw;
                }
            }
        }

        private static SqlConnection OpenDatabase()
        {
            // The caller owns the returned open connection and disposes it with using.
            SqlConnection conn = new SqlConnection(CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString);
            conn.Open();
            return conn;
        }

        private static string QuoteName(string name)
        {
            // Brackets a name as a SQL Server identifier and doubles any closing bracket, e.g. a]b
            // becomes [a]]b], so a column name cannot end the identifier early.
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Authentifizierung der Firma; liefert { ClientKey, Token }
        /// </summary>
        public string[] GetAuthToken()
        {
            JObject result = JObject.Parse(Rest("POST", "/auth", null, new { companyKey = CompanyKey, clientKey = ClientKey }));
            // ClientKey is overwritten with the key the server returns, so later /auth calls send
            // that one.
            ClientKey = (string)result["clientKey"];
            return new[] { ClientKey, (string)result["token"] };
        }

        public string GetApiToken()
        {
            // The current ApiToken is the bearer for requesting a new token; storing the result is
            // left to the caller.
            return (string)JObject.Parse(Rest("POST", "/user/api-token", ApiToken))["token"];
        }

        public UserInfo GetUserInfo()
        {
            try
            {
                return JsonConvert.DeserializeObject<UserInfo>(Rest("GET", "/user/info", ApiToken));
            }
            catch (Exception)
            {
                // Any failure, whether network, HTTP or JSON, yields null, so callers must check
                // for null rather than catch.
                return null;
            }
        }

        public JWTInfo GetJWTInfo(string json)
        {
            return JsonConvert.DeserializeObject<JWTInfo>(json);
        }

        public void WSConnect()
        {
            // The token travels in the query string, so AuthToken must be set before connecting.
            ws = new WebSocket(WSHost + "/ws?token=" + AuthToken);
            // Each socket event is re-raised with this object as sender instead of the WebSocket.
            ws.OnOpen += (s, e) => WS_OnOpen?.Invoke(this, e);
            ws.OnError += (s, e) => WS_OnError?.Invoke(this, e);
            // Data is parsed as a WSMessage before any handler runs, even when no handler is
            // attached.
            ws.OnMessage += (s, e) => WS_OnMessage?.Invoke(this, e, JsonConvert.DeserializeObject<WSMessage>(e.Data));
            ws.OnClose += (s, e) => WS_OnClose?.Invoke(this, e);
            // Returns at once; success or failure arrives later through WS_OnOpen or WS_OnError.
            ws.ConnectAsync();
        }

        public void WSClose()
        {
            if (ws != null)
                ws.CloseAsync();
        }

        public void BuildExport(string id)
        {
            // The response body is ignored; only failures surface, as a WebException.
            Rest("POST", "/exports/" + id + "/build", ApiToken);
        }

        public OSExports GetExport(string id)
        {
            return JsonConvert.DeserializeObject<OSExports>(Rest("GET", "/exports/" + id, ApiToken));
        }

        public List<OSExports> GetExports()
        {
            return JsonConvert.DeserializeObject<List<OSExports>>(Rest("GET", "/exports", ApiToken));
        }

        /// <summary>
        /// Firmen eines Exports in ADDRESSES übernehmen, die dort noch nicht stehen; liefert die Anzahl
        /// </summary>
        public int ImportExport(string id)
        {
            // The mapping column is looked up only while CobraOSID is still unknown.
            if (String.IsNullOrEmpty(CobraOSID))
                SetCobraOSIDMapping();
            List<OSCompData> companies = JsonConvert.DeserializeObject<List<OSCompData>>(Rest("GET", "/exports/" + id + "/data", ApiToken));
            int added = 0;
            using (SqlConnection conn = OpenDatabase())
            {
                foreach (OSCompData comp in companies)
                {
                    // Duplicate check per company: if a row already holds comp.ID in the mapped
                    // column, the company is skipped, so importing the same export twice adds
                    // nothing the second time.
                    SqlCommand command = new SqlCommand("select count(*) from [dbo].[ADDRESSES] where " + QuoteName(CobraOSID) + " = @osid", conn);
                    command.Parameters.AddWithValue("@osid", comp.ID);
                    if ((int)command.ExecuteScalar() > 0)
                        continue;
                    // A missing address or communication block becomes an empty object, so its
                    // fields are inserted as NULL.
                    OSCompAddress address = comp.Address ?? new OSCompAddress();
                    OSCompComm comm = comp.Communication ?? new OSCompComm();
                    // The same command object is reused. Its @osid parameter from the count query
                    // stays and is used again by the insert.
                    command.CommandText = "insert into [dbo].[ADDRESSES] (COMPANY, STREET, ZIP, CITY, PHONE, EMAIL, URL, " + QuoteName(CobraOSID) + ") values (@company, @street, @zip, @city, @phone, @email, @url, @osid)";
                    // Street and house number are joined, e.g. Hauptstr. and 5a give Hauptstr. 5a.
                    // With both null the result is an empty string, not NULL.
                    object[] values = { comp.CompanyNameFull, (address.Street + " " + address.HouseNoComplete).Trim(), address.ZipCode, address.City, comm.LandlineNo, comm.Email, comm.Url };
                    string[] names = { "@company", "@street", "@zip", "@city", "@phone", "@email", "@url" };
                    for (int i = 0; i < names.Length; i++)
                        command.Parameters.AddWithValue(names[i], values[i] ?? DBNull.Value);
                    // Each insert affects one row, so added ends up as the number of companies
                    // actually inserted.
                    added += command.ExecuteNonQuery();
                }
            }
            return added;
        }

        /// <summary>
        /// Aktuelle OptiServer-Sperren (Werbeverweigerer) in der Spaltenfolge von OptiServerChange
        /// </summary>
        public DataTable GetBlock()
        {
            DataTable table = new DataTable();
            table.Columns.Add("osc_osid", typeof(int));
            table.Columns.Add("osc_change", typeof(string));
            table.Columns.Add("osc_check", typeof(int));
            table.Columns.Add("osc_create_date", typeof(DateTime));
            foreach (OSBlock block in JsonConvert.DeserializeObject<List<OSBlock>>(Rest("GET", "/blocks", ApiToken)))
                table.Rows.Add(int.Parse(block.ID), block.ChangeType, block.Check, block.CreateDate);
            return table;
        }

        /// <summary>
        /// Adressen der Recherche ("Eigen") oder der cobra-Sperrliste ("Sperr") als Liste an den OptiServer;
        /// liefert 1, wenn der Name dort schon vergeben ist
        /// </summary>
        public int SetUpload(string name, List<string> settings, string type)
        {
            // Type Sperr reads BLOCKLIST. Any other type reads the current user's query table,
            // resolved from IQueryInfo and bracketed through QuoteName.
            string source = type == "Sperr" ? "[dbo].[BLOCKLIST]" : "[dbo]." + QuoteName(CobraMain.Container.ResolveType<IQueryInfo>().QueryTableName);
            DataTable table = new DataTable();
            using (SqlConnection conn = OpenDatabase())
                new SqlDataAdapter("select a.* from [dbo].[ADDRESSES] a where a.ID in (select ID from " + source + ")", conn).Fill(table);
            // Each row becomes a map from the chosen OptiServer field to its column value. For
            // example, settings company-name and place give COMPANY and CITY. A setting missing
            // from UploadFields throws KeyNotFoundException, and NULL or non-string values become
            // null.
            var addresses = table.Rows.Cast<DataRow>().Select(row => settings.ToDictionary(field => field, field => row[UploadFields[field]] as string)).ToList();
            try
            {
                // The anonymous object is serialized with the JSON properties name, type, settings
                // and addresses.
                Rest("POST", "/lists", ApiToken, new { name, type, settings, addresses });
                return 0;
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Conflict)
            {
                // Only 409 Conflict is turned into 1; every other error propagates to the caller.
                return 1;
            }
        }

        public int GetAnzBlacklist()
        {
            using (SqlConnection conn = OpenDatabase())
                return (int)new SqlCommand("select count(*) from [dbo].[BLOCKLIST]", conn).ExecuteScalar();
        }

        /// <summary>
        /// Spalte in ADDRESSES, die die OptiServer-ID hält
        /// </summary>
        public void SetCobraOSIDMapping()
        {
            using (SqlConnection conn = OpenDatabase())
            {
                // Finds ADDRESSES columns whose name contains OPTISERVER. ExecuteScalar takes the
                // first match, or gives null when there is none.
                SqlCommand command = new SqlCommand("select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @table and COLUMN_NAME like @column", conn);
                command.Parameters.AddWithValue("@table", "ADDRESSES");
                command.Parameters.AddWithValue("@column", "%OPTISERVER%");
                CobraOSID = command.ExecuteScalar() as string;
            }
        }

        public void OptiUpdateCheck()
        {
            try
            {
                // A missing or malformed version makes the Version constructor throw, which the
                // empty catch below absorbs.
                Version version = new Version((string)JObject.Parse(Rest("GET", "/update", ApiToken))["version"]);
                // Compares against the version of the executing assembly and prompts only when the
                // server's version is strictly newer.
                if (version > Assembly.GetExecutingAssembly().GetName().Version)
                    System.Windows.Forms.MessageBox.Show("Eine neue Version (" + version + ") von OptiServer - Firmendaten für cobra steht zur Verfügung!", "OptiServer - Update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception)
            {
            }
        }
    }
}
