/*
 * Declares four explicitly numbered modes for recording runtime geometry actions.
 */
namespace Hi.ShellCommands;

public enum RecordRuntimeGeomActionEnum
{
    NoAction = 0,
    Read = 1,
    Write = 2,
    ReadOnFirstOrWrite = 3
}
