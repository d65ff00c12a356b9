namespace SelneVo.Models;

/// <summary>
/// Five queue item states, where Queued equals zero and is the default value.
/// </summary>
public enum QueueStatus
{
    Queued,
    Processing,
    Completed,
    Cancelled,
    Failed,
}
