/*
 * Two print states, existing and designed, numbered zero and one.
 */
namespace ObriZa;

public enum PrintState
{
    existing = 0,
    designed = 1
}
