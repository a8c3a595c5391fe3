/*
 * Line kinds numbered from one, so no member has the value zero.
 */
namespace ObriZa;

public enum LineType
{
    line = 1,
    wall = 2,
    leiding = 3,
    afvoergeul = 4
}
