/*
 * Declares four named actions for runtime geometry records, with NoAction as the default value.
 */
namespace Hi.SessionCommands;

public enum RecordRuntimeGeomActionEnum
{
  NoAction,
  Read,
  Write,
  ReadOnFirstOrWrite,
}
