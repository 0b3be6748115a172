namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    /// <summary>
    /// Function that should be executed exclusive with respect to other MutexFunctions with the same implementation object
    /// </summary>
    public delegate void MutexFunction();
}
