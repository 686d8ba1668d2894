/*
 * Holds the application's string constants. These cover database server type tags, connection type
 * tags and certificate file extensions. Globals adds the package, deploy, setting, log and
 * keystore paths plus the service name and timeout.
 */
using System;
using RallaVia.Properties;
using RallaVia;

namespace RallaVia
{
    public static class ServerType
    {
        static public readonly String MSSQL = "MSSQL";
        static public readonly String PostgreSQL = "POSTGRESQL";
    }

    public static class ConnectionType
    {
        static public readonly String Default = "DEFAULT";
        static public readonly String Port = "PORT";
        static public readonly String Instance = "INSTANCE";
    }

    public static class CertificateType
    {
        /// <summary>
        /// Stored upper case with the leading dot.
        /// </summary>
        static public readonly String JKS = ".JKS";
        static public readonly String PFX = ".PFX";
    }
    public static class Globals
    {
        /// <summary>
        /// Static readonly fields initialize in textual order, so this must stay above every path
        /// built from it. Moved below them, those paths would be built from null and start at
        /// \WorldCardTeamServer with no folder in front.
        /// </summary>
        static public readonly String programDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// These two are relative paths, unlike the ones below, so where they point depends on the
        /// process's current directory rather than on programDataPath.
        /// </summary>
        static public readonly String tomcatPath = "..\\..\\TomcatServer\\";

        static public readonly String searchEnginePath = "..\\..\\ElasticSearch\\";

        static public readonly String serverWarFileName = "WorldCardTeam.war";
        static public readonly String settingFile = "setting.json";
        static public readonly String webWarFileName = "ROOT.war";
        static public readonly String deployPath = programDataPath + "\\WorldCardTeamServer\\webapps\\";
        static public readonly String deployPathROOT = programDataPath + "\\WorldCardTeamServer\\webapps\\ROOT\\";
        static public readonly String serviceName = "WorldCardTeamServer";
        static public readonly String minJREVersion = "1.8.0";


        /// <summary>
        /// The same ordering rule applies: serverWarFileName and webWarFileName are declared above,
        /// so these concatenations see their values. For example, with C:\ProgramData as the data
        /// folder this gives C:\ProgramData\WorldCardTeamServer\package\Server\WorldCardTeam.war.
        /// </summary>
        static public readonly String serverWarPath = programDataPath + "\\WorldCardTeamServer\\package" + "\\Server\\" + serverWarFileName;
        static public readonly String webWarPath = programDataPath + "\\WorldCardTeamServer\\package" + "\\Web\\" + webWarFileName;
        static public readonly String settingFilePath = programDataPath + "\\WorldCardTeamServer\\setting" + "\\" + settingFile;
        static public readonly String startupPath = programDataPath + "\\WorldCardTeamServer\\startup\\";
        static public readonly String loghomePath = programDataPath + "\\WorldCardTeamServer\\LOG\\";
        static public readonly String workPath = programDataPath + "\\WorldCardTeamServer\\work\\";
        
        static public readonly String defaultCertificatePath = programDataPath+ "\\WorldCardTeamServer\\keystore\\keystore.jks";
        static public readonly String defaultCertificatePassword = "KEYSTORE_PASSWORD_PLACEHOLDER";
        static public readonly int ServerStartTimeout = 300000;
    }

}
