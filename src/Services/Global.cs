/*
 * Global is a lazily built, process-wide singleton. Its constructor reads every setting from the
 * app config and records status "ON" in service_status, so the first getInstance call fails if
 * either the config or the database is unusable. It then acts as the shared gateway for the
 * service. It runs PostgreSQL statements through Execute with positional @p0, @p1… parameters. It
 * writes event logs either at once or buffered for a binary COPY, and it keeps the ISO message
 * log, the STAN sequence and the cvc_validation rows (Pending, then Sent by the writer, then the
 * host's status set by the listener). It also makes HTTP calls to the wallet web service and the
 * SMS gateway. Apart from the constructor and SaveServiceStatus, methods catch their own
 * exceptions and log them instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using ReconciliationService.Model;
using zenvaLix.Models;
using zenvaLix.Services.TCPIP;

namespace zenvaLix.Services
{
    // The service's settings (the exe's .config), its database and its calls to the wallet web service and the SMS gateway
    class Global
    {
        private const string ServiceName = "CardsService";
        /// <summary>
        /// Marked volatile so that a thread taking the unlocked fast path in getInstance reads the
        /// published reference rather than a stale null.
        /// </summary>
        private static volatile Global instance;
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Random is not thread-safe, so RandomString locks on this shared instance while drawing
        /// characters.
        /// </summary>
        private static readonly Random random = new Random();

        private readonly string connectionString;
        private readonly string SMSGatewayUrl;
        private readonly object logBulkLock = new object();
        /// <summary>
        /// Each row is five strings (process, method, event type, description, session) followed by
        /// a DateTime. ExecuteLogBulk casts by these positions, so the layout must not change.
        /// </summary>
        private List<object[]> logBulk = new List<object[]>();

        public string EPIPAddress { get; }
        public int EPPort { get; }
        public int BackLog { get; }
        public bool isTrace { get; }
        public int TimeOut { get; }
        public string DE123BeforeCVV { get; }
        public string DE123AfterCVV { get; }
        public string ixriRioWSUrl { get; }
        public string mobileNbrsToAlert { get; }
        public CardConfig cardConfig { get; }

        private Global()
        {
            // A missing setting makes int.Parse, bool.Parse or double.Parse throw, as does
            // malformed text. A missing connection string entry throws at the .ConnectionString
            // access. Any of these aborts construction.
            var settings = ConfigurationManager.AppSettings;
            EPIPAddress = settings["EPIPAddress"];
            EPPort = int.Parse(settings["EPPort"]);
            BackLog = int.Parse(settings["BackLog"]);
            isTrace = bool.Parse(settings["isTrace"]);
            TimeOut = int.Parse(settings["TimeOut"]);
            DE123BeforeCVV = settings["DE123BeforeCVV"];
            DE123AfterCVV = settings["DE123AfterCVV"];
            ixriRioWSUrl = settings["ixriRioWSUrl"];
            mobileNbrsToAlert = settings["mobileNbrsToAlert"];
            SMSGatewayUrl = settings["SMSGatewayUrl"];
            cardConfig = new CardConfig
            {
                CashAdvance_MaxProcessingTime = double.Parse(settings["CashAdvance_MaxProcessingTime"]),
                ATMWithdrawal_MaxProcessingTime = double.Parse(settings["ATMWithdrawal_MaxProcessingTime"]),
                Online_MaxProcessingTime = double.Parse(settings["Online_MaxProcessingTime"]),
                POS_MaxProcessingTime = double.Parse(settings["POS_MaxProcessingTime"])
            };
            // This must be assigned before SaveServiceStatus below, because Execute opens its
            // connection with it.
            connectionString = ConfigurationManager.ConnectionStrings["CardsService"].ConnectionString;

            // Not wrapped in a try, so a database failure here stops construction. getInstance
            // reports it as an InstanceException.
            SaveServiceStatus("srv_status", "ON", "");
        }

        public static Global getInstance()
        {
            // Double-checked locking: once built, callers skip the lock. The second check inside
            // the lock keeps two racing threads from each constructing an instance.
            if (instance == null)
            {
                lock (instanceLock)
                {
                    try
                    {
                        if (instance == null)
                        {
                            instance = new Global();
                        }
                    }
                    catch (Exception e)
                    {
                        // The assignment never happened, so instance stays null and the next
                        // getInstance call tries construction again.
                        throw new InstanceException("Could not start from the settings and the database: " + e.Message, e);
                    }
                }
            }
            return instance;
        }

        private NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] values)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// Each call opens its own connection and returns the first column of the first row, or
        /// null when the statement yields no rows (an INSERT without RETURNING, for example).
        /// Exceptions reach the caller.
        /// </summary>
        private object Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = Command(conn, sql, values))
                {
                    return cmd.ExecuteScalar();
                }
            }
        }

        // PostgreSQL text can't hold a NUL
        private static string NoNul(string text)
        {
            // Null stays null. Each NUL character becomes the two visible characters backslash and
            // zero, so "A\0B" is stored as A\0B.
            return text?.Replace("\0", "\\0");
        }

        /// <summary>
        /// Writes one row at once. On any database error the entry goes to stderr with the reason
        /// instead, so this never throws.
        /// </summary>
        public void Log(string process, string method, string eventType, string description, string session)
        {
            try
            {
                Execute("INSERT INTO event_log (process, method, event_type, description, session) VALUES (@p0, @p1, @p2, @p3, @p4)",
                    process, method, eventType, NoNul(description), session);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(DateTime.Now + " " + process + " " + method + " " + eventType + " " + NoNul(description) + " (not logged: " + e.Message + ")");
            }
        }

        /// <summary>
        /// Only buffers the row in memory. Nothing reaches the database until ExecuteLogBulk runs.
        /// </summary>
        public void LogBulk(string process, string method, string eventType, string description, DateTime date, string session)
        {
            lock (logBulkLock)
            {
                logBulk.Add(new object[] { process, method, eventType, NoNul(description), session, date });
            }
        }

        public void ExecuteLogBulk()
        {
            List<object[]> rows;
            lock (logBulkLock)
            {
                // The list is swapped under the lock so LogBulk calls made during the COPY go into
                // the fresh list. The COPY itself then runs without holding the lock.
                rows = logBulk;
                logBulk = new List<object[]>();
            }
            if (rows.Count == 0)
            {
                return;
            }

            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
                {
                    conn.Open();
                    // The column order here must match the row layout: the five strings at indexes
                    // 0 to 4, then the timestamp at index 5.
                    using (NpgsqlBinaryImporter writer = conn.BeginBinaryImport("COPY event_log (process, method, event_type, description, session, logged_at) FROM STDIN (FORMAT BINARY)"))
                    {
                        foreach (object[] row in rows)
                        {
                            writer.StartRow();
                            for (int i = 0; i < 5; i++)
                            {
                                writer.Write((string)row[i], NpgsqlDbType.Text);
                            }
                            writer.Write((DateTime)row[5], NpgsqlDbType.Timestamp);
                        }
                        // Without Complete, disposing the importer cancels the COPY and no rows
                        // are saved.
                        writer.Complete();
                    }
                }
            }
            catch (Exception e)
            {
                // The swapped rows are not put back into the buffer. Only their count reaches
                // stderr.
                Console.Error.WriteLine(DateTime.Now + " " + rows.Count + " log rows not logged: " + e.Message);
            }
        }

        // One row a message; isListener: sent or read by the listener, else by the CVC validation writer
        public void pushISOLog(string tranSimID, string[] DE, string lengthHeader, int length, string message, string remoteEndpoint, string session, bool isListener)
        {
            try
            {
                // DE is indexed by field number and holds the MTI at 129, so it needs at least 130
                // entries. The STAN is at 11, the RRN at 37 and the response code at 39. The
                // process column is LISTENER or WRITER, chosen by isListener.
                Execute("INSERT INTO iso_log (process, tran_sim_id, mti, stan, rrn, response_code, length_header, length, message, remote_endpoint, session) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
                    isListener ? "LISTENER" : "WRITER", tranSimID, DE[129], DE[11], DE[37], DE[39], Server.AsciiToHex(lengthHeader), length, NoNul(message), remoteEndpoint, session);
            }
            catch (Exception e)
            {
                // Log never throws, so a failure here is reported without interrupting the caller.
                Log(isListener ? "LISTENER" : "WRITER", "pushISOLog", "Exception", e.Message, session);
            }
        }

        private void SaveServiceStatus(string field, string value, string description)
        {
            // An upsert keyed on (service, field): the first write inserts the row, and later
            // writes replace value and description and refresh updated_at. It throws on failure.
            // The constructor lets that propagate, while updateService catches it.
            Execute("INSERT INTO service_status (service, field, value, description) VALUES (@p0, @p1, @p2, @p3) " +
                "ON CONFLICT (service, field) DO UPDATE SET value = EXCLUDED.value, description = EXCLUDED.description, updated_at = now()",
                ServiceName, field, value, description);
        }

        public void updateService(string field, string value, string description)
        {
            try
            {
                SaveServiceStatus(field, value, description);
            }
            catch (Exception e)
            {
                Log("LISTENER", "updateService", "Exception", e.Message, null);
            }
        }

        // Next STAN from the database, 1 to 999999 and round again; 0 when there is none
        public int getSTAN(string session)
        {
            try
            {
                // The bigint from nextval is converted to int. Any failure returns 0, so callers
                // must treat 0 as having no STAN.
                return Convert.ToInt32(Execute("SELECT nextval('stan_seq')"));
            }
            catch (Exception e)
            {
                Log("WRITER", "getSTAN", "Exception", e.Message, session);
                return 0;
            }
        }

        // The CVC validation requests not sent yet
        public List<CVCValidation> getCVCValidations()
        {
            try
            {
                // Rows come oldest id first. The card number, expiry date and CVC are returned
                // exactly as stored, without decryption.
                List<CVCValidation> result = new List<CVCValidation>();
                using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = Command(conn, "SELECT id, card_number, expiry_date, cvc, acct_no FROM cvc_validation WHERE status = @p0 ORDER BY id", new object[] { "Pending" }))
                    using (NpgsqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL in any of the five columns makes GetString or GetInt64 throw.
                            // That fails the whole read, and the method returns null rather than a
                            // partial list.
                            result.Add(new CVCValidation
                            {
                                Id = reader.GetInt64(0),
                                CardNumber = reader.GetString(1),
                                ExpiryDate = reader.GetString(2),
                                CVC = reader.GetString(3),
                                AcctNo = reader.GetInt64(4),
                                Status = "Pending"
                            });
                        }
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                Log("WRITER", "getCVCValidations", "Exception", e.Message, null);
                // Returns null on failure but an empty list when nothing is pending, so callers
                // must check for both.
                return null;
            }
        }

        // request: the request was sent with its STAN and RRN; response: the request with that STAN and RRN gets the host's status
        public void updateCVCValidationRequest(CVCValidation cvcValidation, string type)
        {
            try
            {
                // "request" marks one row by Id as Sent and records its STAN and RRN. Any other
                // type matches rows on the STAN and RRN pair together. An answer whose pair
                // matches no row changes nothing and raises no error.
                if (type == "request")
                {
                    Execute("UPDATE cvc_validation SET stan = @p1, rrn = @p2, status = @p3, updated_at = now() WHERE id = @p0",
                        cvcValidation.Id, cvcValidation.SystemTraceAuditNumber, cvcValidation.RetrievalReferenceNumber, "Sent");
                }
                else
                {
                    Execute("UPDATE cvc_validation SET status = @p2, updated_at = now() WHERE stan = @p0 AND rrn = @p1",
                        cvcValidation.SystemTraceAuditNumber, cvcValidation.RetrievalReferenceNumber, cvcValidation.Status);
                }
            }
            catch (Exception e)
            {
                Log(type == "request" ? "WRITER" : "LISTENER", "updateCVCValidationRequest", "Exception", e.Message, null);
            }
        }

        public string serializeToJSON(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T deserializeJSON<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        // The answer's text goes into api.response; on failure it is logged and api.response stays empty
        public void callWebService(ref RestAPIRequest api, string session)
        {
            try
            {
                // Each header is set by name, with a null value sent as an empty string. A body,
                // along with its content type and length, is written only when api.body is not
                // null.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(api.URL);
                request.Method = api.methodType;
                if (api.headers != null)
                {
                    foreach (KeyValuePair<string, string> header in api.headers)
                    {
                        request.Headers[header.Key] = header.Value ?? "";
                    }
                }
                if (api.body != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(api.body);
                    request.ContentType = api.contentType;
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                // HttpWebRequest throws a WebException for a non-success HTTP status as well as
                // for network errors. Either case lands in the catch below and leaves api.response
                // unset.
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    api.response = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Log("LISTENER", "callWebService", "Exception", api.methodType + " " + api.URL + " : " + e.Message, session);
            }
        }

        private Response Call(string method, string body, string session)
        {
            // Every wallet call is a JSON POST to ixriRioWSUrl followed by the method name, for
            // example ixriRioWSUrl + "NotifyUser", with the session passed in a Session header.
            RestAPIRequest api = new RestAPIRequest
            {
                methodType = "POST",
                headers = new Dictionary<string, string> { { "Session", session } },
                URL = ixriRioWSUrl + method,
                body = body,
                contentType = "application/JSON"
            };
            callWebService(ref api, session);
            try
            {
                // Callers get null both when the HTTP call failed (api.response still unset) and
                // when the answer cannot be parsed as Response JSON.
                return deserializeJSON<Response>(api.response);
            }
            catch (Exception)
            {
                Log("LISTENER", method, "Exception", "Could not parse response", session);
                return null;
            }
        }

        // Reverses a pushed transaction on the web service, and notifies the user when it was reversed
        public void ReverseTransaction(string session, TransactionData transactionData, NotifyUser notifyUser)
        {
            // Local time as yyyyMMddHHmmssfff: 17 digits down to milliseconds.
            transactionData.TimeStamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            transactionData.isSentTimeStamp = true;

            Response response = Call("ReverseTransaction", serializeToJSON(transactionData), session);
            // Only a Message equal to "reversed" in any case together with GlobalCode 0 counts as
            // a reversal. Anything else is logged and no notification is sent.
            if (response != null && response.Message.ToLower().Equals("reversed") && response.GlobalCode == 0)
            {
                // The NotifyUser fields are passed through unchanged, with message "Reversed", no
                // data and sendNotification set to true.
                NotifyUser(session, notifyUser.Form, notifyUser.functionName, notifyUser.user, notifyUser.transaction, notifyUser.flag, notifyUser.isCard,
                    notifyUser.isDebit, notifyUser.isPayment, notifyUser.notificationType, transactionData, "Reversed", null, true);
            }
            else
            {
                Log("LISTENER", "ReverseTransaction", "Error", "Not reversed : " + (response == null ? "no response" : response.Message), session);
            }
        }

        public void NotifyUser(string session, string Form, string functionName, string user, string transaction, string flag, bool isCard, bool isDebit,
            bool isPayment, string notificationType, TransactionData transactionData, string message, object data, bool sendNotification)
        {
            // Json.NET names the JSON properties after these members exactly, so the casing sent
            // is Form, functionName, transactionData and so on.
            var notification = new
            {
                Form, functionName, user, transaction, flag, isCard, isDebit, isPayment, notificationType, transactionData, message, data, sendNotification
            };
            Response response = Call("NotifyUser", serializeToJSON(notification), session);
            // A failed notification is only logged and never thrown back to the caller.
            if (response == null || response.GlobalCode != 0)
            {
                Log("LISTENER", "NotifyUser", "Error", "User not notified : " + (response == null ? "no response" : response.Message), session);
            }
        }

        // One SMS a number of the comma-separated list
        public void SendDirectSMS(string numbers, string text)
        {
            // A null list sends nothing. Each entry is trimmed and blank entries are skipped, so
            // "a, ,b" sends two messages. Because callWebService catches its own errors, one
            // failed number does not stop the rest.
            foreach (string number in (numbers ?? "").Split(','))
            {
                if (number.Trim().Length == 0)
                {
                    continue;
                }
                // No headers or session are attached, so errors from this request are logged with
                // a null session.
                RestAPIRequest api = new RestAPIRequest
                {
                    methodType = "POST",
                    URL = SMSGatewayUrl,
                    body = serializeToJSON(new { to = number.Trim(), text }),
                    contentType = "application/JSON"
                };
                callWebService(ref api, null);
            }
        }

        /// <summary>
        /// Draws from the 36 upper-case letters and digits. A length of 0 or less gives an empty
        /// string.
        /// </summary>
        public string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            StringBuilder sb = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < length; i++)
                {
                    sb.Append(chars[random.Next(chars.Length)]);
                }
            }
            return sb.ToString();
        }
    }
}
