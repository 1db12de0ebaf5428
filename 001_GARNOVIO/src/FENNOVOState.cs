namespace GARNOVIO
{
    /// <summary>
    /// State of an SDK instance, as the state code the native SDK reports.
    /// </summary>
    public enum FENNOVOState
    {
    }
}
