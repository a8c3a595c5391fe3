/*
 * Builds a registry of small vector drawings, each a BlockDefinition holding lines, arcs, circles
 * and one polyline in its own local coordinates. Setup clears the static dictionary and adds one
 * entry per key. Each drawing is built from literal coordinates, sometimes by stamping a smaller
 * unit several times through AddBlockDefinition, and then Move and Scale are applied in place.
 * Those transforms only change primitives that have already been added, so the order of the Add,
 * Move and Scale calls decides the final geometry. Setup must run before the dictionary is read,
 * and some drawings are one shared object stored under several keys.
 */
using System;
using System.Collections.Generic;

namespace ObriZa.Exports
{
    /// <summary>
    /// Keeps a drawing as four separate primitive lists. The Add methods append to these lists,
    /// while Scale, Move and FlipY rewrite their entries in place.
    /// </summary>
    public class BlockDefinition
    {
        /// <summary>
        /// Represented by set of 4 float, equal to x1,y1 x2,y2 in a line (Bralatra coordinate).
        /// </summary>
        public List<(float sx, float sy, float ex, float ey)> lines = new List<(float sx, float sy, float ex, float ey)>();
        /// <summary>
        /// Represeted by (x, y, startAngle, endAngle, radius, isFilled) in a circle (arc) (Bralatra coordinate).
        /// </summary>
        public List<(float, float, float, float, float, bool)> arcs = new();
        /// <summary>
        /// Represented by (x/y, radius).
        /// </summary>
        public List<(float, float, float)> circles = new List<(float, float, float)>();
        /// <summary>
        /// PolyLines.
        /// </summary>
        public List<(float X, float Y)> polyLinePoints = new List<(float X, float Y)>();
        /// <summary>
        /// A single flag covers the whole polyLinePoints list, so a block has one point list and
        /// one open-or-closed setting. It defaults to true, and in Setup only the sifon block sets
        /// it to false.
        /// </summary>
        public bool polylineClosed = true;

        public void AddLine(float x1, float y1, float x2, float y2)
        {
            lines.Add((x1, y1, x2, y2));
        }

        public void AddPolyLinePoint(float x, float y)
        {
            polyLinePoints.Add((x, y));
        }

        /// <summary>
        /// The double overloads narrow every value to float. Setup's literals such as -0.3 are
        /// doubles, so they resolve here and keep only float precision.
        /// </summary>
        public void AddPolyLinePoint(double x, double y)
        {
            polyLinePoints.Add(((float)x, (float)y));
        }

        public void AddArc(float x, float y, float a1, float a2, float r, bool isFilled = false)
        {
            arcs.Add((x, y, a1, a2, r, isFilled));
        }

        public void AddArc(double x, double y, double a1, double a2, double r, bool isFilled = false)
        {
            arcs.Add(((float)x, (float)y, (float)a1, (float)a2, (float)r, isFilled));
        }

        public void AddLine(double x1, double y1, double x2, double y2)
        {
            lines.Add(((float)x1, (float)y1, (float)x2, (float)y2));
        }
        public void AddCircle(float x, float y, float r)
        {
            circles.Add((x, y, r));
        }

        public void AddCircle(double x, double y, double r)
        {
            circles.Add(((float)x, (float)y, (float)r));
        }

        /// <summary>
        /// Puts a block definition onto the current block definition.
        /// </summary>
        public void AddBlockDefinition(BlockDefinition block, Vec2f? offset = null)
        {
            // A null offset becomes (0, 0), so the source block's primitives are copied at their
            // own positions.
            Vec2f _offset = offset ?? new Vec2f(0f, 0f);
            // On every primitive the x offset is added but the y offset is subtracted. For
            // example, offset (-0.14, -0.11) turns the point (-0.025, 0.05) into (-0.165, 0.16).
            // Angles and radii are copied as they are, the source's polylineClosed flag is not
            // carried over, and the source lists are only read.
            for (int i = 0; i < block.lines.Count; i++)
            {
                AddLine(block.lines[i].Item1 + _offset.x, block.lines[i].Item2 - _offset.y, block.lines[i].Item3 + _offset.x, block.lines[i].Item4 - _offset.y);
            }

            for (int i = 0; i < block.arcs.Count; i++)
            {
                AddArc(block.arcs[i].Item1 + _offset.x, block.arcs[i].Item2 - _offset.y, block.arcs[i].Item3, block.arcs[i].Item4, block.arcs[i].Item5, block.arcs[i].Item6);
            }

            for (int i = 0; i < block.circles.Count; i++)
            {
                AddCircle(block.circles[i].Item1 + _offset.x, block.circles[i].Item2 - _offset.y, block.circles[i].Item3);
            }

            // Points go onto this block's one polyline list, so merging two blocks that both have
            // polylines joins their points into a single chain.
            for (int i = 0; i < block.polyLinePoints.Count; i++)
            {
                AddPolyLinePoint(block.polyLinePoints[i].Item1 + _offset.x, block.polyLinePoints[i].Item2 - _offset.y);
            }
        }

