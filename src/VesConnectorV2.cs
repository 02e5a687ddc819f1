/*
 * Bridges requests arriving over an Azure Relay hybrid connection to databases on the local
 * network. OnStart reads the allowed host:port list, optionally tests each entry with a startup
 * query, then builds and opens the listener. The request handler dispatches on the body: 400-byte
 * framed control signals open or close a raw TCP socket or a database connection with its
 * transaction, other framed bodies carry SQL, and unframed bodies are relayed byte for byte over
 * the socket. The socket, connection and transaction live in variables captured by the handler and
 * shared across requests, so a client must open before it sends traffic, and each request sees
 * what earlier ones left behind. Each request ends by writing a reply to the relayed HTTP response
 * and closing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using Microsoft.Azure.Relay;
using Oracle.ManagedDataAccess.Client;

namespace VesConnectorV2
{
    /// <summary>
    /// Windows service that hosts the relay listener; in developer mode the same instance is
    /// started directly instead of by the service controller.
    /// </summary>
    public class VesConnectorV2 : ServiceBase
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Base64 text that decryptForConnectorSqlMode decodes into the Triple DES key for
        /// passwords carried in connection-opening signals.
        /// </summary>
        private static string ENCRYPTION_KEY_CONNECTOR_SQL_MODE = "3tug7hg2RrarBr1rPN99YyXRXuiJBLK4";

        /// <summary>
        /// Configures log4net from the application configuration before anything logs. In developer
        /// mode OnStart is called here, because no service controller will call it.
        /// </summary>
        public VesConnectorV2()
        {
            string developerMachine = System.Configuration.ConfigurationManager.AppSettings["DeveloperMachine"]?.Trim();

            InitializeComponent();

            log4net.Config.XmlConfigurator.Configure();

            if (string.Equals("true", developerMachine, StringComparison.OrdinalIgnoreCase)) OnStart(new string[0]);
        }

        private IContainer components = null;

        /// <summary>
        /// Runs synchronously to the end, so any exception, such as a malformed DatabaseHostAndPort
        /// entry or an unreachable relay, leaves the service unstarted. The host list is built
        /// first because the startup test and every later signal are checked against it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            logger.Info("service started - VES Connector V2 Server v2.1.0");

            string forceEnableTls12 = System.Configuration.ConfigurationManager.AppSettings["ForceEnableTls12"]?.Trim();
            if (string.Equals("true", forceEnableTls12, StringComparison.OrdinalIgnoreCase))
            {
                logger.Info("forcing enable of TLS 1.2");
                // Changes the process-wide protocol set that later TLS connections relying on
                // ServicePointManager defaults will use.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            // Entries are separated by commas or semicolons, and each must be host:port. A missing
            // setting, or an entry without a colon (including an empty one left by a trailing
            // separator), throws and stops the start. Example: "db1: 1433; db2:1521" becomes
            // "db1:1433" and "db2:1521".
            string databaseHostAndPort = System.Configuration.ConfigurationManager.AppSettings["DatabaseHostAndPort"]?.Trim();
            List<String> databaseHostAndPortList = new List<String>();
            foreach (String hostAndPort in databaseHostAndPort.Split(',',';'))
            {
                string databaseHost = hostAndPort.Split(':')[0].Trim();
                string databasePort = hostAndPort.Split(':')[1].Trim();

                logger.Info("database host: " + databaseHost);
                logger.Info("database port: " + databasePort);

                // Stored trimmed as host:port so parseRemoteHostPort can match incoming signals
                // with an exact string comparison.
                databaseHostAndPortList.Add(databaseHost + ":" + databasePort);
            }

            string databaseHandshakeThreshold = System.Configuration.ConfigurationManager.AppSettings["DatabaseHandshakeThreshold"]?.Trim();
            logger.Info("database handshake threshold (ms): " + databaseHandshakeThreshold);

            // Runs before the relay opens; its failures are only logged.
            connectionStringStartupTest(databaseHostAndPortList);
            
            // RunAsync only builds the listener and its handler; OpenAsync then connects it to the
            // relay, and start-up waits for that task to complete.
            relayListener = RunAsync(databaseHostAndPortList, databaseHandshakeThreshold).GetAwaiter().GetResult();
            relayListener.OpenAsync().GetAwaiter().GetResult();

            logger.Info("Relay listener started");
        }

        protected override void OnStop()
        {
            logger.Info("service stopped");
        }

        private HybridConnectionListener relayListener;

        /// <summary>
        /// Builds a listener authenticated with a shared access signature made from RelayName and
        /// RelayKey, and installs the request handler, without opening the listener. The handshake
        /// threshold falls back to 0, meaning no extra wait, when it is missing or not an integer.
        /// </summary>
        private async Task<HybridConnectionListener> RunAsync(IList<String> databaseHostAndPortList, string databaseHandshakeThresholdStr)
        {
            int databaseHandshakeThreshold = 0;
            int.TryParse(databaseHandshakeThresholdStr, out databaseHandshakeThreshold);

            string accessKeyName = System.Configuration.ConfigurationManager.AppSettings["RelayName"]?.Trim();
            string accessKey = System.Configuration.ConfigurationManager.AppSettings["RelayKey"]?.Trim();
            string relayEndpoint = System.Configuration.ConfigurationManager.AppSettings["RelayEndpoint"]?.Trim();
            logger.Info("Azure Relay endpoint: " + relayEndpoint);

            var tokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(accessKeyName, accessKey);

            var listener = new HybridConnectionListener(new Uri(relayEndpoint), tokenProvider);

            listener.Connecting += (object o, EventArgs e) => { logger.Info("Azure Relay listener connecting"); };
            listener.Offline += (object o, EventArgs e) => { logger.Info("Azure Relay listener offline"); };
            listener.Online += (object o, EventArgs e) => { logger.Info("Azure Relay listener online"); };

            // Session state captured by the handler: at most one raw socket, plus one connection
            // with its current transaction. Open signals replace them, and every later request
            // reuses them.
            Socket socket = null;
            DbConnection dbConn = null;
            DbTransaction dbTx = null;
            object requestLock = new object(); // the socket, connection and transaction serve one request at a time

            // The lambda contains no await, so it runs synchronously inside the lock. Concurrent
            // relay requests therefore wait their turn instead of interleaving on the shared
            // socket or transaction.
            listener.RequestHandler = async (context) =>
            {
                lock (requestLock)
                try
                {
                    byte[] input;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The whole body is buffered, because the framing test below needs both
                        // its first and its last byte.
                        context.Request.InputStream.CopyTo(ms);
                        input = ms.ToArray();
                    }

                    logger.Debug("----------");
                    logger.Debug("received bytes from client: " + input.Length);

                    IList<byte[]> allOutputToClient = new List<byte[]>();

                    // Control signals are exactly 400 bytes, with first byte 2 and last byte 3. An
                    // empty body makes input[0] throw in the next test, and the catch below turns
                    // that into a 500 response.
                    if ((input.Length == 400) && (input[0] == 2) && (input[399] == 3))
                    {
                        string signal = Encoding.UTF8.GetString(input);
                        // Drops the two framing characters and the padding around the text; for
                        // example, a frame holding "VES|OPEN_DATABASE_SOCKET|[db1:1433]" followed
                        // by spaces yields exactly that text.
                        signal = signal.Substring(1, signal.Length - 2).Trim();

                        if (signal?.StartsWith("VES|OPEN_DATABASE_SOCKET") == true)
                        {
                            // Only one raw socket is kept, so the previous one is closed before it
                            // is replaced.
                            socket?.Close();
                            socket = openDatabaseSocket(signal, databaseHostAndPortList, allOutputToClient).GetAwaiter().GetResult();

                            sendAllOutputToClient(allOutputToClient, context);
                        }

                        // This is a separate if, so an open-socket signal also runs through this
                        // chain, where none of the prefixes match it.
                        if (signal?.StartsWith("VES|OPEN_DATABASE_CONNECTION") == true)
                        {
                            dbConn?.Close(); // rolls back a transaction still open
                            // The out parameters reassign the captured dbConn and dbTx, so later
                            // requests see the new connection and its transaction.
                            openDatabaseConnection(signal, databaseHostAndPortList, allOutputToClient, out dbConn, out dbTx);

                            sendAllOutputToClient(allOutputToClient, context);
                        }
                        else if (signal?.StartsWith("VES|CLOSE_DATABASE_SOCKET") == true)
                        {
                            closeDatabaseSocket(signal, socket, allOutputToClient);

                            sendAllOutputToClient(allOutputToClient, context);
                        }
                        else if (signal?.StartsWith("VES|COMMIT_DATABASE_TRANSACTION") == true)
                        {
                            // dbTx is passed by ref so the handler keeps the fresh transaction
                            // that commitDatabaseTransaction begins.
                            commitDatabaseTransaction(signal, dbConn, ref dbTx, allOutputToClient);

                            sendAllOutputToClient(allOutputToClient, context);
                        }
                        else if (signal?.StartsWith("VES|CLOSE_DATABASE_CONNECTION") == true)
                        {
                            // Passed by value, so the captured variables still refer to the closed
                            // objects until the next open replaces them.
                            closeDatabaseConnection(signal, dbConn, dbTx, allOutputToClient);

                            sendAllOutputToClient(allOutputToClient, context);
                        }
                        else if (signal?.StartsWith("VES|SQL") == true)
                        {
                            // Only framed SQL of exactly 400 bytes arrives here; framed SQL of any
                            // other length takes the branch below.
                            handleDatabaseSqlTraffic(input, dbConn, dbTx, context);
                        }
                    }
                    else if ((input[0] == 2) && (input[input.Length - 1] == 3))
                    {
                        handleDatabaseSqlTraffic(input, dbConn, dbTx, context);
                    }
                    else
                    {
                        // Unframed bodies are raw bytes, forwarded unchanged over the socket
                        // opened by an earlier signal. With no socket open this throws, and the
                        // client gets a 500.
                        handleDatabaseSocketTraffic(input, socket, databaseHandshakeThreshold, allOutputToClient, context);
                    }
                }
                catch (Exception e1)
                {
                    try
                    {
                        string details = e1.Message;
                        if (!String.IsNullOrEmpty(details))
                        {
                            // An HTTP reason phrase cannot hold line breaks, so they are flattened
                            // before the message goes into StatusDescription.
                            details = details.Replace("\r", " ").Replace("\n", " ");
                        }

                        logger.Error("internal error occurred: " + details, e1);

                        context.Response.StatusCode = HttpStatusCode.InternalServerError;
                        context.Response.StatusDescription = "internal error occurred: " + details;

                        context.Response.Close();
                    }
                    catch (Exception e2)
                    {
                        logger.Error("internal error occurred: " + e2.Message, e2);

                        context.Response.StatusCode = HttpStatusCode.InternalServerError;
                        context.Response.StatusDescription = "internal error occurred: check remote Connector log";

                        context.Response.Close();
                    }
                }
            };

            return listener;
        }

        /// <summary>
        /// Resolves the target with parseRemoteHostPort, connects a TCP stream socket to it, and
        /// queues a fixed acknowledgement; the details text is only logged. Example:
        /// "VES|OPEN_DATABASE_SOCKET|[db2:1521]" leaves "[db2:1521]" as details, while the bare
        /// command leaves an empty string.
        /// </summary>
        private async Task<Socket> openDatabaseSocket(String signal, IList<String> databaseHostAndPortList, IList<byte[]> allOutputToClient)
        {
            // The form with the trailing pipe is removed first; in the other order, a leading |
            // would remain in the details.
            string signalDetails = signal
                .Replace("VES|OPEN_DATABASE_SOCKET|", "")
                .Replace("VES|OPEN_DATABASE_SOCKET", "")
            ;

            IPEndPoint ipEndPoint = parseRemoteHostPort(signalDetails, databaseHostAndPortList).GetAwaiter().GetResult();

            // The address family comes from the resolved address, so an IPv6 result gets an IPv6
            // socket.
            Socket socket = new Socket(ipEndPoint.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);

            // A failed connect throws to the handler, which replies with a 500 while the captured
            // variable still holds the socket closed just before.
            await socket.ConnectAsync(ipEndPoint);

            string message = "opened database socket";
            if (!String.IsNullOrEmpty(signalDetails))
            {
                message += " - " + signalDetails;
            }
            logger.Info(message);

            allOutputToClient.Add(Encoding.UTF8.GetBytes("opened database socket"));

            return socket;
        }

        /// <summary>
        /// Closes the given socket and queues a fixed acknowledgement. A null socket, when none was
        /// ever opened, throws, and the handler replies with a 500.
        /// </summary>
        private void closeDatabaseSocket(String signal, Socket socket, IList<byte[]> allOutputToClient)
        {
            string signalDetails = signal
                .Replace("VES|CLOSE_DATABASE_SOCKET|", "")
                .Replace("VES|CLOSE_DATABASE_SOCKET", "")
            ;

            socket.Close();

            string message = "closed database socket";
            if (!String.IsNullOrEmpty(signalDetails))
            {
                message += " - " + signalDetails;
            }
            logger.Info(message);

            allOutputToClient.Add(Encoding.UTF8.GetBytes("closed database socket"));
        }

        /// <summary>
        /// Sends the request bytes unchanged, collects the reply in chunks until no more bytes are
        /// waiting, and returns all chunks in one 200 response. Receive blocks until the database
        /// sends at least one byte, so a request that draws no reply waits here.
        /// </summary>
        private void handleDatabaseSocketTraffic(byte[] input, Socket socket, int databaseHandshakeThreshold, IList<byte[]> allOutputToClient, RelayedHttpListenerContext context)
        {
            socket.Send(input);

            bool finishedReading = false;
            while (!finishedReading)
            {
                byte[] output = new byte[1048576]; // buffer size = whole MB
                int bytesRead1 = socket.Receive(output);

                logger.Debug("received bytes from database: " + bytesRead1);
                logger.Debug("bytes available from database: " + socket.Available);

                // Copies only the bytes actually read, for example 512 bytes out of the 1 MB
                // buffer, so the response carries no unused buffer space.
                byte[] copy = new byte[bytesRead1];
                Array.Copy(output, copy, bytesRead1);

                allOutputToClient.Add(copy);

                // Available counts bytes already received but not yet read; 0 is taken as the end
                // of the reply even if the database is still sending.
                finishedReading = socket.Available == 0;
                logger.Debug("finished receiving bytes from database? " + finishedReading);

                // With a threshold, the loop waits that many milliseconds after each read and
                // checks again, so a reply that arrives in bursts is gathered into one response.
                // Example: with a threshold of 200, a second burst arriving 50 ms later makes
                // Available greater than 0 and triggers another read. Each read adds the full wait
                // to the request time.
                if (databaseHandshakeThreshold > 0)
                {
                    logger.Debug("databaseHandshakeThreshold applying for " + databaseHandshakeThreshold + " ms");

                    Thread.Sleep(databaseHandshakeThreshold);

                    finishedReading = socket.Available == 0;
                    logger.Debug("finished receiving bytes from database? " + finishedReading);
                }
            }

            context.Response.StatusCode = HttpStatusCode.OK;
            context.Response.StatusDescription = "OK";

            foreach (byte[] bytes in allOutputToClient)
            {
                logger.Debug("writing output to client: " + bytes.Length);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            context.Response.Close();
        }

        /// <summary>
        /// Parses the bracketed details, decrypts the password, opens a SqlClient or Oracle
        /// connection and begins a transaction at once, so every later SQL signal runs inside a
        /// transaction until a commit or close. Expected details look like "[db1:1433] [SQLServer]
        /// [sales] [app] [ciphertext]"; fewer than five bracket groups throws before anything is
        /// opened.
        /// </summary>
        private void openDatabaseConnection(String signal, IList<String> databaseHostAndPortList, IList<byte[]> allOutputToClient, out DbConnection dbConn, out DbTransaction dbTx)
        {
            string signalDetails = signal
                .Replace("VES|OPEN_DATABASE_CONNECTION|", "")
                .Replace("VES|OPEN_DATABASE_CONNECTION", "")
            ;

            // Bracket group 0 (host:port) is consumed here, and the address passed on below is the
            // resolved IP rather than the host name.
            IPEndPoint ipEndPoint = parseRemoteHostPort(signalDetails, databaseHostAndPortList).GetAwaiter().GetResult();

            string regexPattern1 = "\\[(.*?)\\]";
            MatchCollection regexMatches1 = Regex.Matches(signalDetails, regexPattern1);

            // Compared case-sensitively below, so only SQLServer, SQLAzure and Oracle are accepted
            // here, although getConnectionString also accepts other spellings.
            string databaseType = regexMatches1[1].Value.Replace("[", "").Replace("]", "").Trim();

            string databaseName = regexMatches1[2].Value.Replace("[", "").Replace("]", "").Trim();

            string databaseUser = regexMatches1[3].Value.Replace("[", "").Replace("]", "").Trim();

            string databasePassword = regexMatches1[4].Value.Replace("[", "").Replace("]", "").Trim();
            // The password travels encrypted in the signal and is decrypted only to build the
            // connection string.
            databasePassword = decryptForConnectorSqlMode(databasePassword).GetAwaiter().GetResult();

            if ("SQLServer".Equals(databaseType) || "SQLAzure".Equals(databaseType))
            {
                string connString = getConnectionString(databaseType);
                // Placeholders {0} to {4} are address, port, database name, user and password, in
                // that order; a custom ConnectionString setting must use the same order.
                connString = String.Format(connString, ipEndPoint.Address, ipEndPoint.Port, databaseName, databaseUser, databasePassword);

                dbConn = new SqlConnection(connString);

                dbConn.Open();

                dbTx = dbConn.BeginTransaction();
            }
            else if ("Oracle".Equals(databaseType))
            {
                string connString = getConnectionString(databaseType);
                connString = String.Format(connString, ipEndPoint.Address, ipEndPoint.Port, databaseName, databaseUser, databasePassword);

                dbConn = new OracleConnection(connString);

                dbConn.Open();

                dbTx = dbConn.BeginTransaction();
            }
            else
            {
                // Thrown before dbConn and dbTx are assigned, so the handler's variables keep the
                // connection the caller has just closed.
                throw new ApplicationException("cannot open database connection: unsupported database type: " + databaseType);
            }

            string message = "opened database connection";
            if (!String.IsNullOrEmpty(signalDetails)) // removing the sensitive DB pwd
            {
                // Removes the fifth bracket group, first together with a following space and then
                // on its own. For example, "[h:1] [Oracle] [svc] [u] [abc=]" is logged as "[h:1]
                // [Oracle] [svc] [u] ".
                string sign = signalDetails.Replace(regexMatches1[4].Value + " ", "").Replace(regexMatches1[4].Value, "");
                message += " - " + sign;
            }
            logger.Info(message);

            allOutputToClient.Add(Encoding.UTF8.GetBytes("opened database connection"));
        }

        /// <summary>
        /// Commits and immediately begins a new transaction on the same connection, so an open
        /// transaction is ready for the next SQL signal. With no connection open, dbTx is null and
        /// the call throws, which the handler reports as a 500.
        /// </summary>
        private void commitDatabaseTransaction(String signal, DbConnection dbConn, ref DbTransaction dbTx, IList<byte[]> allOutputToClient)
        {
            string signalDetails = signal
                .Replace("VES|COMMIT_DATABASE_TRANSACTION|", "")
                .Replace("VES|COMMIT_DATABASE_TRANSACTION", "")
            ;

            dbTx.Commit();
            dbTx = dbConn.BeginTransaction();

            string message = "committed database transaction";
            if (!String.IsNullOrEmpty(signalDetails))
            {
                message += " - " + signalDetails;
            }
            logger.Info(message);

            allOutputToClient.Add(Encoding.UTF8.GetBytes("committed database transaction"));
        }

        /// <summary>
        /// Rolls back anything not yet committed, then closes the connection; a null argument is
        /// skipped.
        /// </summary>
        private void closeDatabaseConnection(String signal, DbConnection dbConn, DbTransaction dbTx, IList<byte[]> allOutputToClient)
        {
            string signalDetails = signal
                .Replace("VES|CLOSE_DATABASE_CONNECTION|", "")
                .Replace("VES|CLOSE_DATABASE_CONNECTION", "")
            ;

            if (dbTx != null)
            {
                dbTx.Rollback();
            }

            if (dbConn != null)
            {
                dbConn.Close();
            }

            string message = "closed database connection";
            if (!String.IsNullOrEmpty(signalDetails))
            {
                message += " - " + signalDetails;
            }
            logger.Info(message);

            allOutputToClient.Add(Encoding.UTF8.GetBytes("closed database connection"));
        }

        /// <summary>
        /// Runs one statement from a framed VES|SQL signal inside the current transaction, and
        /// answers with either an XML data set for a query or an update count.
        /// </summary>
        private void handleDatabaseSqlTraffic(byte[] input, DbConnection dbConn, DbTransaction dbTx, RelayedHttpListenerContext context)
        {
            // At most the first 20 bytes are decoded for the prefix test, so a large body is not
            // decoded twice when the prefix does not match.
            byte[] initialBytes = new byte[Math.Min(20, input.Length)];
            Array.Copy(input, initialBytes, initialBytes.Length);

            var firstToken = Encoding.UTF8.GetString(initialBytes);
            // Removes only the leading frame character; any trailing characters of the 20-byte
            // slice do not affect the StartsWith test.
            firstToken = firstToken.Substring(1, firstToken.Length - 1).Trim();

            if (firstToken.StartsWith("VES|SQL"))
            {
                string signal = Encoding.UTF8.GetString(input);
                signal = signal.Substring(1, signal.Length - 2).Trim();

                string sqlAndParams = signal
                    .Replace("VES|SQL|", "")
                    .Replace("VES|SQL", "")
                ;

                // Fields are separated by |: the first is the SQL text, and each further field is
                // a parameter value in order. Example: "select * from t where a=? and b=?|x|null"
                // gives the SQL plus the values "x" and "null".
                String[] tokens = sqlAndParams.Split('|');
                String sql = tokens[0];

                logger.Debug("SQL statement - " + sql);

                // change "?" to (@p1, @p2, ...) or (:p1, :p2, ...)
                int counter1 = 1;
                // Each ? is replaced, left to right, by a numbered name in the connection's
                // dialect: "a=? and b=?" becomes "a=@p1 and b=@p2" for SQL Server or "a=:p1 and
                // b=:p2" for Oracle. Every ? in the text counts, and the numbers line up with the
                // parameters p1, p2 added below.
                while (sql.IndexOf('?') >= 0)
                {
                    string parameterName1 = "";
                    if ("SqlConnection".Equals(dbConn.GetType().Name))
                    {
                        parameterName1 = "@p" + counter1;
                    }
                    else if ("OracleConnection".Equals(dbConn.GetType().Name))
                    {
                        parameterName1 = ":p" + counter1;
                    }

                    int pos = sql.IndexOf('?');

                    sql = sql.Substring(0, pos) + parameterName1 + sql.Substring(pos + 1);

                    counter1++;
                }

                DbCommand dbCmd = null;
                // With no connection open, dbConn.GetType() throws, and the handler answers with a
                // 500.
                if ("SqlConnection".Equals(dbConn.GetType().Name))
                {
                    dbCmd = new SqlCommand();
                }
                else if ("OracleConnection".Equals(dbConn.GetType().Name))
                {
                    dbCmd = new OracleCommand();
                }

                dbCmd.Connection = dbConn;
                dbCmd.CommandText = sql;

                // set all params
                for (int i = 1; i < tokens.Length; i++)
                {
                    string param = tokens[i];
                    // Only the exact lowercase text null becomes a database NULL; "NULL" and the
                    // empty string stay ordinary values.
                    bool nullValue = string.Equals("null", param);

                    if ("SqlConnection".Equals(dbConn.GetType().Name))
                    {
                        // A value prefixed with BASE64BINARY` carries file contents; it is decoded
                        // and bound as binary (Blob for Oracle) instead of text.
                        if (param?.StartsWith("BASE64BINARY`") == true)
                        {
                            byte[] fileData = Convert.FromBase64String(param.Replace("BASE64BINARY`", ""));
                            SqlParameter p1 = new SqlParameter("p" + i, SqlDbType.Binary);
                            p1.Value = fileData;
                            dbCmd.Parameters.Add(p1);

                            logger.Debug("SQL param " + i + " - (binary file) size " + fileData.Length + " bytes");
                        }
                        else
                        {
                            if (!nullValue)
                            {
                                // Every non-binary value is bound as text, so numbers and dates
                                // arrive as strings in whatever format the client sent.
                                dbCmd.Parameters.Add(new SqlParameter("p" + i, param));
                            }
                            else
                            {
                                dbCmd.Parameters.Add(new SqlParameter("p" + i, DBNull.Value));
                            }

                            logger.Debug("SQL param " + i + " - " + param);
                        }
                    }
                    else if ("OracleConnection".Equals(dbConn.GetType().Name))
                    {
                        if (param?.StartsWith("BASE64BINARY`") == true)
                        {
                            byte[] fileData = Convert.FromBase64String(param.Replace("BASE64BINARY`", ""));
                            Oracle.ManagedDataAccess.Client.OracleParameter p1 = new Oracle.ManagedDataAccess.Client.OracleParameter("p" + i, Oracle.ManagedDataAccess.Client.OracleDbType.Blob);
                            p1.Value = fileData;
                            dbCmd.Parameters.Add(p1);

                            logger.Debug("SQL param " + i + " - (binary file) size " + fileData.Length + " bytes");
                        }
                        else
                        {
                            if (!nullValue)
                            {
                                dbCmd.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("p" + i, param));
                            }
                            else
                            {
                                dbCmd.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("p" + i, DBNull.Value));
                            }

                            logger.Debug("SQL param " + i + " - " + param);
                        }
                    }
                }

                logger.Debug("about to run SQL");

                // Binding the current transaction keeps the statement inside the work that later
                // commit or close signals will commit or roll back; SqlClient refuses a command on
                // a connection with a pending transaction unless the transaction is set.
                dbCmd.Transaction = dbTx;

                // run SQL
                if (sql.ToLower().StartsWith("select"))
                {
                    DbDataReader reader1 = dbCmd.ExecuteReader();

                    logger.Debug("about to create raw XML file");

                    // create a raw XML file
                    int fieldCount = reader1.FieldCount;
                    // TempFilePath must be set, because a missing value makes EndsWith throw. The
                    // GUID gives each temporary file its own name.
                    string tempFilePath = System.Configuration.ConfigurationManager.AppSettings["TempFilePath"]?.Trim();
                    if (!tempFilePath.EndsWith("/"))
                    {
                        tempFilePath += "/";
                    }
                    string rawXmlFile = tempFilePath + "raw_xml_" + Guid.NewGuid() + "_" + new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds() + ".xml";
                    using (reader1)
                    using (StreamWriter outputFile = new StreamWriter(rawXmlFile))
                    {
                        // Rows are streamed to disk rather than held in memory; each row becomes a
                        // record element with one child per column.
                        outputFile.Write("<DataSet xmlns=\"http://www.exchangenetwork.net/schema/dataset/2\">");

                        while (reader1.Read())
                        {
                            outputFile.Write("<record>");

                            for (int i = 1; i <= fieldCount; i++)
                            {
                                // Column names are encoded into valid XML names; for example, a
                                // column "order id" becomes order_x0020_id.
                                string columnName = XmlConvert.EncodeLocalName(reader1.GetName(i - 1));
                                object columnValue = reader1.GetValue(i - 1);

                                outputFile.Write("<" + columnName + ">");
                                // SQL NULL comes back as DBNull, whose text is empty, so NULL and
                                // empty strings both give an empty element. Values use their
                                // default ToString formatting under the current culture.
                                outputFile.Write(columnValue == null ? "" : SecurityElement.Escape(columnValue.ToString()));
                                outputFile.Write("</" + columnName + ">");
                            }

                            outputFile.Write("</record>");
                        }

                        outputFile.Write("</DataSet>");
                    }
                    reader1.Close();

                    logger.Debug("about to send raw XML file to client");

                    Stream inputStream = File.OpenRead(rawXmlFile);

                    context.Response.StatusCode = HttpStatusCode.OK;
                    context.Response.StatusDescription = "OK";

                    logger.Debug("writing output to client: " + inputStream.Length);
                    // The finally block deletes the temporary file even when copying it to the
                    // client fails.
                    try
                    {
                        inputStream.CopyTo(context.Response.OutputStream);

                        context.Response.Close();
                    }
                    finally
                    {
                        inputStream.Close();

                        File.Delete(rawXmlFile);
                    }
                }
                else // update or delete
                {
                    // Both providers return -1 for statement types that report no row count.
                    int rowsAffected = dbCmd.ExecuteNonQuery();

                    logger.Debug(rowsAffected + " rows updated");

                    // For example, three deleted rows give <UpdateCount>3</UpdateCount>.
                    byte[] updateCountBytes = Encoding.UTF8.GetBytes("<UpdateCount>" + rowsAffected + "</UpdateCount>");

                    context.Response.StatusCode = HttpStatusCode.OK;
                    context.Response.StatusDescription = "OK";

                    logger.Debug("writing output to client: " + updateCountBytes.Length);
                    context.Response.OutputStream.Write(updateCountBytes, 0, updateCountBytes.Length);

                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// Chooses which configured database a signal may reach. With a single configured entry,
        /// that entry is always used. Otherwise the first bracket group of the details names
        /// host:port and is accepted only if it matches a configured entry; a mismatch or a missing
        /// group falls back to the first configured entry. Example: with db1:1433 and db2:1521
        /// configured, "[db2:1521]" picks db2, while "[db3:1521]" logs a warning and picks db1.
        /// </summary>
        private async Task<IPEndPoint> parseRemoteHostPort(String signalDetails, IList<String> databaseHostAndPortList)
        {
            string databaseHost = "";
            string databasePortStr = "";

            if (databaseHostAndPortList.Count == 1)
            {
                // if only one host/port configured, must use it
                databaseHost = databaseHostAndPortList.First().Split(':')[0].Trim();
                databasePortStr = databaseHostAndPortList.First().Split(':')[1].Trim();

                logger.Info("opening database: using configured host = " + databaseHost + ", port = " + databasePortStr);
            }
            else
            {
                string regexPattern = "\\[(.*?)\\]";
                MatchCollection regexMatches = Regex.Matches(signalDetails, regexPattern);

                if (regexMatches.Count > 0)
                {
                    // use host and port parsed from incoming database opening signal
                    string remoteHostAndPort = regexMatches[0].Value;
                    remoteHostAndPort = remoteHostAndPort.Replace("[", "").Replace("]", "").Trim();

                    logger.Debug("parseRemoteHostPort: parsed remoteHostAndPort = " + remoteHostAndPort);

                    databaseHost = remoteHostAndPort.Split(':')[0].Trim();
                    databasePortStr = remoteHostAndPort.Split(':')[1].Trim();

                    string databaseStr = databaseHost + ":" + databasePortStr;
                    // The comparison is exact and case-sensitive on the trimmed host:port text, so
                    // DB2:1521 does not match db2:1521.
                    if (databaseHostAndPortList.Contains(databaseStr))
                    {
                        logger.Info("opening database: using incoming remote host = " + databaseHost + ", port = " + databasePortStr);
                    }
                    else
                    {
                        logger.Warn("incoming remote host/port not configured, host = " + databaseHost + ", port = " + databasePortStr);

                        databaseHost = databaseHostAndPortList.First().Split(':')[0].Trim();
                        databasePortStr = databaseHostAndPortList.First().Split(':')[1].Trim();

                        logger.Info("opening database: using configured host = " + databaseHost + ", port = " + databasePortStr);
                    }
                }
                else // programming error, since it's not possible (connector server cannot verify host/port if client does not send any)
                {
                    databaseHost = databaseHostAndPortList.First().Split(':')[0].Trim();
                    databasePortStr = databaseHostAndPortList.First().Split(':')[1].Trim();

                    logger.Info("opening database: using configured host = " + databaseHost + ", port = " + databasePortStr);
                }
            }

            int databasePort = 0;
            // A non-numeric port leaves 0.
            int.TryParse(databasePortStr, out databasePort);

            IPHostEntry ipHostInfo = await Dns.GetHostEntryAsync(databaseHost);

            // The first address returned by DNS is used, whatever its address family.
            IPAddress ipAddress = ipHostInfo.AddressList[0];

            IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, databasePort);

            return ipEndPoint;
        }

        /// <summary>
        /// Writes every queued chunk, in order, as the body of a 200 response and closes it, which
        /// completes the request.
        /// </summary>
        private void sendAllOutputToClient(IList<byte[]> allOutputToClient, RelayedHttpListenerContext context)
        {
            context.Response.StatusCode = HttpStatusCode.OK;
            context.Response.StatusDescription = "OK";

            foreach (byte[] bytes in allOutputToClient)
            {
                logger.Debug("writing output to client: " + bytes.Length);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            context.Response.Close();
        }

        /// <summary>
        /// Runs only when all four ConnectionStringStartupTest settings are non-empty, and tries
        /// each configured host:port in turn with a timestamp query. Failures are logged per host
        /// and never stop the service. Unlike openDatabaseConnection, it uses the host name rather
        /// than a resolved address, and the credential exactly as configured, without decryption.
        /// </summary>
        private void connectionStringStartupTest(IList<String> databaseHostAndPortList)
        {
            if (!String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseType"])
                    && !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseName"])
                    && !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseUser"])
                    && !String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseCredential"]))
            {
                logger.Info("----------");

                foreach (string hostAndPort in databaseHostAndPortList)
                {
                    try
                    {
                        string databaseHost = hostAndPort.Split(':')[0].Trim();
                        string databasePort = hostAndPort.Split(':')[1].Trim();

                        string databaseType = System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseType"]?.Trim();
                        string databaseName = System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseName"]?.Trim();
                        string databaseUser = System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseUser"]?.Trim();
                        string databaseCredential = System.Configuration.ConfigurationManager.AppSettings["ConnectionStringStartupTestDatabaseCredential"]?.Trim();
                        string connString = getConnectionString(databaseType);

                        connString = String.Format(connString, databaseHost, databasePort, databaseName, databaseUser, databaseCredential);
                        // Masks everything from Password= up to the next semicolon; for example,
                        // "User ID=u;Password=x;" is logged as "User ID=u;Password=***;".
                        string connStringForDisplay = Regex.Replace(connString, "Password=.*?;", "Password=***;");

                        logger.Info("connection startup test: database type: " + databaseType);
                        logger.Info("connection startup test: host and port: " + hostAndPort);
                        logger.Info("connection startup test: connection string: " + connStringForDisplay);

                        // Type matching here ignores case and also accepts "SQL Server" and "SQL
                        // Azure" with a space. An unrecognized type either fails in String.Format
                        // above, when no ConnectionString setting exists, or runs no query.
                        if (string.Equals("Oracle", databaseType, StringComparison.OrdinalIgnoreCase))
                        {
                            using (DbConnection dbConn = new OracleConnection(connString))
                            {
                                dbConn.Open();

                                DbCommand dbCmd = new OracleCommand();
                                dbCmd.Connection = dbConn;
                                dbCmd.CommandText = "SELECT SYSDATE AS database_timestamp FROM DUAL";
                                DbDataReader reader = dbCmd.ExecuteReader();
                                while (reader.Read())
                                {
                                    DateTime timestamp = reader.GetDateTime(0);

                                    logger.Info("connection startup test: success: database returned timestamp " + timestamp);
                                }
                                dbCmd.Connection.Close();
                            }
                        }
                        else if (string.Equals("SQLServer", databaseType, StringComparison.OrdinalIgnoreCase)
                                || string.Equals("SQL Server", databaseType, StringComparison.OrdinalIgnoreCase)
                                || string.Equals("SQLAzure", databaseType, StringComparison.OrdinalIgnoreCase)
                                || string.Equals("SQL Azure", databaseType, StringComparison.OrdinalIgnoreCase))
                        {
                            using (DbConnection dbConn = new SqlConnection(connString))
                            {
                                dbConn.Open();

                                DbCommand dbCmd = new SqlCommand();
                                dbCmd.Connection = dbConn;
                                dbCmd.CommandText = "SELECT GetDate() AS database_timestamp";
                                DbDataReader reader = dbCmd.ExecuteReader();
                                while (reader.Read())
                                {
                                    DateTime timestamp = reader.GetDateTime(0);

                                    logger.Info("connection startup test: success: database returned timestamp " + timestamp);
                                }
                                dbCmd.Connection.Close();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("connection startup test: failure: " + e.Message, e);
                    }
                    logger.Info("----------");
                }
            }
        }

        /// <summary>
        /// Returns the ConnectionString setting when present, used unchanged for every database
        /// type. Otherwise it returns a built-in format for Oracle or SQL Server, or null for any
        /// other type, which makes the caller's String.Format throw.
        /// </summary>
        private string getConnectionString(string databaseType)
        {
            string connString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"]?.Trim();
            if (string.IsNullOrEmpty(connString))
            {
                if (string.Equals("Oracle", databaseType, StringComparison.OrdinalIgnoreCase))
                {
                    connString = "Data Source=(description=(address=(host={0})(protocol=tcp)(port={1}))(connect_data=(service_name={2})));User ID={3};Password={4};";
                }
                else if (string.Equals("SQLServer", databaseType, StringComparison.OrdinalIgnoreCase)
                        || string.Equals("SQL Server", databaseType, StringComparison.OrdinalIgnoreCase)
                        || string.Equals("SQLAzure", databaseType, StringComparison.OrdinalIgnoreCase)
                        || string.Equals("SQL Azure", databaseType, StringComparison.OrdinalIgnoreCase))
                {
                    connString = "Data Source={0},{1};Initial Catalog={2};User Id={3};Password={4};"; // use comma not colon for port
                }
            }
            return connString;
        }

        /// <summary>
        /// Decodes the Base64 ciphertext and decrypts it with Triple DES in ECB mode with PKCS7
        /// padding, returning UTF-8 text. Malformed Base64 or an undecryptable ciphertext throws,
        /// and the handler reports a 500.
        /// </summary>
        private async Task<string> decryptForConnectorSqlMode(string password)
        {
            byte[] inputArray = Convert.FromBase64String(password);

            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
            byte[] keyArray = Convert.FromBase64String(ENCRYPTION_KEY_CONNECTOR_SQL_MODE);
            tripleDES.Key = keyArray;
            tripleDES.Mode = CipherMode.ECB;
            tripleDES.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tripleDES.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
            // Clears the key material held by the provider once the block is decrypted.
            tripleDES.Clear();

            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Releases the designer container only on explicit disposal; when disposing is false, only
        /// the base class runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }

        #endregion
    }
}
