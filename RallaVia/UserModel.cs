/*
 * Holds user settings for the Java runtime, HTTP and HTTPS ports, the certificate and a database
 * connection, and stores them as one encoded string through SecretUtil. The constructor fills
 * defaults, sizing memory from installed RAM; Load reads the string from application settings,
 * while LoadFromGlobal first tries the file at Globals.settingFilePath and falls back to those
 * settings. Both loaders return a fresh default model when nothing is stored or decoding yields
 * null, and reset the memory value and JreSetting when the stored memory is not a number of at
 * least 4096. SaveToGlobal writes the file that LoadFromGlobal reads; the three validation methods
 * each check one group of settings.
 */
using System.Timers;
using System.IO;
using System.Configuration;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System;
using Npgsql;
using System.Net.NetworkInformation;

namespace RallaVia
{
    public class UserModel
    {
	    /// <summary>
	    /// Receives the path of the per-user configuration file each time a loader opens it
	    /// successfully.
	    /// </summary>
	    public static string logfilePath;
       public string MemorySizeMB { get; set; }
       public string JREHome { get; set; }
       public string HttpPort { get; set; }
       public string HttpsPort { get; set; }
       public string CertificatePath { get; set; }
       public string CertificatePassword { get; set; }
       public bool UseDefaultCertificate { get; set; }
       public string ServerName { get; set; }          
       public string ServerPort { get; set; }
       public string ServerType { get; set; }   
       public string Username { get; set; }
       public string Password { get; set; }   
       public string SqlServerName { get; set; }
       public string SqlInstanceName { get; set; }
       public string SqlServerPort { get; set; }
       public string ConnectionType { get; set; }
       public string SqlUsername { get; set; }
       public string SqlPassword { get; set; }  
       public string DatabaseName { get; set; }    
       public string DataSourcePath { get; set; }
       public bool IsAdminCanViewAll { get; set; }
       public bool JreSetting { get; set; }

        public bool HttpSetting { get; set; }
       public bool DatabaseSetting { get; set; }

       public bool ShowWizard { get; set; }
     
       public UserModel()
       {
           Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
           // TotalPhysicalMemory is in bytes, so two divisions give megabytes: 8 GiB, 8589934592
           // bytes, gives 8192 and selects "4096", while 3 GiB gives 3072 and leaves the value
           // empty, which IsJreValidParameters then rejects.
           ulong myTotalPhysicalMemoryMB = computer.Info.TotalPhysicalMemory / 1024 / 1024;
           if (myTotalPhysicalMemoryMB >= 4096)
               this.MemorySizeMB = "4096";
           else
               this.MemorySizeMB = "";

           this.JREHome = "";  
           this.HttpPort = "9080";
           this.HttpsPort = "9443";
           this.CertificatePath = Globals.defaultCertificatePath;
           this.CertificatePassword = Globals.defaultCertificatePassword;
           this.UseDefaultCertificate = true;
            this.ServerName = "localhost";
           // ServerType and ConnectionType are strings; IsDatabaseValidParameters compares them
           // with these same values to choose which fields it requires.
           this.ServerType = RallaVia.ServerType.PostgreSQL;
           this.DatabaseName = "worldcardteam";
           this.ServerPort = "5432";
           this.Username = "postgres";
           this.Password = "";
           this.DataSourcePath = "";

           this.SqlServerName = "";
           this.SqlInstanceName = "";
           this.SqlServerPort = "1433";
           this.ConnectionType = RallaVia.ConnectionType.Port;
           this.SqlUsername = "";
           this.SqlPassword = "";

           this.JreSetting = false;
           this.HttpSetting = false;
           this.DatabaseSetting = false;

            this.IsAdminCanViewAll = true;
           this.ShowWizard = true;
       }


       /// <summary>
       /// The string produced here is what SaveToGlobal writes and what DecodeFrom parses back in
       /// both loaders.
       /// </summary>
       internal string EncodeTo()
       {

           return SecretUtil.EncodeTo(this);
       }

       internal static UserModel DecodeFrom(string json)
       {
           return SecretUtil.DecodeFrom<UserModel>(json);
       }


