/*
 * Checks and writes the Tomcat settings held in one UserModel, which every method here reads and
 * none changes. The test methods only check. ServerAndDbParametersApply writes server.xml, then
 * context.xml, and then restarts the service through ServerControl. Each step reports through the
 * progress callback and ends in a RetCode. Most failures in sockets, processes, XML files and
 * database calls are logged through log4net and returned as RetCode values rather than thrown.
 */
using log4net;
using Npgsql;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;

namespace RallaVia
{
    /// <summary>
    /// Tests the server and database parameters of a UserModel and writes them into Tomcat's
    /// conf\server.xml and conf\context.xml. Each step reports its progress and returns a RetCode.
    /// </summary>
    class ConfigModifier
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source of every server, certificate and database parameter. Nothing in this class writes
        /// to it.
        /// </summary>
        private readonly UserModel model;

        public ConfigModifier(UserModel model)
        {
            this.model = model;
        }

        /// <summary>
        /// Checks both ports and, for a custom certificate, the certificate file and its password.
        /// With checkPortsFree, nothing may listen on either port yet.
        /// </summary>
        public RetCode ServerParametersTesting(Action<ProgressCode> progress, bool checkPortsFree)
        {
            // Invalid parameters fail before any progress is reported.
            if (!model.IsValidParameters())
                return RetCode.Error_InvalidParameters;

            int httpPort, httpsPort;
            // Both ports must parse as integers from 1 to 65535 and must differ. "8080" and "8443"
            // pass. "0", "70000" or the same value twice return Error_Failed_Test_Server_Port.
            if (!TryParsePort(model.HttpPort, out httpPort) || !TryParsePort(model.HttpsPort, out httpsPort) || httpPort == httpsPort)
                return RetCode.Error_Failed_Test_Server_Port;
            if (checkPortsFree && (!IsPortFree(httpPort) || !IsPortFree(httpsPort)))
                return RetCode.Error_Failed_Test_Server_Port;
            // EndTestServerPort is reported only once both ports pass, and before the certificate
            // is looked at.
            progress(ProgressCode.EndTestServerPort);

            // The default certificate is not tested here; only a custom one is.
            if (model.UseDefaultCertificate)
                return RetCode.Success;
            return TestCertificate();
        }

        private static bool TryParsePort(string text, out int port)
        {
            return int.TryParse(text, out port) && port >= 1 && port <= 65535;
        }

        private static bool IsPortFree(int port)
        {
            try
            {
                // Binding on all interfaces and releasing the port at once succeeds only if
                // nothing holds the port at that moment, so the answer holds only for the moment
                // of the check.
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException ex)
            {
                // Any SocketException, not only address-in-use, counts as a busy port.
                log.Error("Port " + port + " is in use, " + ex.Message);
                return false;
            }
        }

        private RetCode TestCertificate()
        {
            string path = model.CertificatePath;
            if (!File.Exists(path))
                return RetCode.Error_Failed_Test_Certificate;

            // The extension is upper-cased before it is compared with the CertificateType values.
            // A file of any type other than PFX or JKS fails.
            string extension = Path.GetExtension(path).ToUpper();
            if (extension == CertificateType.PFX)
            {
                try
                {
                    // Loading with the password throws on a wrong password or an unreadable file.
                    // The certificate is disposed at once, because only the load matters.
                    using (new X509Certificate2(path, model.CertificatePassword)) { }
                    return RetCode.Success;
                }
                catch (Exception ex)
                {
                    log.Error("Failed to open certificate, " + ex.Message);
                    return RetCode.Error_Failed_Test_Certificate;
                }
            }
            if (extension != CertificateType.JKS)
                return RetCode.Error_Failed_Test_Certificate;

            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            // A JKS store is checked with keytool from the chosen Java home. Only its exit code
            // decides: 0 means the store opened with the given password.
            p.StartInfo.FileName = Path.Combine(model.JREHome, "bin", "keytool.exe");
            p.StartInfo.Arguments = "-list -keystore \"" + path + "\" -storepass \"" + model.CertificatePassword + "\"";
            try
            {
                // A keytool that cannot be started gives Error_Failed_Exec_Java, which is kept
                // apart from a bad certificate.
                p.Start();
            }
            catch (Exception ex)
            {
                log.Error("Failed to run keytool, " + ex.Message);
                return RetCode.Error_Failed_Exec_Java;
            }
            // The output is read to the end before WaitForExit, and it is only logged.
            log.Info(p.StandardOutput.ReadToEnd());
            p.WaitForExit();
            return p.ExitCode == 0 ? RetCode.Success : RetCode.Error_Failed_Test_Certificate;
        }

