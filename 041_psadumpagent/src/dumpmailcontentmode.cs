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
        // The dump agent's mode in which a mail content saver that was made must have been run.
        InAutoRepeatMode,
    }
}
