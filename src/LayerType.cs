/*
 * Layer kinds with fixed integer values, from site through other.
 */
namespace ObriZa;

public enum LayerType
{
    site = 0,
    building = 1,
    floor = 2,
    background = 3,
    other = 4
}
