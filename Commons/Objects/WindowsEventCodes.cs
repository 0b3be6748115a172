namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Event-log IDs written by the client. The numbers are stored in the event log, so they must
    /// not change.
    /// </summary>
    public enum WindowsEventCodes
    {
        // Provider runs
        ProviderRunnerFinished = 1000,
        ProviderTookTooLong = 1001,
        StateFileHashChanged = 1002,
        HistoryFileChanged = 1003,
        PROVIDER_CHECK_ERRORS = 1010,
        PROVIDER_INITIALIZATION_ERRORS = 1011,
        PROVIDER_CONFIGURATION_ERRORS = 1012,
        WHILE_COLLECTING_PERFORMANCE_COUNTERS = 1020,

        // Transfers
        TA_FILE_TAMPERED = 2000,
        BACKLOG_ADD_FAILED = 2001,
        AVOIDED_TRANSFER_DUE_TO_SHOULDUPLOAD_EXCEPTION = 2002,
        GENERIC_NETWORKING_CODE = 2010,
        TransferFailedToGetAuthTokenForEnrolledDevice = 2020,
        UploadingToTheOpenKinesisURL = 2021,
        UploadingToTheSecuredKinesisURL = 2022,
        TransferUploadProxyDiagnostics = 2023,
        TransferUploadProxyFailure = 2024,
        TransferFailedToUploadFileUsingSecuredKinesisURL = 2025
    }
}