        /// <summary>
        /// Gives the HTTP connector the HTTP port (redirecting to the HTTPS port) and the SSL
        /// connector the HTTPS port and the keystore.
        /// </summary>
        public RetCode ServerParametersApply(Action<ProgressCode> progress)
        {
            bool useDefault = model.UseDefaultCertificate;
            string keystore = useDefault ? Globals.defaultCertificatePath : model.CertificatePath;
            string password = useDefault ? Globals.defaultCertificatePassword : model.CertificatePassword;
            // keystoreType follows the extension: a PFX file gives PKCS12, and any other extension
            // gives JKS.
            string type = Path.GetExtension(keystore).ToUpper() == CertificateType.PFX ? "PKCS12" : "JKS";

            return UpdateXml(progress, "server.xml", doc =>
            {
                foreach (XmlElement connector in doc.GetElementsByTagName("Connector"))
                {
                    // Only an attribute of exactly "true" marks an SSL connector. Every other
                    // Connector, whatever its protocol, gets the HTTP port and the redirect to
                    // HTTPS. If there are several SSL connectors, each gets the same port and
                    // keystore.
                    if (connector.GetAttribute("SSLEnabled") == "true")
                    {
                        connector.SetAttribute("port", model.HttpsPort);
                        connector.SetAttribute("keystoreFile", keystore);
                        connector.SetAttribute("keystorePass", password);
                        connector.SetAttribute("keystoreType", type);
                    }
                    else
                    {
                        connector.SetAttribute("port", model.HttpPort);
                        connector.SetAttribute("redirectPort", model.HttpsPort);
                    }
                }
            });
        }

        /// <summary>
        /// Writes the database connection as the one JNDI Resource named after the service.
        /// </summary>
        public RetCode DbParametersApply(Action<ProgressCode> progress)
        {
            // For a service named Foo the resource is jdbc/Foo. The same name is used to find and
            // replace the old entry.
            string resourceName = "jdbc/" + Globals.serviceName;
            bool mssql = model.ServerType == ServerType.MSSQL;
            string url;
            if (mssql)
            {
                string server = model.SqlServerName;
                // The JDBC URL puts a colon before a port and a backslash before an instance, as
                // in db1:1433 or db1\SQLEXPRESS. Any other ConnectionType leaves the bare server
                // name.
                if (model.ConnectionType == ConnectionType.Port)
                    server += ":" + model.SqlServerPort;
                else if (model.ConnectionType == ConnectionType.Instance)
                    server += "\\" + model.SqlInstanceName;
                url = "jdbc:sqlserver://" + server + ";databaseName=" + model.DatabaseName;
            }
            else
            {
                url = "jdbc:postgresql://" + model.ServerName + ":" + model.ServerPort + "/" + model.DatabaseName;
            }

            return UpdateXml(progress, "context.xml", doc =>
            {
                // Removing each Resource that already has this name leaves exactly one entry after
                // repeated applies. Other resources stay as they are.
                foreach (XmlElement old in doc.SelectNodes("/Context/Resource[@name='" + resourceName + "']"))
                    old.ParentNode.RemoveChild(old);

                XmlElement resource = doc.CreateElement("Resource");
                resource.SetAttribute("name", resourceName);
                resource.SetAttribute("auth", "Container");
                resource.SetAttribute("type", "javax.sql.DataSource");
                resource.SetAttribute("driverClassName", mssql ? "com.microsoft.sqlserver.jdbc.SQLServerDriver" : "org.postgresql.Driver");
                resource.SetAttribute("url", url);
                resource.SetAttribute("username", mssql ? model.SqlUsername : model.Username);
                resource.SetAttribute("password", mssql ? model.SqlPassword : model.Password);
                // The new Resource becomes the last child of the root element.
                doc.DocumentElement.AppendChild(resource);
            });
        }

        private RetCode UpdateXml(Action<ProgressCode> progress, string fileName, Action<XmlDocument> change)
        {
            progress(ProgressCode.UpdateConfig);
            // The path is joined by plain concatenation, so Globals.tomcatPath has to end with a
            // separator.
            string path = Globals.tomcatPath + "conf\\" + fileName;
            // A missing file returns after UpdateConfig was reported, but before EndUpdateConfig.
            if (!File.Exists(path))
                return RetCode.Error_FileNotFound;
            try
            {
                XmlDocument doc = new XmlDocument();
                // The file is saved only after the change ran without throwing. A parse, XPath or
                // write error gives Error_Failed_Update_Config.
                doc.Load(path);
                change(doc);
                doc.Save(path);
            }
            catch (Exception ex)
            {
                log.Error("Failed to update " + fileName + ", " + ex.Message);
                return RetCode.Error_Failed_Update_Config;
            }
            progress(ProgressCode.EndUpdateConfig);
            return RetCode.Success;
        }

