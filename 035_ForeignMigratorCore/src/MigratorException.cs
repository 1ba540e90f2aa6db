using System;

namespace ForeignMigratorCore
{
    /// <summary>
    /// An error of the migration itself, with a message meant for the user.
    /// </summary>
    [Serializable]
    public class MigratorException : Exception
    {
        public MigratorException(string message) : base(message)
        {
        }
    }
}