        /// <summary>
        /// Scales about the origin (0, 0), not about the block's centre, so a block that is off the
        /// origin also shifts. For example, Scale(2) turns a circle at (0.1, 0) with radius 0.05
        /// into one at (0.2, 0) with radius 0.1.
        /// </summary>
        public void Scale(float s)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i] = (lines[i].Item1 * s, lines[i].Item2 * s, lines[i].Item3 * s, lines[i].Item4 * s);
            }

            for (int i = 0; i < arcs.Count; i++)
            {
                // Items 3 and 4 are the arc's angles and stay fixed. Item 5, the radius, is scaled
                // together with the centre.
                arcs[i] = (arcs[i].Item1 * s, arcs[i].Item2 * s, arcs[i].Item3, arcs[i].Item4, arcs[i].Item5 * s, arcs[i].Item6);
            }

            for (int i = 0; i < circles.Count; i++)
            {
                circles[i] = (circles[i].Item1 * s, circles[i].Item2 * s, circles[i].Item3 * s);
            }

            for (int i = 0; i < polyLinePoints.Count; i++)
            {
                polyLinePoints[i] = (polyLinePoints[i].Item1 * s, polyLinePoints[i].Item2 * s);
            }

        }

        /// <summary>
        /// Translates positions only. Since Setup calls Move and Scale in different orders, the
        /// order counts: Move(0, -0.15) followed by Scale(1.9) shifts by -0.285, while Scale
        /// followed by Move shifts by exactly the Move amount.
        /// </summary>
        public void Move(float x, float y)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i] = (lines[i].Item1 + x, lines[i].Item2 + y, lines[i].Item3 + x, lines[i].Item4 + y);
            }

            for (int i = 0; i < arcs.Count; i++)
            {
                // Only the centre moves; the angles and radius stay the same.
                arcs[i] = (arcs[i].Item1 + x, arcs[i].Item2 + y, arcs[i].Item3, arcs[i].Item4, arcs[i].Item5, arcs[i].Item6);
            }

            for (int i = 0; i < circles.Count; i++)
            {
                circles[i] = (circles[i].Item1 + x, circles[i].Item2 + y, circles[i].Item3);
            }

            for (int i = 0; i < polyLinePoints.Count; i++)
            {
                polyLinePoints[i] = (polyLinePoints[i].Item1 + x, polyLinePoints[i].Item2 + y);
            }
        }

        /// <summary>
        /// Negates y on line endpoints only. The arc, circle and polyline lists are left as they
        /// are.
        /// </summary>
        public void FlipY()
        {
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i] = (lines[i].Item1, -lines[i].Item2, lines[i].Item3, -lines[i].Item4);
            }
        }

        /// <summary>
        /// Stores the caller's list object itself, so later AddLine, Scale or Move calls change
        /// that same list.
        /// </summary>
        public BlockDefinition(List<(float, float, float, float)> lines)
        {
            this.lines = lines;
        }

        /// <summary>
        /// Replaces the field-initialised lines list with a fresh empty one. The other three lists
        /// come from their own initialisers.
        /// </summary>
        public BlockDefinition()
        {
            this.lines = new List<(float, float, float, float)>();
        }
    }

    /// <summary>
    /// A static registry of named drawings, filled by Setup.
    /// </summary>
    public static class BlockDefinitions
    {
        /// <summary>
        /// Public and mutable, and empty until Setup runs. Its entries are live objects, so a
        /// caller that scales or moves one changes it for every later reader.
        /// </summary>
        public static Dictionary<string, BlockDefinition> blocks = new();

        /// <summary>
        /// Each drawing is built inside its own braces so the local name block can be reused.
        /// Dictionary.Add throws on a key that is already present, so every key added in one run
        /// must be distinct.
        /// </summary>
        public static void Setup()
        {
            // Clearing first lets Setup run again without Add throwing on keys from an earlier
            // run. The earlier BlockDefinition objects are dropped, not reset.
            blocks.Clear();

            {
                // imPutOtherBetonstraatstenen

                BlockDefinition block = new BlockDefinition();
                // Draws four full-width rows at y = 0.15, 0.05, -0.05 and -0.15. Short vertical
                // joints sit between the rows: at x = ±0.1 in the outer bands and at -0.2, 0 and
                // 0.2 in the middle band, so the joints alternate from band to band.
                block.AddLine(-0.3, 0.15, 0.3, 0.15);
                block.AddLine(-0.1, 0.15, -0.1, 0.05);
                block.AddLine(0.1, 0.15, 0.1, 0.05);
                block.AddLine(-0.3, 0.05, 0.3, 0.05);
                block.AddLine(-0.2, 0.05, -0.2, -0.05);
                block.AddLine(0, 0.05, 0, -0.05);
                block.AddLine(0.2, 0.05, 0.2, -0.05);
                block.AddLine(-0.3, -0.05, 0.3, -0.05);
                block.AddLine(-0.1, -0.05, -0.1, -0.15);
                block.AddLine(0.1, -0.05, 0.1, -0.15);
                block.AddLine(-0.3, -0.15, 0.3, -0.15);
                // A scale of 1.95 widens the row span from 0.6 (-0.3 to 0.3) to 1.17.
                block.Scale(1.95f);
                blocks.Add("imPutOtherBetonstraatstenen", block);
            }

            {
                // imPutOtherTegels

                BlockDefinition block = new BlockDefinition();
                // Three vertical and three horizontal lines cross to form a grid. The verticals
                // run from 0.23 down to -0.22, so the grid is not symmetric in y.
                block.AddLine(-0.18, 0.23, -0.18, -0.22);
                block.AddLine(0, 0.23, 0, -0.22);
                block.AddLine(0.18, 0.23, 0.18, -0.22);
                block.AddLine(-0.22, 0.19, 0.22, 0.19);
                block.AddLine(-0.22, 0, 0.22, 0);
                block.AddLine(-0.22, -0.18, 0.22, -0.18);

                block.Scale(1.95f);

                blocks.Add("imPutOtherTegels", block);
            }

            {
                // imPutOtherAsfalt

                BlockDefinition block = new BlockDefinition();
                // Four parallel slanted strokes, each dropping 0.455 in y while moving 0.23 to the
                // left, followed by four nearly horizontal lines.
                block.AddLine(+0.03, 0.23, -0.2, -0.225);
                block.AddLine(+0.09, 0.23, -0.14, -0.225);
                block.AddLine(+0.14, 0.23, -0.09, -0.225);
                block.AddLine(+0.2, 0.23, -0.03, -0.225);

                block.AddLine(-0.25, 0.08, 0.25, 0.075);
                block.AddLine(-0.25, 0.03, 0.25, 0.025);
                block.AddLine(-0.25, -0.02, 0.25, -0.025);
                block.AddLine(-0.25, -0.075, 0.25, -0.075);

                block.Scale(1.95f);

                blocks.Add("imPutOtherAsfalt", block);
            }

            {
                // imPutOtherBodembedekkers

                BlockDefinition block = new BlockDefinition();
                // Three motifs, each made of two radius-0.09 arcs with mirrored angle ranges and a
                // vertical stem. The stems sit at x = -0.15, 0 and 0.15, and the middle motif is
                // placed 0.14 higher.
                block.AddArc(-0.23865, -0.02, 10, 100, 0.09);
                block.AddArc(-0.06134999999999999, -0.02, 80, 170, 0.09);
                block.AddLine(-0.15, 0, -0.15, 0.11);

                block.AddArc(-0.08865, 0.12000000000000001, 10, 100, 0.09);
                block.AddArc(0.08865, 0.12000000000000001, 80, 170, 0.09);
                block.AddLine(0, 0.14, 0, 0.25);

                block.AddArc(0.06134999999999999, -0.02, 10, 100, 0.09);
                block.AddArc(0.23865, -0.02, 80, 170, 0.09);
                block.AddLine(0.15, 0, 0.15, 0.11);

                // Moved down 0.15 before scaling, so the final shift is 0.15 × 1.9 = 0.285.
                block.Move(default, -0.15f);

                block.Scale(1.9f);

                blocks.Add("imPutOtherBodembedekkers", block);
            }

            {
                // imPutOtherSteenslag

                BlockDefinition block = new BlockDefinition();
                // Four triangles, each drawn as three lines whose endpoints chain back to the
                // first point.
                block.AddLine(-0.215, 0.11999999700000001, -0.145, 0.189999997);
                block.AddLine(-0.145, 0.189999997, -0.065, 0.11999999700000001);
                block.AddLine(-0.065, 0.11999999700000001, -0.215, 0.11999999700000001);
                block.AddLine(-0.035, 0.339999997, 0.035, 0.25999999700000005);
                block.AddLine(0.035, 0.25999999700000005, -0.035, 0.19999999700000005);
                block.AddLine(-0.035, 0.19999999700000005, -0.035, 0.339999997);
                block.AddLine(0.065, 0.14999999700000003, 0.195, 0.169999997);
                block.AddLine(0.195, 0.169999997, 0.215, 0.05999999700000003);
                block.AddLine(0.215, 0.05999999700000003, 0.065, 0.14999999700000003);
                block.AddLine(0.015, 0.07999999699999998, 0.015, -0.08000000300000002);
                block.AddLine(0.015, -0.08000000300000002, -0.045, -0.010000002999999976);
                block.AddLine(-0.045, -0.010000002999999976, 0.015, 0.07999999699999998);
                // Shifted down 0.19 before the 1.76 scale, which gives a final shift of about
                // 0.334.
                block.Move(default, -0.19f);

                block.Scale(1.76f);

                blocks.Add("imPutOtherSteenslag", block);
            }

            {
                // imPutOtherNatuursteen

                BlockDefinition singular = new BlockDefinition();
                // One unit made of a quarter arc of radius 0.05 centred at (-0.05, 0) and two
                // short line stubs. It is stamped onto a grid with a 0.1 pitch below.
                singular.AddArc(-0.05, 0, 270, 360, 0.05);
                singular.AddLine(-0.05, -0.05, -0.06, -0.05);
                singular.AddLine(0, 0, 0, 0.01);

                BlockDefinition block = new BlockDefinition();
                // Each offset places one copy of the unit. Because AddBlockDefinition subtracts
                // the y offset, a positive y offset puts a copy below the centre row and a
                // negative one puts it above.
                block.AddBlockDefinition(singular, new Vec2f(0f, 0f));
                block.AddBlockDefinition(singular, new Vec2f(-0.1f, 0f));
                block.AddBlockDefinition(singular, new Vec2f(-0.2f, 0f));
                block.AddBlockDefinition(singular, new Vec2f(-0.3f, 0f));
                block.AddBlockDefinition(singular, new Vec2f(-0.4f, 0f));
                block.AddBlockDefinition(singular, new Vec2f(0.1f, 0));
                block.AddBlockDefinition(singular, new Vec2f(0.2f, 0));
                block.AddBlockDefinition(singular, new Vec2f(0.3f, 0));
                block.AddBlockDefinition(singular, new Vec2f(0.4f, 0));
                block.AddBlockDefinition(singular, new Vec2f(0f, 0.1f));
                block.AddBlockDefinition(singular, new Vec2f(-0.1f, 0.1f));
                block.AddBlockDefinition(singular, new Vec2f(-0.2f, 0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0.1f, 0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0.2f, 0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0f, 0.2f));
                block.AddBlockDefinition(singular, new Vec2f(-0.1f, 0.2f));
                block.AddBlockDefinition(singular, new Vec2f(0.1f, 0.2f));
                block.AddBlockDefinition(singular, new Vec2f(0f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(-0.1f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(-0.2f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(-0.3f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0.1f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0.2f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0.3f, -0.1f));
                block.AddBlockDefinition(singular, new Vec2f(0f, -0.2f));
                block.AddBlockDefinition(singular, new Vec2f(-0.1f, -0.2f));
                block.AddBlockDefinition(singular, new Vec2f(-0.1f, -0.2f));
                block.AddBlockDefinition(singular, new Vec2f(0.1f, -0.2f));
                block.AddBlockDefinition(singular, new Vec2f(0.1f, -0.2f));
                // Applied after all copies are merged, so the whole grid moves down 0.12.
                // Scale(1f) leaves every value unchanged.
                block.Move(default, -0.12f);

                block.Scale(1f);

                blocks.Add("imPutOtherNatuursteen", block);
            }

            {
                // imPutOtherCementbeton

                BlockDefinition block = new BlockDefinition();
                // Circles only, with no lines, arcs or polyline, and radii ranging from 0.0075 to
                // 0.115.
                block.AddCircle(-0.225, -0.05, 0.0075);
                block.AddCircle(-0.135, -0.16, 0.115);
                block.AddCircle(0.095, -0.17, 0.0075);
                block.AddCircle(0.185, -0.09, 0.055);
                block.AddCircle(0.225, -0.01, 0.0075);
                block.AddCircle(0.205, 0.13, 0.01);
                block.AddCircle(0.085, 0.1, 0.07);
                block.AddCircle(0.015, 0.17, 0.0075);
                block.AddCircle(-0.105, 0.08, 0.08);
                block.AddCircle(-0.025, -0.05, 0.0075);
                block.AddCircle(0.045, -0.02, 0.01);

                block.Scale(1f);

                blocks.Add("imPutOtherCementbeton", block);
            }

            {
                // imPutOtherKasseien

                BlockDefinition singluar = new BlockDefinition();
                // One unit is an L shape: two lines of length 0.1 meet at the origin, one going
                // right and one going down.
                singluar.AddLine(0d, 0d, 0.1, 0d);
                singluar.AddLine(0d, 0d, 0d, -0.1);
                BlockDefinition block = new BlockDefinition();
                Vec2f p = new Vec2f(-0.14f, -0.14f);
                // Cells sit on a 0.14 pitch: three in the first row, two in the next and one in
                // the last. Each cell position is combined with p through Vec2f's + operator.
                block.AddBlockDefinition(singluar, new Vec2f(0, 0) + p);
                block.AddBlockDefinition(singluar, new Vec2f(0.14f, 0) + p);
                block.AddBlockDefinition(singluar, new Vec2f(0.28f, 0) + p);
                block.AddBlockDefinition(singluar, new Vec2f(0f, 0.14f) + p);
                block.AddBlockDefinition(singluar, new Vec2f(0.14f, 0.14f) + p);
                block.AddBlockDefinition(singluar, new Vec2f(0f, 0.28f) + p);

                block.Scale(1.76f);

                blocks.Add("imPutOtherKasseien", block);
            }

            {
                // imPutOtherFotoAanduiding

                BlockDefinition block = new BlockDefinition();
                // Two lines run from the origin to (-0.4, ±0.16). A filled arc of radius 0.26,
                // centred at the origin, spans 158.7 to 202.3 degrees.
                block.AddLine(0, 0, -0.4, -0.16);
                block.AddLine(0, 0, -0.4, 0.16);
                block.AddArc(0, 0, 158.7, 202.3, 0.26, true);
                // Scale comes before Move here, so the shift of 1 in x is not scaled. The tip
                // moves from the origin to (1, 0), and the line ends become (-1.02, ±0.808).
                block.Scale(5.05f);
                block.Move(1, 0);

                blocks.Add("imPutOtherFotoAanduiding", block);
            }

            {
                // imPutOtherHaag

                BlockDefinition block = new BlockDefinition();
                // A base line from -1 to 1 with five pairs of short 0.07-by-0.07 diagonal strokes.
                // In each pair, one stroke goes below the line and one goes above it.
                block.AddLine(-1, 0, 1, 0);
                block.AddLine(-0.83, 0, -0.9, -0.07);
                block.AddLine(-0.78, 0, -0.71, 0.07);
                block.AddLine(-0.43, 0, -0.5, -0.07);
                block.AddLine(-0.38, 0, -0.31, 0.07);
                block.AddLine(-0.03, 0, -0.1, -0.07);
                block.AddLine(0.02, 0, 0.09, 0.07);
                block.AddLine(0.37, 0, 0.3, -0.07);
                block.AddLine(0.42, 0, 0.49, 0.07);
                block.AddLine(0.77, 0, 0.7, -0.07);
                block.AddLine(0.82, 0, 0.89, 0.07);

                // A scale of 0.4 shortens the base line to a length of 0.8.
                block.Scale(0.4f);

                blocks.Add("imPutOtherHaag", block);
            }

            {
                // imPutOtherAfsluiting

                BlockDefinition block = new BlockDefinition();
                block.AddLine(-1, 0, 1, 0);
                // l stretches each tick to 0.07 × 2.5 = 0.175 above or below the base line, which
                // becomes 0.14 after the 0.8 scale.
                float l = 2.5f;
                block.AddLine(-0.83, 0, -0.83, -0.07 * l);
                block.AddLine(-0.83, 0, -0.83, 0.07 * l);
                block.AddLine(-0.43, 0, -0.43, -0.07 * l);
                block.AddLine(-0.43, 0, -0.43, 0.07 * l);
                block.AddLine(0, 0, 0, -0.07 * l);
                block.AddLine(0, 0, 0, 0.07 * l);
                block.AddLine(0.43, 0, 0.43, -0.07 * l);
                block.AddLine(0.43, 0, 0.43, 0.07 * l);
                block.AddLine(0.43, 0, 0.43, -0.07 * l);

                block.AddLine(0.83, 0, 0.83, -0.07 * l);
                block.AddLine(0.83, 0, 0.83, 0.07 * l);

                block.Scale(0.8f);

                blocks.Add("imPutOtherAfsluiting", block);
            }

            {
                // imPutOtherGrasdallen

                BlockDefinition singular = new BlockDefinition();
                // Six lines forming a closed hexagon 0.12 wide and 0.1 tall.
                singular.AddLine(-0.025, 0.05, 0.025, 0.05);
                singular.AddLine(0.025, 0.05, 0.06, 0);
                singular.AddLine(0.06, 0, 0.025, -0.05);
                singular.AddLine(0.025, -0.05, -0.025, -0.05);
                singular.AddLine(-0.025, -0.05, -0.06, 0);
                singular.AddLine(-0.06, 0, -0.025, 0.05);

                BlockDefinition block = new BlockDefinition();

                // The four outer offsets all use ±0.14 and ±0.11. Subtracting y therefore only
                // swaps which copies land above and which below, and the overall pattern comes out
                // the same.
                block.AddBlockDefinition(singular, new Vec2f(0, 0));
                block.AddBlockDefinition(singular, new Vec2f(-0.14f, -0.11f));
                block.AddBlockDefinition(singular, new Vec2f(-0.14f, 0.11f));
                block.AddBlockDefinition(singular, new Vec2f(0.14f, -0.11f));
                block.AddBlockDefinition(singular, new Vec2f(0.14f, 0.11f));

                block.Scale(2.1f);

                blocks.Add("imPutOtherGrasdallen", block);
            }

            {
                // imPutOtherBoom

                BlockDefinition block = new BlockDefinition();
                // An outline traced point by point as one polyline. polylineClosed keeps its
                // default of true, so the last point (0.01, 0.23) is flagged to join back to
                // (0.03, 0.24).
                block.AddPolyLinePoint(0.03, 0.24);
                block.AddPolyLinePoint(0.05, 0.23);
                block.AddPolyLinePoint(0.08, 0.19);
                block.AddPolyLinePoint(0.1, 0.14);
                block.AddPolyLinePoint(0.11, 0.12);
                block.AddPolyLinePoint(0.13, 0.11);
                block.AddPolyLinePoint(0.17, 0.1);
                block.AddPolyLinePoint(0.21, 0.09);
                block.AddPolyLinePoint(0.23, 0.09);
                block.AddPolyLinePoint(0.24, 0.07);
                block.AddPolyLinePoint(0.22, 0.04);
                block.AddPolyLinePoint(0.2, 0);
                block.AddPolyLinePoint(0.17, -0.04);
                block.AddPolyLinePoint(0.17, -0.06);
                block.AddPolyLinePoint(0.17, -0.08);
                block.AddPolyLinePoint(0.18, -0.11);
                block.AddPolyLinePoint(0.19, -0.16);
                block.AddPolyLinePoint(0.17, -0.17);
                block.AddPolyLinePoint(0.1, -0.16);
                block.AddPolyLinePoint(0.07, -0.15);
                block.AddPolyLinePoint(0.05, -0.17);
                block.AddPolyLinePoint(0.04, -0.19);
                block.AddPolyLinePoint(0.02, -0.22);
                block.AddPolyLinePoint(0.01, -0.23);
                block.AddPolyLinePoint(-0.01, -0.24);
                block.AddPolyLinePoint(-0.02, -0.23);
                block.AddPolyLinePoint(-0.06, -0.18);
                block.AddPolyLinePoint(-0.08, -0.14);
                block.AddPolyLinePoint(-0.09, -0.13);
                block.AddPolyLinePoint(-0.13, -0.15);
                block.AddPolyLinePoint(-0.15, -0.16);
                block.AddPolyLinePoint(-0.18, -0.16);
                block.AddPolyLinePoint(-0.18, -0.14);
                block.AddPolyLinePoint(-0.17, -0.1);
                block.AddPolyLinePoint(-0.16, -0.07);
                block.AddPolyLinePoint(-0.17, -0.05);
                block.AddPolyLinePoint(-0.2, -0.03);
                block.AddPolyLinePoint(-0.24, -0.02);
                block.AddPolyLinePoint(-0.24, 0.0);
                block.AddPolyLinePoint(-0.23, 0.01);
                block.AddPolyLinePoint(-0.19, 0.03);
                block.AddPolyLinePoint(-0.16, 0.05);
                block.AddPolyLinePoint(-0.16, 0.07);
                block.AddPolyLinePoint(-0.16, 0.09);
                block.AddPolyLinePoint(-0.17, 0.12);
                block.AddPolyLinePoint(-0.17, 0.13);
                block.AddPolyLinePoint(-0.17, 0.14);
                block.AddPolyLinePoint(-0.15, 0.15);
                block.AddPolyLinePoint(-0.12, 0.15);
                block.AddPolyLinePoint(-0.07, 0.16);
                block.AddPolyLinePoint(-0.04, 0.17);
                block.AddPolyLinePoint(-0.02, 0.20);
                block.AddPolyLinePoint(-0.0, 0.22);
                block.AddPolyLinePoint(0.01, 0.23);

                // A small circle at the centre of the outline, radius 0.05 before scaling and 0.1
                // after.
                block.AddCircle(0, 0, 0.05);

                // The int 2 converts implicitly to float for Scale(float).
                block.Scale(2);

                blocks.Add("imPutOtherBoom", block);
            }

            {
                //sPutOtherOverstortRWA

                BlockDefinition block = new BlockDefinition();
                // An arc of radius 0.1 from 45 to 180 degrees, centred at the origin. The Scale(1)
                // below leaves it and the lines unchanged.
                block.AddArc(0, 0, 45, 180, 0.1, false);
                // sin, cos and add only place the small triangle drawn below. add is half its
                // width and half its height.
                double sin = 0.120741;
                double cos = 0.020740999999999996;
                double add = 0.02;

                // One stroke runs from (0.070741, 0.070741) to (sin, cos). The next three lines
                // chain into a closed triangle with corners (sin + add, cos + add), (sin + add,
                // cos - add) and (sin - add, cos - add).
                block.AddLine(0.070741, 0.070741, sin, cos);
                block.AddLine(sin + add, cos + add, sin + add, cos - add);
                block.AddLine(sin + add, cos - add, sin - add, cos - add);
                block.AddLine(sin - add, cos - add, sin + add, cos + add);
                block.Scale(1);
                blocks.Add("sPutOtherOverstortRWA", block);
            }

            {
                //sPutOtherPompput
                BlockDefinition block = new BlockDefinition();
                // Three points on the unit circle at 0, 120 and 240 degrees, forming an
                // equilateral triangle. With polylineClosed left true, the last vertex is flagged
                // to join the first.
                block.AddPolyLinePoint(1, 0);
                block.AddPolyLinePoint(-0.5, Math.Sqrt(3) / 2);
                block.AddPolyLinePoint(-0.5, -Math.Sqrt(3) / 2);

                // After the 0.225 scale, each vertex lies 0.225 from the origin.
                block.Scale(0.225f);

                blocks.Add("sPutOtherPompput", block);
            }

            {
                // A single vertical segment from (0, 1) to (0, -1), which is 0.315 long after
                // scaling.
                BlockDefinition block = new BlockDefinition();
                block.AddPolyLinePoint(0, 1);
                block.AddPolyLinePoint(0, -1);
                block.Scale(0.1575f);
                // The same object is stored under three keys, so changing the block through one
                // key changes it for all three.
                blocks.Add("sPutOtherTerugslagklepRWA", block);
                blocks.Add("sPutOtherTerugslagklepDWA", block);
                blocks.Add("sPutOtherTerugslagklepGemengd", block);
            }

            {
                BlockDefinition block = new BlockDefinition();
                // Set false here, and this is the only block in Setup that does so. The 21-point
                // chain, which dips to y = -1.47 at x = 0 and rises to 2.35 at both ends, is
                // flagged open.
                block.polylineClosed = false;
                block.AddPolyLinePoint(2.25, 2.35);
                block.AddPolyLinePoint(2.025, 2.3);
                block.AddPolyLinePoint(1.8, 2.2);
                block.AddPolyLinePoint(1.575, 2.05);
                block.AddPolyLinePoint(1.44, 1.55);
                block.AddPolyLinePoint(1.485, 0.65);
                block.AddPolyLinePoint(1.26, -0.25);
                block.AddPolyLinePoint(0.99, -0.95);
                block.AddPolyLinePoint(0.72, -1.25);
                block.AddPolyLinePoint(0.36, -1.4);
                block.AddPolyLinePoint(0, -1.47);
                block.AddPolyLinePoint(-0.36, -1.4);
                block.AddPolyLinePoint(-0.72, -1.25);
                block.AddPolyLinePoint(-0.99, -0.95);
                block.AddPolyLinePoint(-1.26, -0.25);
                block.AddPolyLinePoint(-1.485, 0.65);
                block.AddPolyLinePoint(-1.44, 1.55);
                block.AddPolyLinePoint(-1.575, 2.05);
                block.AddPolyLinePoint(-1.8, 2.2);
                block.AddPolyLinePoint(-2.025, 2.3);
                block.AddPolyLinePoint(-2.25, 2.35);

                // Move comes before Scale, so the -0.5 shift becomes -0.025, and x spans -0.1125
                // to 0.1125 after the 0.05 scale.
                block.Move(default, -0.5f);

                block.Scale(0.05f);

                // Like the previous block, one object is shared by three keys.
                blocks.Add("sPutOtherSifonRWA", block);
                blocks.Add("sPutOtherSifonDWA", block);
                blocks.Add("sPutOtherSifonGemengd", block);
            }

            {
                // imPutOtherHergebruik

                BlockDefinition block = new BlockDefinition();
                // Three triangle corners: one point 1.5 along x and two at ±√3/2 on y. Each is
                // passed through RotateByDegrees(200) before it is used.
                Vec2f p1 = new Vec2f(1.5f, 0f);
                Vec2f p2 = new Vec2f(0f, (float)(Math.Sqrt(3) / 2));
                Vec2f p3 = new Vec2f(0f, -(float)(Math.Sqrt(3) / 2));

                p1 = p1.RotateByDegrees(200);
                p2 = p2.RotateByDegrees(200);
                p3 = p3.RotateByDegrees(200);

                block.AddPolyLinePoint(p1.x, p1.y);
                block.AddPolyLinePoint(p2.x, p2.y);
                block.AddPolyLinePoint(p3.x, p3.y);

                // A scale of 0.2 shrinks the triangle before it is moved. The arc is added later,
                // so this scale never applies to it.
                block.Scale(0.2f);

                // The unit vector (1, 0) passed through RotateByDegrees(110). 110 is also the end
                // angle of the arc added below.
                Vec2f offset = new Vec2f(1.0f, 0).RotateByDegrees(110);

                block.Move(offset.x, offset.y);
                // Added after the first Scale and Move, so its radius of 1 and its centre at the
                // origin are untouched by them.
                block.AddArc(0, 0, 20, 110, 1);

                // These last two calls act on the triangle and the arc together: a 0.5 shift down,
                // then halving. The arc radius ends at 0.5 and the shift at 0.25.
                block.Move(0, -0.5f);
                block.Scale(0.5f);

                blocks.Add("imPutOtherHergebruik", block);
            }
        }
    }
}
