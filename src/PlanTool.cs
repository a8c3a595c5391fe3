/*
 * Selectable plan editing tools, each with a fixed integer value from zero through eighteen.
 */
namespace ObriZa;

public enum PlanTool
{
    select = 0,
    pan = 1,
    lookAtRotation = 2,
    dot = 3,
    line = 4,
    arrow = 5,
    arrowthick = 6,
    wall = 7,
    leiding = 8,
    text = 9,
    textTuin = 10,
    image = 11,
    obj = 12,
    pictogram = 13,
    variable = 14,
    verhardingLijn = 15,
    afvoergeul = 16,
    curve = 17,
    freeline = 18
}
