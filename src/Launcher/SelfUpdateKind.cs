/*
 * Launcher self-update state: none, required or available, numbered zero to two.
 */
namespace BrileTec.Launcher;

internal enum SelfUpdateKind
{
    None = 0,
    Required = 1,
    Available = 2,
}
