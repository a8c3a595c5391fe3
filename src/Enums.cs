/*
 * Declares the shared enums for plan elements, layers, map coordinate kinds, page orientation,
 * drawing tools and print state. It also declares IPrimitive, the contract a drawable item
 * implements to render itself, test for hover and compute its bounds.
 */
using ObriZa.Api;
using ObriZa.DB;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace ObriZa
{
    public enum DotShape
    {
        circle,
        square
    }

    public enum DotType
    {
        line,
        wall
    }

    public interface IPrimitive
    {
        void Draw(PlanView p, bool highQuality);
        bool IsHover(PlanView p, Vec2f worldpos);
        void CalcBoundingRect();
    }

    public enum LayerType
    {
        site,
        building,
        floor,
        background,
        other
    }

    public enum LineType
    {
        /// <summary>
        /// Numbering starts at 1, so wall is 2, leiding is 3 and afvoergeul is 4. A default
        /// LineType value of 0 matches no named member.
        /// </summary>
        line = 1,
        wall,
        leiding,
        afvoergeul
    }

    public enum MapVecType
    {
        Lambert72,
        LngLat
    }

    /// <summary>
    /// Declared internal, unlike the other types here, so it can only be used within this assembly.
    /// </summary>
    internal enum PageOrientation
    {
        hor,
        vert
    }

    public enum PlanTool
    {
        select,
        pan,
        lookAtRotation,
        dot,
        line,
        arrow,
        arrowthick,
        wall,
        leiding,
        text,
        textTuin,
        image,
        obj,
        pictogram,
        variable,
        verhardingLijn,
        afvoergeul,
        curve,
        freeline
    }

    public enum PolygonType
    {
        none,
        house,
        houseExtension,
        road
    }

    public enum PrintState
    {
        existing,
        designed
    }
}
