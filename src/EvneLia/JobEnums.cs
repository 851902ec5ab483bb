/*
 * Numeric codes for the kind of file operation a job performs and for a job's lifecycle state.
 */
namespace EvneLia
{
    public enum JobAction : int
    {
        Copy = 0,
        Move = 1,
        Create = 2,
        Delete = 3,
        None = 4
    };

    public enum JobStatus : int
    {
        NotStarted = 0,
        InProgress = 1,
        Error = 2,
        Stopping = 3,
        Stopped = 4,
        CompletedWithErrors = 5,
        Completed = 6
    };
}
