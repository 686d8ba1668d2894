/*
 * Exercises ConfigModifier end to end: each test builds a UserModel, runs its testing and apply
 * methods, and checks the returned RetCode, the progress codes it reported and the Tomcat XML it
 * rewrote. Most tests work inside a TomcatLayout and read conf/server.xml and conf/context.xml
 * back from disk after each apply. The database tests need a PostgreSQL server on localhost:5432
 * for the postgres user, and the certificate test runs keytool from the stub JRE. ConfigModifier
 * reads the model object it was given, so fields changed between calls change what the next call
 * checks.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace RallaVia.Tests
{
    public class ConfigModifierTests
    {
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test starts with an empty list;
        /// progress.Add as the callback records every reported code in order, and the tests compare
        /// those sequences exactly.
        /// </summary>
        private readonly List<ProgressCode> progress = new List<ProgressCode>();

        /// <summary>
        /// The same value goes into the model and into the direct Npgsql connection string, so both
        /// sides use one password.
        /// </summary>
        private static readonly string PgPassword = Environment.GetEnvironmentVariable("PGTEST_PASSWORD") ?? "";

        /// <summary>
        /// Each call returns a fresh PostgreSQL model whose two ports come from separate FreePort
        /// probes; JREHome points at the stub JRE so that Java-based checks find a runtime.
        /// </summary>
        private static UserModel PostgresModel()
        {
            return new UserModel
            {
                ServerType = ServerType.PostgreSQL,
                ServerName = "localhost",
                ServerPort = "5432",
                DatabaseName = "postgres",
                Username = "postgres",
                Password = PgPassword,
                JREHome = TomcatLayout.StubJre,
                HttpPort = FreePort().ToString(),
                HttpsPort = FreePort().ToString(),
            };
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; stopping the listener releases it,
        /// so the number is free at that moment but not reserved for the caller.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Descendants returns connectors in document order; the tests rely on the first being the
        /// HTTP connector and the second the HTTPS one that carries the keystore attributes.
        /// </summary>
        private static XElement[] Connectors(TomcatLayout layout)
        {
            return XDocument.Load(layout.Tomcat("conf/server.xml")).Descendants("Connector").ToArray();
        }

        /// <summary>
        /// Only direct Resource children of the root Context count, and the file is reloaded on
        /// each call so the result reflects the latest apply.
        /// </summary>
        private static XElement[] Resources(TomcatLayout layout)
        {
            return XDocument.Load(layout.Tomcat("conf/context.xml")).Root.Elements("Resource").ToArray();
        }

        [Fact]
        public void ServerParametersAreTestedAndApplied()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                UserModel model = PostgresModel();
                ConfigModifier modifier = new ConfigModifier(model);

                Assert.Equal(RetCode.Success, modifier.ServerParametersTesting(progress.Add, true));
                Assert.Equal(RetCode.Success, modifier.ServerParametersApply(progress.Add));

                // Testing the ports reports only EndTestServerPort, and the apply adds
                // UpdateConfig and EndUpdateConfig; any extra code breaks this exact comparison.
                Assert.Equal(new List<ProgressCode> { ProgressCode.EndTestServerPort, ProgressCode.UpdateConfig, ProgressCode.EndUpdateConfig }, progress);
                XElement[] connectors = Connectors(layout);
                Assert.Equal(model.HttpPort, (string)connectors[0].Attribute("port"));
                // The HTTP connector must redirect to the HTTPS port, e.g. HttpPort 50001 and
                // HttpsPort 50002 give port="50001" and redirectPort="50002".
                Assert.Equal(model.HttpsPort, (string)connectors[0].Attribute("redirectPort"));
                Assert.Equal(model.HttpsPort, (string)connectors[1].Attribute("port"));
                // PostgresModel leaves UseDefaultCertificate at its default, so the apply writes
                // the default keystore path and password with type JKS.
                Assert.Equal(Globals.defaultCertificatePath, (string)connectors[1].Attribute("keystoreFile"));
                Assert.Equal(Globals.defaultCertificatePassword, (string)connectors[1].Attribute("keystorePass"));
                Assert.Equal("JKS", (string)connectors[1].Attribute("keystoreType"));
            }
        }

        [Fact]
        public void DatabaseIsTestedAndApplied()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                ConfigModifier modifier = new ConfigModifier(PostgresModel());

                // The connection test creates a table, inserts into it and clears it, as the first
                // five progress codes show.
                Assert.Equal(RetCode.Success, modifier.PostgreSQLTest(progress.Add));
                Assert.Equal(RetCode.Success, modifier.DbParametersApply(progress.Add));
                // The second apply must still leave a single Resource, checked by Assert.Single
                // below, so applying replaces the entry instead of adding another.
                Assert.Equal(RetCode.Success, modifier.DbParametersApply(progress.Add));

                // Only the first five codes belong to the connection test; the two applies append
                // more after them.
                Assert.Equal(new List<ProgressCode> { ProgressCode.PrepareConnecting, ProgressCode.CreateTable, ProgressCode.Inserting, ProgressCode.Clearing, ProgressCode.EndTestConnection }, progress.Take(5));
                using (NpgsqlConnection conn = new NpgsqlConnection("Host=localhost;Database=postgres;Username=postgres;Password=" + PgPassword))
                {
                    conn.Open();
                    NpgsqlCommand count = new NpgsqlCommand("SELECT count(*) FROM pg_tables WHERE tablename LIKE 'conn_test_%'", conn);
                    // count(*) yields a bigint in PostgreSQL, which arrives as a long, hence 0L;
                    // any conn_test_ table left behind would make it non-zero.
                    Assert.Equal(0L, (long)count.ExecuteScalar());
                }
                XElement resource = Assert.Single(Resources(layout));
                Assert.Equal("jdbc/" + Globals.serviceName, (string)resource.Attribute("name"));
                Assert.Equal("org.postgresql.Driver", (string)resource.Attribute("driverClassName"));
                // The URL is assembled from ServerName, ServerPort and DatabaseName: localhost,
                // 5432 and postgres.
                Assert.Equal("jdbc:postgresql://localhost:5432/postgres", (string)resource.Attribute("url"));
                Assert.Equal("postgres", (string)resource.Attribute("username"));
                Assert.Equal(PgPassword, (string)resource.Attribute("password"));
            }
        }

        [Fact]
        public void SqlServerResourceNamesPortOrInstance()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                UserModel model = new UserModel { ServerType = ServerType.MSSQL, SqlServerName = "db", SqlServerPort = "1500", SqlInstanceName = "SQLEXPRESS", DatabaseName = "sample", SqlUsername = "sa", SqlPassword = "pw" };
                // Select is lazy; ToArray runs the lambda once per type in array order, so each
                // apply and read finish before the next ConnectionType change.
                string[] urls = new[] { ConnectionType.Port, ConnectionType.Instance, ConnectionType.Default }.Select(type =>
                {
                    model.ConnectionType = type;
                    Assert.Equal(RetCode.Success, new ConfigModifier(model).DbParametersApply(progress.Add));
                    return (string)Assert.Single(Resources(layout)).Attribute("url");
                }).ToArray();

                // Port gives host:port (db:1500), Instance gives host\instance (db\SQLEXPRESS, the
                // C# literal doubles the backslash) and Default gives the bare host.
                Assert.Equal(new[] { "jdbc:sqlserver://db:1500;databaseName=sample", "jdbc:sqlserver://db\\SQLEXPRESS;databaseName=sample", "jdbc:sqlserver://db;databaseName=sample" }, urls);
            }
        }

        [Fact]
        public void StartAppliesBothUnlessCancelled()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                ConfigModifier modifier = new ConfigModifier(PostgresModel());
                string serverXml = File.ReadAllText(layout.Tomcat("conf/server.xml"));
                bool canBeAborted = true;

                // An already cancelled token returns Error_PPAbort before either file is written,
                // and canBeAborted stays true.
                Assert.Equal(RetCode.Error_PPAbort, modifier.ServerAndDbParametersApply(progress.Add, new CancellationToken(true), ref canBeAborted));
                Assert.True(canBeAborted);
                Assert.Equal(serverXml, File.ReadAllText(layout.Tomcat("conf/server.xml")));
                Assert.Empty(Resources(layout));

                // There is no Windows service here, so the restart that ends the start fails.
                Assert.Equal(RetCode.Error_Failed_Restart_Server, modifier.ServerAndDbParametersApply(progress.Add, CancellationToken.None, ref canBeAborted));
                // The ref flag is cleared once the files are written, so the caller can no longer
                // abort; the run got as far as RestartServer.
                Assert.False(canBeAborted);
                Assert.Equal(ProgressCode.RestartServer, progress.Last());
                Assert.NotEqual(serverXml, File.ReadAllText(layout.Tomcat("conf/server.xml")));
                Assert.Single(Resources(layout));
            }
        }

        [Fact]
        public void InvalidEqualOrBusyPortsFailTheTest()
        {
            UserModel model = PostgresModel();
            ConfigModifier modifier = new ConfigModifier(model);

            // A blank port is an invalid parameter, while the loop values are failed port tests
            // even with the busy check off: 0 and 65536 lie outside the port range, "http" is not
            // a number and the last equals HttpsPort.
            model.HttpPort = " ";
            Assert.Equal(RetCode.Error_InvalidParameters, modifier.ServerParametersTesting(progress.Add, true));
            foreach (string port in new[] { "0", "65536", "http", model.HttpsPort })
            {
                model.HttpPort = port;
                Assert.Equal(RetCode.Error_Failed_Test_Server_Port, modifier.ServerParametersTesting(progress.Add, false));
            }

            // The listener keeps the port busy until the finally block stops it, even when an
            // assert throws.
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                model.HttpPort = ((IPEndPoint)busy.LocalEndpoint).Port.ToString();
                // With false the busy port passes and with true it fails, so the flag turns on the
                // availability check.
                Assert.Equal(RetCode.Success, modifier.ServerParametersTesting(progress.Add, false));
                Assert.Equal(RetCode.Error_Failed_Test_Server_Port, modifier.ServerParametersTesting(progress.Add, true));
            }
            finally
            {
                busy.Stop();
            }
        }

        [Fact]
        public void CustomCertificateIsCheckedByTypeAndPassword()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                UserModel model = PostgresModel();
                model.UseDefaultCertificate = false;
                ConfigModifier modifier = new ConfigModifier(model);
                // Each call sets path and password and tests with false, so port availability
                // plays no part.
                Func<string, string, RetCode> test = (path, password) =>
                {
                    model.CertificatePath = path;
                    model.CertificatePassword = password;
                    return modifier.ServerParametersTesting(progress.Add, false);
                };

                string jks = MakeKeystore(layout, "server.jks", "JKS");
                string pfx = MakeKeystore(layout, "server.pfx", "PKCS12");
                // The .crt file holds the same PKCS12 bytes as the .pfx, yet it is rejected below.
                string crt = Path.ChangeExtension(pfx, ".crt");
                File.Copy(pfx, crt);

                Assert.Equal(RetCode.Success, test(jks, "secret1"));
                Assert.Equal(RetCode.Success, test(pfx, "secret1"));
                // A wrong password fails for both store types, and a path that does not exist
                // fails the same way.
                Assert.Equal(RetCode.Error_Failed_Test_Certificate, test(jks, "wrong1"));
                Assert.Equal(RetCode.Error_Failed_Test_Certificate, test(pfx, "wrong1"));
                Assert.Equal(RetCode.Error_Failed_Test_Certificate, test(crt, "secret1"));
                Assert.Equal(RetCode.Error_Failed_Test_Certificate, test(jks + ".missing.jks", "secret1"));

                // With JREHome moved off the stub JRE, checking the JKS store returns
                // Error_Failed_Exec_Java, so that check runs Java from JREHome.
                model.JREHome = layout.Root;
                Assert.Equal(RetCode.Error_Failed_Exec_Java, test(jks, "secret1"));

                // The last test call left the JKS path in the model; switching back to the PKCS12
                // file makes the apply write keystoreType PKCS12, and the apply succeeds without a
                // working JREHome.
                model.CertificatePath = pfx;
                Assert.Equal(RetCode.Success, modifier.ServerParametersApply(progress.Add));
                Assert.Equal("PKCS12", (string)Connectors(layout)[1].Attribute("keystoreType"));
            }
        }

        private static string MakeKeystore(TomcatLayout layout, string name, string type)
        {
            string path = Path.Combine(layout.Root, name);
            // The legacy PKCS12 algorithms are the ones that Mono's certificate reader knows.
            Process p = Process.Start(Path.Combine(TomcatLayout.StubJre, "bin", "keytool.exe"),
                "-J-Dkeystore.pkcs12.legacy -genkeypair -alias server -keyalg RSA -keysize 2048 -dname CN=localhost -validity 2 " +
                "-storetype " + type + " -keystore \"" + path + "\" -storepass secret1 -keypass secret1");
            // Both store and key use the password secret1 under the alias server; asserting exit
            // code 0 fails the test right here if keytool fails.
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return path;
        }

        [Fact]
        public void DatabaseTestsFailOnBadParametersOrConnections()
        {
            UserModel model = PostgresModel();
            ConfigModifier modifier = new ConfigModifier(model);

            // The bad values build up across the checks; a wrong password and a non-numeric port
            // are both reported as Error_InvalidConnectionString.
            model.Password = "wrong-" + PgPassword;
            Assert.Equal(RetCode.Error_InvalidConnectionString, modifier.PostgreSQLTest(progress.Add));
            model.ServerPort = "port";
            Assert.Equal(RetCode.Error_InvalidConnectionString, modifier.PostgreSQLTest(progress.Add));
            model.ServerName = "";
            // An empty server name gives Error_InvalidParameters with the bad password and port
            // still set, so parameter checks come before any connection attempt.
            Assert.Equal(RetCode.Error_InvalidParameters, modifier.PostgreSQLTest(progress.Add));

            model.ServerType = ServerType.MSSQL;
            model.ConnectionType = ConnectionType.Port;
            model.SqlServerName = "localhost";
            // Nothing listens on a free port, so the SQL Server connection fails after
            // PrepareConnecting and before any further step.
            model.SqlServerPort = FreePort().ToString();
            model.SqlUsername = "sa";
            model.SqlPassword = "pw";
            // Cleared so the next comparison sees only this MSSQL call's codes.
            progress.Clear();
            Assert.Equal(RetCode.Error_InvalidConnectionString, modifier.MSSQLTesting(progress.Add));
            Assert.Equal(new List<ProgressCode> { ProgressCode.PrepareConnecting }, progress);
            model.SqlPassword = "";
            Assert.Equal(RetCode.Error_InvalidParameters, modifier.MSSQLTesting(progress.Add));
        }

        [Fact]
        public void MissingOrBrokenConfigFilesFailTheApply()
        {
            using (TomcatLayout layout = new TomcatLayout())
            {
                ConfigModifier modifier = new ConfigModifier(PostgresModel());
                // A missing server.xml gives Error_FileNotFound, while the unclosed Context
                // element makes context.xml unparsable and gives Error_Failed_Update_Config;
                // neither failed apply reports EndUpdateConfig.
                File.Delete(layout.Tomcat("conf/server.xml"));
                File.WriteAllText(layout.Tomcat("conf/context.xml"), "<Context>");

                Assert.Equal(RetCode.Error_FileNotFound, modifier.ServerParametersApply(progress.Add));
                Assert.Equal(RetCode.Error_Failed_Update_Config, modifier.DbParametersApply(progress.Add));
                Assert.DoesNotContain(ProgressCode.EndUpdateConfig, progress);
            }
        }
    }
}
