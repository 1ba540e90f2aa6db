namespace psadumpagent
{
    public enum DumpMsSqlFormat
    {
        /// <summary>
        /// First member, so an unassigned DumpMsSqlFormat field defaults to Native.
        /// </summary>
        Native,
        SqlScript,
        NativeOnlyLocal,
        NativeIfPossible,
        // The names its callers give them.
        Binary = Native,
        Script = SqlScript,
        NativeLocal = NativeOnlyLocal,
    }
}
