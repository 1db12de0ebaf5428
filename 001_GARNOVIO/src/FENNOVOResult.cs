namespace GARNOVIO
{
    /// <summary>
    /// Result code of every SDK call. Ok is 0; the native SDK returns any other value on failure.
    /// </summary>
    public enum FENNOVOResult
    {
        Ok = 0
    }
}
