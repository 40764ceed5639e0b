/*
 * Lifecycle stages of an update check, ending in UpToDate, Installing or Failed.
 */
namespace Calmevel.App.Services;

public enum UpdateState
{
    Idle = 0,
    Checking = 1,
    UpToDate = 2,
    Available = 3,
    Downloading = 4,
    Installing = 5,
    Failed = 6,
}
