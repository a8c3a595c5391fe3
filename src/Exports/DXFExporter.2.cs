/*
 * Converts a plan's layers of dots, lines and text into a CAD drawing and writes it as a DXF or
 * DWG file. ExportTo picks one or two states, and ExportSingleState builds a fresh document for
 * each state: it sets up standard styles and blocks, adds the background layer and then the
 * requested state layers, and adds two sheets per address. AddLayer sends each object to
 * AddDotObject, AddLineObject or AddTextObject. Those turn it into lines, circles, text and block
 * inserts through the shared drawing helpers. Every helper maps plan coordinates to CAD
 * coordinates the same way: it multiplies by 0.01 and negates Y.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;
using ObriZa.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Color = ACadSharp.Color;
using Layout = ACadSharp.Objects.Layout;
using SKColor = SkiaSharp.SKColor;

namespace ObriZa.Exports
{
    public class DXFExporter
    {
        private Entities.Plan plan;
        private PlanView planView;
        private List<Entities.Address>? addresses;
        /// <summary>
        /// Maps a block name to the length one instance covers along a line, for DrawLineWithBlock.
        /// It is cleared and refilled at the start of each ExportSingleState, so it only holds
        /// entries for blocks the current document defines.
        /// </summary>
        private Dictionary<string, float> blockHeights = new Dictionary<string, float>();

        public DXFExporter(Entities.Plan p, List<Address> a, PlanView pv)
        {
            plan = p;
            addresses = a;
            planView = pv;
        }
        /// <summary>
        /// Any width above 2 gets the 0.30 mm weight, and anything else gets W0. For example, 3
        /// gives W30 and exactly 2 gives W0.
        /// </summary>
        private LineweightType GetLineWeightType(float d)
        {
            if (d > 2)
                return LineweightType.W30;
            else
                return LineweightType.W0;
        }
        private Color SKColorToAcadColor(SKColor input)
        {
            return new Color(input.Red, input.Green, input.Blue);
        }
        private void DrawLine(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, Vec2f start, Vec2f end, Color lineColor, ACadSharp.Tables.LineType? lineType = null, LineweightType lwt = LineweightType.ByLayer)
        {
            // Plan coordinates grow downward and are in hundredths of a CAD unit, so each point is
            // scaled by 0.01 and Y is negated. For example, (250, 120) becomes (2.5, -1.2).
            Line line = new Line(new XYZ(start.x * 0.01f, -start.y * 0.01f, 0), new XYZ(end.x * 0.01f, -end.y * 0.01f, 0));
            line.Layer = cadLayer;
            line.Color = lineColor;
            if (lineType != null)
                line.LineType = lineType;
            line.LineWeight = lwt;

            doc.ModelSpace.Entities.Add(line);
        }
        private void DrawSquare(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, Vec2f center, float size, Color lineColor, ACadSharp.Tables.LineType? lineType = null, LineweightType lwt = LineweightType.ByLayer, float rot = 0f)
        {
            // The four corners sit at plus or minus size/2 around the origin and are rotated by
            // rot through RotateByDegrees before being moved to center. The four DrawLine calls
            // then join p1-p2, p4-p3, p1-p4 and p2-p3, which are the sides and not the diagonals.
            Vec2f p1 = new Vec2f(-size, -size) * 0.5f;
            Vec2f p2 = new Vec2f(size, -size) * 0.5f;
            Vec2f p3 = new Vec2f(size, size) * 0.5f;
            Vec2f p4 = new Vec2f(-size, size) * 0.5f;
            Vec2f realP1 = center + p1.RotateByDegrees(rot);
            Vec2f realP2 = center + p2.RotateByDegrees(rot);
            Vec2f realP3 = center + p3.RotateByDegrees(rot);
            Vec2f realP4 = center + p4.RotateByDegrees(rot);
            DrawLine(ref doc, ref cadLayer, realP1, realP2, lineColor, lineType, lwt);
            DrawLine(ref doc, ref cadLayer, realP4, realP3, lineColor, lineType, lwt);
            DrawLine(ref doc, ref cadLayer, realP1, realP4, lineColor, lineType, lwt);
            DrawLine(ref doc, ref cadLayer, realP2, realP3, lineColor, lineType, lwt);
        }
        private void DrawCircle(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, Vec2f center, float radius, Color lineColor, ACadSharp.Tables.LineType? lineType = null, LineweightType lwt = LineweightType.ByLayer)
        {
            // A zero or negative radius adds nothing to the document.
            if (radius <= 0)
                return;

            Circle circle = new();
            circle.Center = new XYZ(center.x * 0.01f, -center.y * 0.01f, 0);
            circle.Radius = radius * 0.01f;
            if (lineType != null)
                circle.LineType = lineType;
            circle.Layer = cadLayer;
            circle.LineWeight = lwt;
            circle.Color = lineColor;
            doc.ModelSpace.Entities.Add(circle);
        }

        private void DrawLineWithBlock(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, Vec2f start, Vec2f end, string blockName, Color col)
        {
            // A zero-length line would give a direction that cannot be normalized, so it draws
            // nothing.
            if (end == start)
                return;
            // The Dictionary indexer throws KeyNotFoundException when blockName was not registered
            // by MakeStandardBlocks for this document.
            float boxHeight = blockHeights[blockName];
            Vec2f dir = (end - start).Normalized();
            double distanceToTravel = (end - start).GetLengthD();
            double dist = 0.0;
            // Y is flipped to match the CAD axis, and a quarter turn is added so the block's own Y
            // axis runs along the line. This is why the stretch factor is applied to YScale.
            float rot = dir.FlippedY().GetAngle() + 1.570796f;
            Vec2f pos = start;
            // The line is filled with repeated block instances, each one boxHeight long, starting
            // from start. Once less than 1.5 block heights remain, the instance is stretched or
            // shrunk to the remaining length instead of leaving a short gap. For example, with
            // boxHeight 10 and length 23, the second step has 13 left, so its Y scale is 1.3. The
            // loop stops after that step, because the stretched instance covers the rest.
            while (distanceToTravel > 0)
            {
                float heightMultiplier = 1;
                if (distanceToTravel < (boxHeight * 1.5f))
                {
                    heightMultiplier = (float)(distanceToTravel / boxHeight);
                    distanceToTravel = 0;
                }
                pos = start + dir * (float)(boxHeight * dist);
                DrawBlockInstance(ref doc, blockName, ref cadLayer, pos, col, new Vec2f(1, heightMultiplier), rot);
                dist++;
                distanceToTravel -= boxHeight;
            }
        }

        private void DrawBlockDefinition(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, BlockDefinition def, Vec2f pos, Color col)
        {
            // Each tuple is (x1, y1, x2, y2) in plan units, shifted by pos and drawn with the
            // default line type and weight.
            foreach (var line in def.lines)
                DrawLine(ref doc, ref cadLayer, new Vec2f(line.Item1 + pos.x, line.Item2 + pos.y), new Vec2f(line.Item3 + pos.x, line.Item4 + pos.y), col);
        }

        private void AddLineObject(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, LineObject obj)
        {
            // Only the first two endpoints are used. The segment runs from endpoints[0] to
            // endpoints[1].
            Vec2f start = obj.endpoints[0].pos;
            Vec2f end = obj.endpoints[1].pos;

            //DRAW LEIDING
            Vec2f diff = end - start;
            float totalLength = diff.GetLengthF();
            diff = diff.Normalized();
            // An empty or null option name keeps LeidingDefaultSettings.empty, so its color, width
            // and name are what the pipe branch and arrow sizing read.
            LeidingDefaultSettings option = LeidingDefaultSettings.empty;
            if (obj.option != null && obj.option != "")
                option = LeidingDefaultSettings.GetOptionByName(obj.option);

            List<(float, float)> intersectionlengths = new List<(float, float)>();

            Color allLinesThroughoutDoc = SKColorToAcadColor(obj.LineColor);

            ACadSharp.Tables.LineType? linetype = null;
            LineweightType lwt = LineweightType.Default;
            // Walls, pipes and plain lines without a right arrow are drawn here. A plain line with
            // arrowR is drawn only by the arrow section below.
            if (obj.lineType == LineType.wall || obj.lineType == LineType.leiding || (obj.lineType == LineType.line && !obj.arrowR))
            {
                //Draw LINE
                if (obj.lineType == LineType.leiding)
                {
                    allLinesThroughoutDoc = SKColorToAcadColor(option.lineColor);
                    lwt = GetLineWeightType(option.LineWidth);
                    // These checks run in order, and each can overwrite the previous one. An
                    // option containing both "RWA" and "gemengd" ends up with color 30 and the
                    // GEMENGDE LEIDING type. The line types are looked up by name in the
                    // document's table.
                    if (obj.option.Contains("RWA"))
                    {
                        allLinesThroughoutDoc = new ACadSharp.Color(152);
                        linetype = doc.LineTypes["RWA LEIDING"];
                    }
                    if (obj.option.Contains("DWA"))
                    {
                        allLinesThroughoutDoc = new ACadSharp.Color(10);
                        linetype = doc.LineTypes["DWA LEIDING"];
                    }
                    if (obj.option.Contains("gemengd"))
                    {
                        allLinesThroughoutDoc = new ACadSharp.Color(30);
                        linetype = doc.LineTypes["GEMENGDE LEIDING"];
                    }
                }
                // Each jump is drawn as a half-circle bump in the line where another line crosses
                // it. Every segment is chained from prevPos, so the straight parts between bumps
                // come from the same loop.
                if (obj.jumps.Count > 0 && !obj.onderbroken)
                {
                    intersectionlengths = obj.GetJumpIntersectionPcts(false);
                    // This guards the division below against a zero-length line.
                    if (totalLength == 0)
                        totalLength = 1;
                    Vec2f prevPos = start;
                    foreach (var pct in intersectionlengths)
                    {
                        // Item2 is a radius in plan units, and dividing it by the length turns it
                        // into a fraction of the line. For example, with length 200 and Item2 10,
                        // the fraction is 0.05.
                        float diameter = pct.Item2 / totalLength;
                        float halfDiameter = pct.Item2;
                        float middle = pct.Item1;
                        //clamp
                        if (pct.Item1 < 0)
                            break;

                        if (pct.Item1 > 1)
                            break;

                        // The centre is clamped to [fraction, 1 - fraction] so the bump stays on
                        // the line. With a fraction of 0.05, a middle of 0.02 becomes 0.05, and
                        // the bump then spans 0..0.1 of the line, which is plan distance 0..20.
                        if (middle < diameter)
                            middle = diameter;
                        else if (middle > 1 - diameter)
                            middle = 1 - diameter;
                        float downside = middle - diameter;
                        float upside = middle + diameter;
                        Vec2f plot1 = start + diff * downside * totalLength;
                        Vec2f plotMiddle = start + diff * middle * totalLength;
                        Vec2f plot3 = start + diff * upside * totalLength;
                        // The two angles point from the bump centre back toward plot1 and forward
                        // toward plot3, so they differ by pi. Adding 2pi when needed keeps the
                        // sweep increasing, and the sweep is always half a turn.
                        float startAngle = (float)Math.Atan2(plot1.y - plotMiddle.y, plot1.x - plotMiddle.x);
                        float endAngle = (float)Math.Atan2(plot3.y - plotMiddle.y, plot3.x - plotMiddle.x);
                        if (endAngle <= startAngle)
                            endAngle += 2 * (float)Math.PI;

                        // The half turn is split into 6 steps, which gives 7 points. The first
                        // segment in each bump joins the previous point to the arc start.
                        float angleDifference = (endAngle - startAngle) / 6;
                        for (int i = 0; i <= 6; i++)
                        {
                            float currentAngle = startAngle + i * angleDifference;
                            float x = plotMiddle.x + halfDiameter * (float)Math.Cos(currentAngle);
                            float y = plotMiddle.y + halfDiameter * (float)Math.Sin(currentAngle);
                            DrawLine(ref doc, ref cadLayer, prevPos, new Vec2f(x, y), allLinesThroughoutDoc, linetype, lwt);
                            if (i == 5)
                            {
                                DrawLine(ref doc, ref cadLayer, prevPos, new Vec2f(x, y), allLinesThroughoutDoc, linetype, lwt);
                            }

                            prevPos = new Vec2f(x, y);
                        }
                    }

                    Vec2f toPlot = end;
                    // This closes the path from the last arc point, or from start if no jump was
                    // drawn, to the line's end.
                    DrawLine(ref doc, ref cadLayer, prevPos, toPlot, allLinesThroughoutDoc, linetype, lwt);
                    
                }
                else if(!obj.onderbroken)
                    DrawLine(ref doc, ref cadLayer, start, end, allLinesThroughoutDoc, linetype, lwt);
            }

            //Draw Arrow
            if (obj.arrowL || obj.arrowR)
            {
                // An arrow line gets the same substring colors as pipes, but it keeps the line
                // type and weight set above. For a non-pipe line, those are null and Default.
                if (obj.option.Contains("RWA"))
                    allLinesThroughoutDoc = new ACadSharp.Color(152);
                if (obj.option.Contains("DWA"))
                    allLinesThroughoutDoc = new ACadSharp.Color(10);
                if (obj.option.Contains("gemengd"))
                    allLinesThroughoutDoc = new ACadSharp.Color(30);

                // The line under the arrow is drawn here whether or not the branch above also drew
                // it.
                DrawLine(ref doc, ref cadLayer, start, end, allLinesThroughoutDoc, linetype, lwt);
                // Arrows for "OT_" options are drawn at full size, and all others at 0.8 scale.
                float sizemul2 = option.name.Contains("OT_") ? 1f : 0.8f;
                if (obj.arrowR)
                {
                    // The angle of the vector from the second endpoint back to the first is
                    // negated and turned by pi, which aims the arrow block along the line at its
                    // second endpoint. Only arrowR places the arrow block.
                    float tmpRot = (obj.endpoints[0].pos - obj.endpoints[1].pos).GetAngle();
                    tmpRot = -tmpRot + (float)Math.PI;
                    DrawBlockInstance(ref doc, "arrow", ref cadLayer, obj.endpoints[1].pos, allLinesThroughoutDoc, new Vec2f(sizemul2, sizemul2), tmpRot);
                }
            }

            //Draw Afvoergeul
            if (obj.lineType == LineType.afvoergeul)
            {
                // A drainage gutter is drawn as a chain of AFVOERGEUL block instances in color
                // 152. DrawLineWithBlock fits the last one to the remaining length.
                DrawLineWithBlock(ref doc, ref cadLayer, start, end, "AFVOERGEUL", new ACadSharp.Color(152));
            }
        }
        private void AddDotObject(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, DotObject obj)
        {
            // A blank option keeps ObjectSettings.empty. Its line color still feeds useColor, and
            // its size feeds the decommission cross.
            ObjectSettings option = ObjectSettings.empty;
            if (obj.option != "")
                option = ObjectSettings.GetPutOptionByName(obj.option);

            string innertext = obj.GetInnerText();
            SKColor useColor = option.lineColor;
            Color allLinesThroughoutDoc = SKColorToAcadColor(useColor);
            // Same substring overrides as for lines, applied in order, so the last match wins.
            // These checks are case-sensitive.
            if (obj.option.Contains("RWA"))
                allLinesThroughoutDoc = new ACadSharp.Color(152);
            if (obj.option.Contains("DWA"))
                allLinesThroughoutDoc = new ACadSharp.Color(10);
            if (obj.option.Contains("gemengd"))
                allLinesThroughoutDoc = new ACadSharp.Color(30);

            // Named options get a symbol chosen by substring, and the first matching branch wins.
            // Blank, "BT" and "OT" options fall to the generic shape in the else branch.
            if (obj.option != "" && obj.option != "BT" && obj.option != "OT")
            {
                // The setting size is doubled here. The square branches use it as the side length,
                // and the round branches halve it again as the radius. For example, a setting size
                // of 20 gives side 40 or radius 20, which is 0.2 CAD units after scaling.
                double size = option.size * 2;
                float lineWidth = option.LineWidth;
                // The drain circle uses the doubled size directly as its radius, so it is twice as
                // wide as a round pit.
                if (obj.option.Contains("_afvoer"))
                {
                    Circle c = new Circle();
                    c.Center = new XYZ(obj.pos.x * 0.01f, -obj.pos.y * 0.01f, 0);
                    c.Radius = size * 0.01f;
                    c.LineWeight = GetLineWeightType(lineWidth);
                    c.Layer = cadLayer;
                    c.Color = allLinesThroughoutDoc;
                    doc.ModelSpace.Entities.Add(c);
                }
                else if (obj.option.Contains("sPutOtherOverstort") || obj.option.Contains("sPutOtherSifon") || obj.option.Contains("sPutOtherTerugslagklep"))
                {
                    DrawSquare(ref doc, ref cadLayer, obj.pos, (float)size, allLinesThroughoutDoc, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(lineWidth), obj.angle);
                    // The block name is the option with its state prefix removed. The block is
                    // inserted only when BlockDefinitions has that name, at double scale, with the
                    // angle turned from degrees to radians and negated for the flipped Y axis.
                    string ObjName = obj.option.Replace("BT_", "").Replace("OT_", "");
                    if (BlockDefinitions.blocks.ContainsKey(ObjName))
                        DrawBlockInstance(ref doc, ObjName, ref cadLayer, obj.pos, allLinesThroughoutDoc, new Vec2f(2, 2), -obj.angle * 0.0174533f);
                }
                else if (obj.option.Contains("sPutOtherPompput"))
                {
                    DrawCircle(ref doc, ref cadLayer, obj.pos, (float)size / 2, allLinesThroughoutDoc, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(lineWidth));

           
                    string ObjName = obj.option.Replace("BT_", "").Replace("OT_", "");
                    // The pipe-type markers are also removed, and this removal is case-sensitive
                    // ("Gemengd"). No BlockDefinitions check is made here, so if the stripped name
                    // has no block record, DrawBlockInstance throws.
                    ObjName = ObjName.Replace("RWA", "").Replace("DWA", "").Replace("Gemengd", "");
                    DrawBlockInstance(ref doc, ObjName, ref cadLayer, obj.pos, allLinesThroughoutDoc, new Vec2f(2, 2), -obj.angle * 0.0174533f);
                }
                else if (obj.option.Contains("_imPut"))
                {
                    string ObjName = obj.option.Replace("BT_", "").Replace("OT_", "");
                    if (BlockDefinitions.blocks.ContainsKey(ObjName))
                    {
                        // The fixed color index 92 is used instead of the option's color.
                        Color col = new Color(92);
                        DrawBlockInstance(ref doc, ObjName, ref cadLayer, obj.pos, col, new Vec2f(1, 1), -obj.angle * 0.0174533f);
                    }
                }
                else if (obj.option.Contains("_sPut"))
                {
                    DrawSquare(ref doc, ref cadLayer, obj.pos, (float)size, allLinesThroughoutDoc, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(lineWidth), obj.angle);
				}
                else if (obj.option.Contains("_rPut"))
                {
                    DrawCircle(ref doc, ref cadLayer, obj.pos, (float)size / 2, allLinesThroughoutDoc, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(lineWidth));
                }
                else if (obj.option.Contains("_lozingspunt"))
                {
                    float multiplier = 1f;
                    // This draws an X whose arms reach half the doubled size from the centre. For
                    // example, a size of 40 gives arms from (+20,+20) to (-20,-20) and from
                    // (+20,-20) to (-20,+20).
                    float add = (float)size * 0.5f * multiplier;
			        DrawLine(ref doc, ref cadLayer, obj.pos + new Vec2f(add, add), obj.pos + new Vec2f(-add, -add), allLinesThroughoutDoc, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(lineWidth));
			        DrawLine(ref doc, ref cadLayer, obj.pos + new Vec2f(add, -add), obj.pos + new Vec2f(-add, add), allLinesThroughoutDoc, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(lineWidth));
				}

                if (obj.floor != "")
                {
                    float lineHeight = 30;
                    float sizeFloor = obj.size;
                    // The floor label goes to the left-middle anchor with an X offset of obj.size
                    // and a Y offset of obj.size + 15, which moves it up in CAD coordinates.
                    float additionalOffsetFloor = -obj.size - lineHeight * 0.5f;
                    if (obj.option.Contains("_afvoer"))
                    {
                        // For drains, the label is pushed right past the inner text. With
                        // innertext "12" and size 40, that adds 3 * 40 * 1.6 = 192.
                        sizeFloor += (innertext.Length + 1) * (float)size * 1.6f;
                    }
                    DrawDotObjText(ref doc, ref cadLayer, " " + obj.floor, obj.pos.x, obj.pos.y, (float)(30f), sizeFloor, -additionalOffsetFloor, allLinesThroughoutDoc, obj.option.Contains("OT_"), AttachmentPointType.MiddleLeft, obj.angle);
                }

                if (innertext != "")
                {
                    if (obj.option.Contains("_afvoer"))
                    {
                        DrawDotObjText(ref doc, ref cadLayer, " " + innertext, obj.pos.x, obj.pos.y, (float)(size * 3), obj.size, (float)(-size * 0.125), SKColorToAcadColor(useColor), obj.option.Contains("OT_"), AttachmentPointType.MiddleLeft, obj.angle);
                    }
                    else if (obj.option.Contains("imPutOtherFotoAanduiding"))
                    {
                        Vec2f v = new Vec2f(obj.pos.x, obj.pos.y);
                        Vec2f add = new Vec2f((float)(size * 0.5f), 0);
                        // The return value of RotateByDegrees is not assigned, so add is still
                        // (size/2, 0) when it is added to v.
                        add.RotateByDegrees(-obj.angle);
                        v += add;
                        DrawDotObjText(ref doc, ref cadLayer, " " + innertext, v.x, v.y, (float)(size * 0.3f), 0f, 0f, SKColorToAcadColor(useColor), obj.option.Contains("OT_"), AttachmentPointType.MiddleLeft, 0f);
                    }
                    else if (obj.option.Contains("imPutOtherHergebruik"))
                    {
                        Color magenta = new Color(92);
                        Vec2f v = new Vec2f(obj.pos.x, obj.pos.y);
                        Vec2f add = new Vec2f((float)(-(size * 0.5f)), (float)(-size * 0.08f));
                        add.RotateByDegrees(-obj.angle);
                        v += add;
                        DrawDotObjText(ref doc, ref cadLayer, " " + innertext, v.x, v.y, (float)(size * 0.08f), 0f, 0f, magenta, obj.option.Contains("OT_"), AttachmentPointType.MiddleLeft, 0f);
                    }
                    else
                    {
                        // The font size shrinks as the text gets longer, so it fits inside the
                        // symbol. Squares use 0.75, 0.6 or 0.4 of the size, and other shapes use
                        // 1.2 for one character and 1.0 for two or three. For example, on a square
                        // of size 40, "AB" gives 24, which becomes 9.6 after the 0.4 factor.
                        var font_size = (float)size * 0.75f;
                        if (obj.option.Contains("_sPut"))
                        {
                            if (innertext.Length == 2)
                                font_size = (float)size * 0.6f;
                            else if (innertext.Length == 3)
                                font_size = (float)size * 0.4f;
                        }
                        else
                        {
                            if (innertext.Length == 1)
                                font_size = (float)size * 1.2f;
                            else if (innertext.Length == 2)
                                font_size = (float)size * 1.0f;
                            else if (innertext.Length == 3)
                                font_size = (float)size * 1.0f;
                        }
                        bool isBold = obj.option.Contains("OT_"); //as BT lines have to be red, white-text would still be red, so make it bold for now.
                        font_size *= 0.4f;
                        DrawDotObjText(ref doc, ref cadLayer, innertext, obj.pos.x, obj.pos.y, (float)(font_size), 0, -font_size * 0.18f, allLinesThroughoutDoc, isBold, AttachmentPointType.MiddleCenter, obj.angle);
                    }
                }
            }
            else
            {
                //COLOR
                Color colObj = SKColorToAcadColor(obj.color);

                //DRAW SHAPE
                if (obj.shape == DotShape.circle)
                {
                    DrawCircle(ref doc, ref cadLayer, obj.pos, (float)obj.size / 2, colObj, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(0));
                }
                else
                {
                    float halfSize = (float)obj.size * 0.5f;
                    // halfSize is passed as DrawSquare's side length, so the square's side is half
                    // of obj.size.
                    DrawSquare(ref doc, ref cadLayer, obj.pos, halfSize, colObj, ACadSharp.Tables.LineType.Continuous, GetLineWeightType(0));
                }

                //DRAW LABEL ON CONTENT
                if (innertext != "")
                {
                    // The label is drawn at a fixed height of 44 in useColor. For a blank option,
                    // useColor is the empty setting's line color.
                    DrawDotObjText(ref doc, ref cadLayer, " " + innertext, obj.pos.x, obj.pos.y, (float)(44f), 0f, 0f, SKColorToAcadColor(useColor), obj.option.Contains("OT_"), AttachmentPointType.MiddleLeft);
                }
            }

            if (obj.isDecommissioned)
            {
                // The cross uses the undoubled setting size. For a square pit with size 20, the
                // arm is 10 * 1.5 * 1.5 = 22.5 plan units, and for other symbols it is 10 * 2.25 *
                // 1.5 = 33.75.
                float sizeO = option.size;
                float mult2 = 2.25f;
                if (obj.option.Contains("_sPut"))
                    mult2 = 1.5f;
                float add = (float)(sizeO * 0.5f) * mult2 * 1.5f;
                LineweightType lwtO = LineweightType.W30;
                DrawLine(ref doc, ref cadLayer, obj.pos + new Vec2f(add, add), obj.pos + new Vec2f(-add, -add), SKColorToAcadColor(useColor), ACadSharp.Tables.LineType.Continuous, lwtO);
                DrawLine(ref doc, ref cadLayer, obj.pos + new Vec2f(add, -add), obj.pos + new Vec2f(-add, add), SKColorToAcadColor(useColor), ACadSharp.Tables.LineType.Continuous, lwtO);
            }
        }

        private void DrawDotObjText(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, string text, float x, float y, float size, float offsetX, float offsetY, Color color, bool isBold = false, AttachmentPointType alignment = AttachmentPointType.MiddleLeft, float rot = 0f)
        {
            MText te = new MText();
            te.Layer = cadLayer;
            te.Color = color;
            te.Value = text;
            // Offsets are in plan units and are added after the Y flip, so a positive offsetY
            // moves the text up in the drawing. The extra 0.2 * size nudges the text up by a fifth
            // of its height.
            Vec2f addTo = new Vec2f(offsetX, (size * 0.2f) + offsetY) * 0.01f;
            te.InsertPoint = new XYZ(x * 0.01f + addTo.x, -y * 0.01f + addTo.y, 0);
            te.Height = size * 0.01f;
            // The style is looked up by name in the document's text style table. The Standard1
            // styles must already be in that table.
            te.Style = doc.TextStyles[isBold ? "Standard1Bold" : "Standard1"];
            te.AttachmentPoint = alignment;
            // The rotation arrives in degrees in plan orientation, so it is negated and converted
            // to radians for the CAD axis.
            te.Rotation = -rot * Math.PI / 180;
            doc.ModelSpace.Entities.Add(te);
        }

        private void AddTextObject(ref CadDocument doc, ref ACadSharp.Tables.Layer cadLayer, TekstObject obj)
        {
            MText te = new MText();
            te.Layer = cadLayer;
            te.Color = SKColorToAcadColor(obj.TextColor);
            te.Value = obj.text;
            // Plan newlines become the MText paragraph code \P, so multi-line text keeps its line
            // breaks.
            te.Value = te.Value.Replace("\n", "\\P");
            te.InsertPoint = new XYZ(obj.pos.x * 0.01f, -obj.pos.y * 0.01f, 0);
            te.Height = obj.fontSize * 0.01f;
            te.Style = doc.TextStyles["Standard1"];
            te.AttachmentPoint = AttachmentPointType.TopLeft;
            doc.ModelSpace.Entities.Add(te);
        }
        /// <summary>
        /// Inserts a reference to a block already in the document, with rot in radians. It throws a
        /// plain Exception when no block record has that name. The insert is added to doc.Entities,
        /// and the other helpers add their entities to ModelSpace.Entities.
        /// </summary>
        public static void DrawBlockInstance(ref CadDocument doc, string blockName, ref ACadSharp.Tables.Layer layer, Vec2f pos, Color col, Vec2f? scale = null, float rot = 0)
        {
            // Find the block definition
            var blockDefinition = doc.BlockRecords.FirstOrDefault(br => br.Name == blockName);
            if (blockDefinition == null)
            {
                throw new Exception($"Block {blockName} not found.");
            }

            // Calculate actual position
            var pos2 = new XYZ(pos.x * 0.01f, -pos.y * 0.01f, 0);

            // Create an Insert (block reference)
            var blockReference = new Insert(blockDefinition);
            blockReference.InsertPoint = pos2;
            blockReference.Layer = layer;
            blockReference.Color = col;

            // scale/rotation
            if (scale != null)
            {
                // Without a scale, the insert keeps its default scale factors.
                blockReference.XScale = scale.x;
                blockReference.YScale = scale.y;
            }
            blockReference.Rotation = rot;
            doc.Entities.Add(blockReference);
        }

        private void AddLayer(ref CadDocument doc, Layer layer)
        {
            // Each plan layer becomes one CAD layer with the same title and color index 6. Its
            // dots, then lines, then texts are added in that order.
            var cadLayer = new ACadSharp.Tables.Layer(layer.titel);
            cadLayer.Color = new Color(6);
            doc.Layers.Add(cadLayer);
            foreach (DotObject obj in layer.items.dotobjs)
                AddDotObject(ref doc, ref cadLayer, obj);
            foreach (LineObject obj in layer.items.lineobjs)
                AddLineObject(ref doc, ref cadLayer, obj);
            foreach (TekstObject obj in layer.items.tekstobjs)
                AddTextObject(ref doc, ref cadLayer, obj);
        }

        public void AddSheet(ref CadDocument doc, string sheetName)
        {
            // This layer object only tags the viewport. It is not added to doc.Layers here.
            ACadSharp.Tables.Layer tmp = new ACadSharp.Tables.Layer("*Paperspace");
            Layout layout = new Layout(sheetName);
            doc.Layouts.Add(layout);
            
            // Each sheet gets one fixed 5 by 5 viewport centred at (2, 6) on paper, showing 50
            // drawing units of height around the model origin.
            Viewport viewport = new Viewport()
            {
                Center = new XYZ(2, 6, 0),
                Width = 5,
                Height = 5,
                ViewCenter = new XY(0, 0),
                ViewHeight = 50,
            };
            viewport.Layer = tmp;
            layout.AssociatedBlock.Entities.Add(viewport);
        }

        public void AddSheetForAddress(ref CadDocument doc, Entities.Address a)
        {
            // Sheet names are street, number and the state suffix. Because the base already ends
            // with "_", street "A" and number "1" give "A_1__BT" and "A_1__OT".
            string sheetName = a.Street + "_" + a.Number + "_";
            AddSheet(ref doc, sheetName + "_BT");
            AddSheet(ref doc, sheetName + "_OT");
        }

        public void ExportTo(string path, string BTOT = "BTOT")
        {
            string extension = System.IO.Path.GetExtension(path);
            
            // "BTOT2" writes two separate files by inserting the state before the extension. For
            // example, C:\out\plan.dxf becomes C:\out\plan_BT.dxf and C:\out\plan_OT.dxf. Any
            // other value is passed on as the state string.
            if (BTOT == "BTOT2")
            {
                string pathName = System.IO.Path.GetDirectoryName(path) + "\\" + System.IO.Path.GetFileNameWithoutExtension(path);
                ExportSingleState(pathName + "_BT" + extension, "BT", extension);
                ExportSingleState(pathName + "_OT" + extension, "OT", extension);
                MessageBox.Show("Export voltooid. 2 bestanden aangemaakt.");
                return;
            }
            ExportSingleState(path, BTOT, extension);
            MessageBox.Show("Export voltooid.");
        }

        private void ExportSingleState(string path, string state, string extension)
        {
			CadDocument doc = new CadDocument();
			// Each state gets its own document. The block heights are cleared and refilled from
			// the new document's standard blocks before any layer is drawn, because
			// DrawLineWithBlock reads them.
			blockHeights.Clear();
			// Standards are created first, because the drawing helpers look up line types, text
			// styles and blocks by name and fail if they are missing.
			DXFExporterStandards.MakeStandards(ref doc);
			DXFExporterStandards.MakeStandardBlocks(ref doc, ref blockHeights);

			// The background layer is added for every state when it exists.
			Layer? buildingLayer = planView.FindLayer(PlanView.backgroundStr, LayerType.background);
			if (buildingLayer != null)
				AddLayer(ref doc, buildingLayer);

			// The state is matched by substring, so "BTOT" adds both the existing and the designed
			// layers, while "BT" or "OT" adds only one.
			if (state.Contains("BT"))
			{
				Layer? layerBT = planView.FindLayer(PlanView.bestaandeToestandStr, LayerType.floor);
				if (layerBT != null)
					AddLayer(ref doc, layerBT);
			}

			if (state.Contains("OT"))
			{
				Layer? layerOT = planView.FindLayer(PlanView.ontworpenToestandStr, LayerType.floor);
				if (layerOT != null)
					AddLayer(ref doc, layerOT);
			}

			foreach (Address a in addresses)
				AddSheetForAddress(ref doc, a);

			// The format is chosen from the extension, case-insensitively. Only ".dxf" gives a DXF
			// file, and every other extension is written as DWG.
			if (extension.ToLower() == ".dxf")
			{
				using (var writer = new DxfWriter(path, doc, true))
				{
					writer.Write();
				}
			}
			else
			{
				using (var writer = new DwgWriter(path, doc))
				{
					writer.Write();
				}
			}
		}
	}
}