        public RetCode PostgreSQLTest(Action<ProgressCode> progress)
        {
            // The connection is built inside TestDatabase's try. A ServerPort that int.Parse
            // rejects therefore ends as Error_InvalidConnectionString rather than as an exception.
            return TestDatabase(progress, () => new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = model.ServerName,
                Port = int.Parse(model.ServerPort),
                Database = model.DatabaseName,
                Username = model.Username,
                Password = model.Password,
            }.ConnectionString));
        }

        public RetCode MSSQLTesting(Action<ProgressCode> progress)
        {
            return TestDatabase(progress, () =>
            {
                string dataSource = model.SqlServerName;
                // SqlClient takes a comma before the port, as in db1,1433. The JDBC URL written by
                // DbParametersApply uses a colon instead.
                if (model.ConnectionType == ConnectionType.Port)
                    dataSource += "," + model.SqlServerPort;
                else if (model.ConnectionType == ConnectionType.Instance)
                    dataSource += "\\" + model.SqlInstanceName;
                return new SqlConnection(new SqlConnectionStringBuilder
                {
                    DataSource = dataSource,
                    InitialCatalog = model.DatabaseName,
                    UserID = model.SqlUsername,
                    Password = model.SqlPassword,
                }.ConnectionString);
            });
        }

        /// <summary>
        /// Opens the connection, then creates a scratch table, inserts a row into it and drops it.
        /// </summary>
        private RetCode TestDatabase(Action<ProgressCode> progress, Func<DbConnection> connect)
        {
            // Invalid database parameters fail before any progress is reported.
            if (!model.IsDatabaseValidParameters())
                return RetCode.Error_InvalidParameters;

            progress(ProgressCode.PrepareConnecting);
            // Format N gives 32 hex digits with no hyphens. The name is therefore a plain
            // identifier that differs on each call.
            string table = "conn_test_" + Guid.NewGuid().ToString("N");
            try
            {
                using (DbConnection conn = connect())
                {
                    conn.Open();
                    progress(ProgressCode.CreateTable);
                    Execute(conn, "CREATE TABLE " + table + " (Id BIGINT, Field VARCHAR(64))");
                    progress(ProgressCode.Inserting);
                    // The values are sent as parameters; both drivers accept names starting with
                    // @.
                    Execute(conn, "INSERT INTO " + table + " (Id, Field) VALUES (@id, @field)", ("@id", 1L), ("@field", Globals.serviceName));
                    progress(ProgressCode.Clearing);
                    Execute(conn, "DROP TABLE " + table);
                }
            }
            catch (Exception ex)
            {
                // Any failure, from building the connection string through the DROP, gives
                // Error_InvalidConnectionString. Progress stops at the last step reached, and
                // EndTestConnection is not reported.
                log.Error("Database test failed, " + ex.Message);
                return RetCode.Error_InvalidConnectionString;
            }
            progress(ProgressCode.EndTestConnection);
            return RetCode.Success;
        }

        private static void Execute(DbConnection conn, string sql, params (string Name, object Value)[] parameters)
        {
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach ((string name, object value) in parameters)
                {
                    // Each parameter is created by the command itself, so it matches the provider
                    // behind the connection.
                    DbParameter parameter = cmd.CreateParameter();
                    parameter.ParameterName = name;
                    parameter.Value = value;
                    cmd.Parameters.Add(parameter);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Applies the server and then the database parameters and restarts the service. A
        /// cancelled token before a step aborts; once the restart begins, a close no longer aborts.
        /// </summary>
        public RetCode ServerAndDbParametersApply(Action<ProgressCode> progress, CancellationToken ct, ref bool canBeAborted)
        {
            // Cancellation is seen only between steps. A step that is already running finishes
            // first.
            if (ct.IsCancellationRequested)
                return RetCode.Error_PPAbort;
            RetCode rc = ServerParametersApply(progress);
            if (rc != RetCode.Success)
                return rc;

            if (ct.IsCancellationRequested)
                return RetCode.Error_PPAbort;
            rc = DbParametersApply(progress);
            if (rc != RetCode.Success)
                return rc;

            if (ct.IsCancellationRequested)
                return RetCode.Error_PPAbort;
            // The write goes through ref straight to the caller's variable, just before the
            // restart is reported.
            canBeAborted = false;
            progress(ProgressCode.RestartServer);
            try
            {
                // A false result and an exception from ServerStart both give
                // Error_Failed_Restart_Server.
                return new ServerControl().ServerStart() ? RetCode.Success : RetCode.Error_Failed_Restart_Server;
            }
            catch (Exception ex)
            {
                log.Error("Failed to restart server, " + ex.Message);
                return RetCode.Error_Failed_Restart_Server;
            }
        }
    }
}