        public bool IsValidParameters()
        {
            // With the default certificate the path and password are not checked; otherwise both
            // must be non-blank. Both ports must be non-blank in either case, and their values are
            // never parsed as numbers.
            bool isvalidCertificate = false;
            if (this.UseDefaultCertificate)
            {
                isvalidCertificate = true;
            }
            else
            {
                // Check Certificate Info
                isvalidCertificate = !string.IsNullOrWhiteSpace(this.CertificatePath) &&
                    !string.IsNullOrWhiteSpace(this.CertificatePassword);
            }

            bool isValid = !string.IsNullOrWhiteSpace(this.HttpPort) 
                && !string.IsNullOrWhiteSpace(this.HttpsPort) 
                && isvalidCertificate;

            return isValid;
        }


        public bool IsJreValidParameters()
        {
            // Both values must be non-blank; MemorySizeMB is empty by default on machines with
            // less than 4096 MB, so the check fails there until a value is entered.
            bool isValid = !string.IsNullOrWhiteSpace(this.MemorySizeMB) 
                && !string.IsNullOrWhiteSpace(this.JREHome) ;

            return isValid;
        }

        public bool IsDatabaseValidParameters()
        {
            // Any ServerType other than this exact string takes the Sql-prefixed branch. The
            // PostgreSQL branch does not require Password, so the empty default passes.
            if (this.ServerType == RallaVia.ServerType.PostgreSQL)
            {
                bool isValid = !string.IsNullOrWhiteSpace(this.ServerName) &&
                        !string.IsNullOrWhiteSpace(this.ServerPort) &&
                        !string.IsNullOrWhiteSpace(this.Username) ;

                return isValid;
            }
            else
            {
                // Only the port branch requires SqlServerPort; any other ConnectionType value
                // skips that field.
                if (this.ConnectionType == RallaVia.ConnectionType.Port)
                {
                    bool isValid = !string.IsNullOrWhiteSpace(this.SqlServerName) &&
                        !string.IsNullOrWhiteSpace(this.SqlServerPort) &&
                        !string.IsNullOrWhiteSpace(this.ConnectionType) &&
                        !string.IsNullOrWhiteSpace(this.SqlUsername) &&
                        !string.IsNullOrWhiteSpace(this.SqlPassword);
                    return isValid;
                }
                else
                {
                    bool isValid = !string.IsNullOrWhiteSpace(this.SqlServerName) &&
                       !string.IsNullOrWhiteSpace(this.ConnectionType) &&
                       !string.IsNullOrWhiteSpace(this.SqlUsername) && 
                       !string.IsNullOrWhiteSpace(this.SqlPassword);
                    return isValid;
                }
            }


           
        }

        public static void WriteLog(string LogStr)
        {
        }

        // Below are methods to read/write file only
        private static object m_sLockFlag = new object();
        public static UserModel Load()
        {
            string json = "";


            try
            {
                // Opening the per-user configuration reads its file, so a damaged file throws
                // here. The handler deletes the file named by the exception and calls Upgrade,
                // then loading goes on with whatever the settings provider returns.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                logfilePath = config.FilePath;
            }
            catch (ConfigurationErrorsException e)
            {
                string filename = e.Filename;
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                    RallaVia.Properties.Settings.Default.Upgrade();
                }
            }



            json = RallaVia.Properties.Settings.Default.UserModel;
                            
            if (string.IsNullOrWhiteSpace(json))
            {                               
                // An empty setting, including after the handler above deletes the configuration
                // file, yields the constructor defaults.
                return new UserModel();
            }

            // Try Decypt Setting
            UserModel model = DecodeFrom(json);

            // A null result from DecodeFrom also falls back to defaults, so Load never returns
            // null.
            if (model == null)
            {
                return new UserModel();
            }

            // Check Memory
            ulong memory = 0;

            // Worked cases: "8192" parses and is kept with JreSetting unchanged; "2048" parses but
            // is below 4096; "", "abc" and "-1" fail to parse as ulong. The last two cases clear
            // JreSetting and reapply the constructor's RAM-based default.
            if (ulong.TryParse(model.MemorySizeMB, out memory))
            {
                if (memory < 4096)
                {
                    // Resets JRE saved
                    model.JreSetting = false;

                    Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
                    ulong myTotalPhysicalMemoryMB = computer.Info.TotalPhysicalMemory / 1024 / 1024;
                    if (myTotalPhysicalMemoryMB >= 4096)
                        model.MemorySizeMB = "4096";
                    else
                        model.MemorySizeMB = "";
                }
            }
            else
            {
                // Resets JRE saved since 0 memory
                model.JreSetting = false;

                Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
                ulong myTotalPhysicalMemoryMB = computer.Info.TotalPhysicalMemory / 1024 / 1024;
                if (myTotalPhysicalMemoryMB >= 4096)
                    model.MemorySizeMB = "4096";
                else
                    model.MemorySizeMB = "";
            }          

