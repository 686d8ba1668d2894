namespace RallaVia
{
    /// <summary>
    /// The server state that the lights of MainWindow and SetupWizard show.
    /// </summary>
    public enum ServerStateCode
    {
        Init,
        Stop,
        Starting,
        Start,
        Stoping,
    }

    /// <summary>
    /// Result of each ConfigModifier step; the dialogs' ErrorHandle shows a message for it.
    /// </summary>
    enum RetCode
    {
        Success,
        Error_InvalidParameters,
        Error_InvalidConnectionString,
        Error_FileNotFound,
        Error_Failed_Update_Config,
        Error_Failed_Restart_Server,
        Error_Failed_Test_Server_Port,
        Error_Failed_Test_Certificate,
        Error_Failed_Exec_Java,
        Error_Failed_Run_Tomcat8,
        Error_Failed_ElasticServerNotRun,
        Error_Failed_ElasticNotInstalled,
        Error_PPAbort,
    }

    /// <summary>
    /// Steps reported to the dialogs' UpdateProgress, which tick their CheckTextCell rows.
    /// </summary>
    enum ProgressCode
    {
        Start,
        PrepareConnecting,
        CreateTable,
        Inserting,
        Clearing,
        EndTestConnection,
        EndTestServerPort,
        UpdateConfig,
        EndUpdateConfig,
        RestartServer,
    }
}
