using System.Windows;
using System.Windows.Controls;

namespace ObriZa;

public interface IPrimitive
{
    /// <summary>
    /// highQuality chooses between a slower, more detailed render and a faster one.
    /// </summary>
    void Draw(PlanView p, bool highQuality);
    bool IsHover(PlanView p, Vec2f worldpos);
    /// <summary>
    /// Must be called again after geometry changes, before hover tests that depend on it.
    /// </summary>
    void CalcBoundingRect(); //bounding rectangle in world coordinates
}