            return model;
        }


        public static UserModel LoadFromGlobal()
        {
            string json = "";

            string mysettingfilepath = Globals.settingFilePath;

            // Any read failure, such as a missing file or folder, is swallowed and leaves json
            // empty so the application settings are used instead.
            try 
            {  
            
                json = System.IO.File.ReadAllText(mysettingfilepath);
            }
            catch (Exception ex)
            {
                ex.Message.ToString();                
            }
                       
            // Only an empty file result falls back; a file holding only whitespace skips the
            // fallback and returns a default model at the next check.
            if (string.IsNullOrEmpty(json)) {


                try
                {
                    Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                    logfilePath = config.FilePath;
                }
                catch (ConfigurationErrorsException e)
                {
                    string filename = e.Filename;
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                        RallaVia.Properties.Settings.Default.Upgrade();
                    }
                }


                json = RallaVia.Properties.Settings.Default.UserModel;
            }

            if (string.IsNullOrWhiteSpace(json)) {               
                return new UserModel();
            }

            // Try Decypt Setting
            UserModel model = DecodeFrom(json);

            if (model == null){               
                return new UserModel();
            }

            // Check Memory
            ulong memory = 0;

            // Same memory normalization as in Load: values that do not parse, or parse below 4096,
            // clear JreSetting and are replaced by "4096" or "" according to installed RAM.
            if (ulong.TryParse(model.MemorySizeMB, out memory)) {

                if (memory < 4096) {
                    // Resets JRE saved
                    model.JreSetting = false;

                    Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
                    ulong myTotalPhysicalMemoryMB = computer.Info.TotalPhysicalMemory / 1024 / 1024;
                    if (myTotalPhysicalMemoryMB >= 4096)
                        model.MemorySizeMB = "4096";
                    else
                        model.MemorySizeMB = "";
                }
            }
            else {
                // Resets JRE saved since 0 memory
                model.JreSetting = false;

                Microsoft.VisualBasic.Devices.Computer computer = new Microsoft.VisualBasic.Devices.Computer();
                ulong myTotalPhysicalMemoryMB = computer.Info.TotalPhysicalMemory / 1024 / 1024;
                if (myTotalPhysicalMemoryMB >= 4096)
                    model.MemorySizeMB = "4096";
                else
                    model.MemorySizeMB = "";
            }          

            return model;
        }

        private static object m_sLockSettingSavingFlag = new object();
        /// <summary>
        /// Writes the encoded model to the shared file, replacing its contents and adding a
        /// trailing newline. The lock serializes saves within this process only. Returns false
        /// when the file cannot be written.
        /// </summary>
        public static bool SaveToGlobal(UserModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("Invalid model parameter. It SHOULD NOT be null.");
            }     



            // Encoding happens before the lock and before the folder check, so only the file write
            // itself is serialized.
            string json = model.EncodeTo();

            string settingFolderPath = Path.GetDirectoryName(Globals.settingFilePath);
            string mysettingfilepath = Globals.settingFilePath;

            // Errors from creating the folder are not caught, so they reach the caller as
            // exceptions rather than as a false result.
            if (!Directory.Exists(settingFolderPath))
            {
                Directory.CreateDirectory(settingFolderPath); // Create directory
            }

            lock (m_sLockSettingSavingFlag)
            {               


                try
                {

                    // Writes UTF-8 without a byte order mark, which ReadAllText in LoadFromGlobal
                    // reads back.
                    using (System.IO.StreamWriter stream = new System.IO.StreamWriter(mysettingfilepath))
                    {
                        stream.WriteLine(json);
                        stream.Flush();
                        stream.Close();
                    }


                }
                catch (Exception ex)
                {

                    // A write failure is reported to the caller through the result.
                    ex.Message.ToString();                  
                    return false;
                }

            }
            return true;
        }
    }
}
