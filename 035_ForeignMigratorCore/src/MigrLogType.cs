namespace ForeignMigratorCore
{
    /// <summary>
    /// Режим записи лог-файла
    /// </summary>
    public enum MigrLogType { MemoryLog, AppendToLog, CreateLog }
}
