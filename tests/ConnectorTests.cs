/*
 * Runs VesConnectorV2 end to end. A class fixture starts SqlServer.TdsServer on port 14330, which
 * forwards to PostgreSQL on local port 5432, waits until it accepts connections, then constructs
 * the connector and keeps the text logged into log4net's single MemoryAppender. The tests post raw
 * bytes to the connector's HTTP listener on port 9360, path ves-test, and check the reply body or,
 * for failures, the reason phrase. The connector keeps its database connection and transaction
 * between requests, so the posts inside a test depend on their order.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using log4net;
using log4net.Appender;
using Xunit;

namespace VesConnectorV2
{
    // The SQL Server stand-in on port 14330, and the connector started as Program.Main starts it on a developer's machine.
    public class StartedConnector
    {
        /// <summary>
        /// Rendered messages of all events the MemoryAppender holds, joined with newlines, so a
        /// test can match several lines at once.
        /// </summary>
        public readonly string Log;

        public StartedConnector()
        {
            new Thread(() => SqlServer.TdsServer.Main(new[] { "14330", "127.0.0.1:5432" })) { IsBackground = true }.Start();
            // Retries every 100 ms with no time limit, because the connector's startup test
            // reaches port 14330 and must find the server already listening.
            while (true)
            {
                try { new TcpClient("127.0.0.1", 14330).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Log = Start();
        }

        public static string Start()
        {
            // Constructing the connector is what starts it; Single throws unless the log4net
            // configuration holds exactly one MemoryAppender.
            new VesConnectorV2();
            MemoryAppender memory = LogManager.GetRepository().GetAppenders().OfType<MemoryAppender>().Single();
            return string.Join("\n", memory.GetEvents().Select(e => e.RenderedMessage));
        }
    }

    public class ConnectorTests : IClassFixture<StartedConnector>
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly StartedConnector connector;

        public ConnectorTests(StartedConnector connector)
        {
            this.connector = connector;
        }

        private static HttpResponseMessage Post(byte[] body, int port = 9360)
        {
            return client.PostAsync("http://127.0.0.1:" + port + "/ves-test/", new ByteArrayContent(body)).Result;
        }

        private static string Answer(byte[] body)
        {
            HttpResponseMessage response = Post(body);
            Assert.True(response.IsSuccessStatusCode, response.ReasonPhrase);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static byte[] Signal(string text)
        {
            // Pads to 398 characters, so every signal frame is 400 characters long: 25 characters
            // of text get 373 spaces. Sql frames are not padded.
            return Encoding.UTF8.GetBytes("\u0002" + text.PadRight(398) + "\u0003");
        }

        private static byte[] Sql(string text)
        {
            return Encoding.UTF8.GetBytes("\u0002VES|SQL|" + text + "\u0003");
        }

        // the password goes 3DES-encrypted under the connector's key, as a client sends it
        private static byte[] Open(int port, string type)
        {
            // The 3DES key is read by reflection from the connector's private static field;
            // renaming that field makes GetField return null and this line throw.
            string key = (string)typeof(VesConnectorV2).GetField("ENCRYPTION_KEY_CONNECTOR_SQL_MODE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider { Key = Convert.FromBase64String(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
            byte[] password = Encoding.UTF8.GetBytes("ves");
            return Signal("VES|OPEN_DATABASE_CONNECTION|[127.0.0.1:" + port + "] [" + type + "] [ves] [ves] ["
                + Convert.ToBase64String(tripleDES.CreateEncryptor().TransformFinalBlock(password, 0, password.Length)) + "]");
        }

        [Fact]
        public void StartRunsTheStartupTestAndListens()
        {
            Assert.Contains("connection startup test: host and port: 127.0.0.1:5432\nconnection startup test: connection string: Data Source=127.0.0.1,5432;Initial Catalog=ves;User Id=ves;Password=***;\nconnection startup test: failure:", connector.Log);
            Assert.Contains("connection string: Data Source=127.0.0.1,14330;Initial Catalog=ves;User Id=ves;Password=***;\nconnection startup test: success: database returned timestamp " + DateTime.Today.ToShortDateString(), connector.Log);
            Assert.EndsWith("Relay listener started", connector.Log);

            // the Oracle startup test, from a second connector with its own settings and endpoint
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // The copy changes the type to Oracle, keeps only the 5432 address, where the Oracle
            // client reaches PostgreSQL directly, and moves the listener to port 9361.
            File.WriteAllText(config + ".oracle", File.ReadAllText(config).Replace("\"SQLServer\"", "\"Oracle\"").Replace(",127.0.0.1:14330", "").Replace(":9360/", ":9361/"));
            // A separate AppDomain gives the second connector its own configuration file and its
            // own static and log4net state.
            AppDomain oracle = AppDomain.CreateDomain("oracle", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config + ".oracle" });
            // The log comes back through the domain's data slot, as a cross-domain callback cannot
            // return a value.
            oracle.DoCallBack(() => AppDomain.CurrentDomain.SetData("log", StartedConnector.Start()));
            Assert.Contains("connection startup test: success: database returned timestamp " + DateTime.Today.ToShortDateString(), (string)oracle.GetData("log"));
            Assert.Equal(HttpStatusCode.OK, Post(Signal("VES|OPEN_DATABASE_SOCKET"), 9361).StatusCode);

            // a connector whose endpoint cannot be opened, as this one already listens there, does not start
            AppDomain taken = AppDomain.CreateDomain("taken", null, AppDomain.CurrentDomain.SetupInformation);
            Assert.ThrowsAny<Exception>(() => taken.DoCallBack(() => StartedConnector.Start()));
        }

        [Fact]
        public void SocketModeTunnelsTrafficToTheDatabase()
        {
            Assert.Equal("opened database socket", Answer(Signal("VES|OPEN_DATABASE_SOCKET|[127.0.0.1:5432]")));

            // a PostgreSQL startup message: the server asks for authentication ('R')
            byte[] parameters = Encoding.ASCII.GetBytes("user\0ves\0database\0ves\0\0");
            // The length goes big-endian in 4 bytes, then protocol 3.0: the 23 parameter bytes
            // make 31, which fits in the last byte.
            byte[] startup = new byte[] { 0, 0, 0, (byte)(8 + parameters.Length), 0, 3, 0, 0 }.Concat(parameters).ToArray();
            Assert.StartsWith("R", Answer(startup));

            Assert.Equal("closed database socket", Answer(Signal("VES|CLOSE_DATABASE_SOCKET")));
        }

        [Theory]
        [InlineData("Oracle", 5432)]
        [InlineData("SQLServer", 14330)]
        public void SqlModeRunsStatementsInATransaction(string type, int port)
        {
            byte[] open = Open(port, type);
            // One table per database type, so the two runs do not share a table.
            string table = "widget_" + type;

            Assert.Equal("opened database connection", Answer(open));
            Answer(Sql("drop table if exists " + table));
            Answer(Sql("create table " + table + " (id int, name varchar(50), note varchar(50), data bytea)"));
            // Values follow the statement after pipes: null reads back as an empty note, and
            // BASE64BINARY` marks base64 that decodes to 3 bytes, hence size 3 below.
            Assert.Equal("<UpdateCount>1</UpdateCount>", Answer(Sql("insert into " + table + " values (?, ?, ?, ?)|1|José Müller|null|BASE64BINARY`AQID")));
            Assert.Equal("<DataSet xmlns=\"http://www.exchangenetwork.net/schema/dataset/2\"><record><id>1</id><name>José Müller</name><note></note><size>3</size></record></DataSet>",
                Answer(Sql("select id, name, note, octet_length(data) as size from " + table)));
            // The space in the column name comes out as _x0020_, and the text's < and & are
            // escaped.
            Assert.Equal("<DataSet xmlns=\"http://www.exchangenetwork.net/schema/dataset/2\"><record><full_x0020_name>a &lt; b &amp; c</full_x0020_name></record></DataSet>",
                Answer(Sql("select 'a < b & c' as \"full name\"")));
            Assert.Equal("committed database transaction", Answer(Signal("VES|COMMIT_DATABASE_TRANSACTION")));
            // This row comes after the commit and is never committed, so after closing and
            // reopening only id 1 is left.
            Assert.Equal("<UpdateCount>1</UpdateCount>", Answer(Sql("insert into " + table + " values (?, ?, null, null)|2|rolled back")));

            HttpResponseMessage failed = Post(Sql("select * from missing_table"));
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            // 42P01 is PostgreSQL's SQLSTATE for an undefined table; its message reaches the
            // reason phrase through both database types.
            Assert.StartsWith("internal error occurred: 42P01: relation \"missing_table\" does not exist", failed.ReasonPhrase);

            Assert.Equal("closed database connection", Answer(Signal("VES|CLOSE_DATABASE_CONNECTION")));
            Answer(open);
            Assert.Equal("<DataSet xmlns=\"http://www.exchangenetwork.net/schema/dataset/2\"><record><id>1</id></record></DataSet>", Answer(Sql("select id from " + table)));
            Answer(Signal("VES|CLOSE_DATABASE_CONNECTION"));
        }

        [Fact]
        public void FailuresAnswerInternalError()
        {
            HttpResponseMessage response = Post(Encoding.ASCII.GetBytes("raw traffic with no socket open"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.StartsWith("internal error occurred: ", response.ReasonPhrase);

            response = Post(Open(5432, "MySQL"));
            Assert.Equal("internal error occurred: cannot open database connection: unsupported database type: MySQL", response.ReasonPhrase);
        }
    }
}
