namespace psadumpagent
{
    public enum DumpMailContentMode
    {
        /// <summary>
        /// First member, so an unassigned DumpMailContentMode field defaults to DontSave.
        /// </summary>
        DontSave,
        Native,
        Independent,
        // The name the dump agent gives it.
        InAutoRepeatMode = Independent,
    }
}
