/*
 * A serializer contract that exposes two file names and one Serialize call.
 */
namespace psadumpagent
{
    public interface IDumpSerializer
    {
        string MainDumpFileName { get; }
        string ExportFileName { get; }
        void Serialize();
    }
}
