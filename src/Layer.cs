using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriZa.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.Windows.Forms.LinkLabel;

namespace ObriZa
{
    public class Layer
    {
        public string OriginalGRBData;
        public LayerType layerType;

        /// <summary>
        /// Children are serialized first and embedded as JRaw, so their JSON is inserted as is and
        /// not quoted a second time as strings.
        /// </summary>
        public string ToJSON()
        {
            List<JRaw> childList = new List<JRaw>();

            foreach (Layer j in children)
            {
                childList.Add(new JRaw(j.ToJSON()));
            }

            string itemsJson;
            using (PerfMetrics.Measure("serialize.layer.items"))
            {
                itemsJson = items.ToJSON();
            }

            var obj = new
            {
                items = (new JRaw(itemsJson)),
                children = childList,
                visible = visible,
                layerType = (int)layerType,
                titel = titel, 
                OriginalGRBData = OriginalGRBData,
            };

            using (PerfMetrics.Measure("serialize.layer.outer"))
            {
                return JsonConvert.SerializeObject(obj);
            }
        }

        public List<Layer> children = new List<Layer>();
        public LayerItems items = new LayerItems();
        public string titel = "";
        public bool visible = true;
        public bool shouldSave = true;

        /// <summary>
        /// Expects "items", "titel" and "children" to be present; a missing one throws. layerType
        /// defaults to 0, and visible defaults to false when absent.
        /// </summary>
        public Layer(string JSON, PlanView p)
        {
            JObject o = JObject.Parse(JSON);

            items = new LayerItems(o["items"].ToString(), p);
            titel = o["titel"].ToString();
            layerType = (LayerType)DataHelpers.GetInt(o, "layerType", 0);
            visible = DataHelpers.GetBool(o, "visible", false);
            OriginalGRBData = DataHelpers.GetStringNullable(o, "OriginalGRBData", null);

            // Child layers are read recursively with the same PlanView, matching how ToJSON nests
            // them.
            foreach (var jv in (JArray)o["children"])
            {
                children.Add(new Layer(jv.ToString(), p));
            }
        }

        public Layer()
        { }

        public Layer(string T, LayerType L)
        {
            this.titel = T;
            this.layerType = L;
        }

        /// <summary>
        /// Returns (highlighted, visible); visibleCount is never incremented here, so the second
        /// value is always 0. Returns (0, 0) at once when the layer is hidden, and then no hover
        /// state is touched.
        /// </summary>
        public (int highlightCount, int visibleCount) DrawAll(PlanView p, bool isCurrent, bool highQuality)
        {
            if (!visible) return (0, 0);

            items.SetWandConnections();

            int highlightCount = 0;
            int visibleCount = 0;

            // Draw order: polygons first (int.MinValue), dots last (int.MaxValue), and every other
            // object by its renderOrder. OrderBy is a stable sort, so objects with equal keys keep
            // the order GetAllObjects gave them.
            var orderedObjects = items.GetAllObjects()
                .Cast<RenderObj>()
                .ToList()
                .OrderBy(o => o is DotObject ? int.MaxValue
                    : (o is PolygonObject ? int.MinValue : o.renderOrder))
                .ToList();
            int order = 0;

            // Hover testing runs in parallel but drawing does not. The counter is therefore bumped
            // with Interlocked, and the Draw loop below only starts once every highlighted flag is
            // set.
            System.Threading.Tasks.Parallel.ForEach(orderedObjects, obj =>
            {
                // Each object's highlight is first cleared and is only set again when the select
                // tool is active on the current layer and the view is an editor. Otherwise a
                // highlight from an earlier frame would stay.
                if (obj is PolygonObject) { var o = obj as PolygonObject; o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
                if (obj is LineObject)    { var o = obj as LineObject;    o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
                if (obj is DotObject)     { var o = obj as DotObject;     o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
                if (obj is TekstObject)   { var o = (TekstObject)obj;     o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
                if (obj is ImageObject)   { var o = (ImageObject)obj;     o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
                if (obj is AfdrukObject)  { var o = (AfdrukObject)obj;    o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
                if (obj is CurveObject)   { var o = (CurveObject)obj;     o.highlighted = false; if (p.curTool == PlanTool.select && isCurrent) { o.highlighted = o.IsHover(p, p.cursorWorld) && p.isEditor; if (o.highlighted == true) Interlocked.Increment(ref highlightCount); } }
            });

            foreach (IPrimitive obj in orderedObjects)
            {
                order++;
                obj.Draw(p, highQuality);
            }
            // currentOrder ends up as the number of objects drawn in this pass.
            items.currentOrder = order;
            return (highlightCount, visibleCount);
        }

        public bool IsSelectionEmpty()
        {
            foreach (TekstObject o in items.tekstobjs) { if (o.selected) return false; }
            foreach (DotObject o in items.dotobjs) { if (o.selected) return false; }
            foreach (LineObject o in items.lineobjs) { if (o.GetSelected()) return false; }
            foreach (PolygonObject o in items.polygonobjs) { if (o.GetSelected()) return false; }
            foreach (ImageObject o in items.imageobjs) { if (o.selected) return false; }
            foreach (AfdrukObject o in items.afdrukobjs) { if (o.selected) return false; }
            foreach (CurveObject o in items.curveobjs) { if (o.GetSelected()) return false; }
            return true;
        }

        public void DeSelectAll()
        {
            items.DeSelectAll();
        }

        /// <summary>
        /// Only the first hit is selected, tested in the fixed order dots, lines, text, polygons,
        /// images, print frames, curves. When objects overlap, that order decides which one wins.
        /// </summary>
        public void ClickSelect(PlanView p, bool additive)
        {
            if (!additive) DeSelectAll();
            //first dot

            foreach (DotObject o in items.dotobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.selected = true;
                    return;
                }
            }

            foreach (LineObject o in items.lineobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.SetSelected(true);
                    return;
                }
            }

            foreach (TekstObject o in items.tekstobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.selected = true;
                    return;
                }
            }
            foreach (PolygonObject o in items.polygonobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.SetSelected(true);
                    return;
                }
            }

            foreach (ImageObject o in items.imageobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.selected = true;
                    return;
                }
            }
            foreach (AfdrukObject o in items.afdrukobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.selected = true;
                    return;
                }
            }
            foreach (CurveObject o in items.curveobjs)
            {
                if (o.IsHover(p, p.cursorWorld))
                {
                    o.SetSelected(true);
                    return;
                }
            }
        }

        public void DragSelect(PlanView p, (Vec2f tl, Vec2f br) minmax, bool additive)
        {

            // A drag shorter than 10 screen units (world length times scale) is handled as a
            // click, so a small jitter while clicking does not turn into an empty box select.
            if (((minmax.br - minmax.tl) * p.scale).GetLengthF() < 10)
            {
                ClickSelect(p, additive);
                return;
            }

            // The drag box is built as a four-corner polygon so it can be tested against the
            // bounding rects of text, images, print frames and curves.
            BoundingRect boundingRect = new BoundingRect();
            boundingRect.Points.Add(new Vec2f(minmax.tl.x, minmax.tl.y));
            boundingRect.Points.Add(new Vec2f(minmax.br.x, minmax.tl.y));
            boundingRect.Points.Add(new Vec2f(minmax.br.x, minmax.br.y));
            boundingRect.Points.Add(new Vec2f(minmax.tl.x, minmax.br.y));

            if (!additive) DeSelectAll();

            foreach (TekstObject o in items.tekstobjs)
            {
                // The bounding rect is recomputed before the test because it may be out of date
                // after an edit.
                o.CalcBoundingRect();
                if (BoundingRect.IsIntersecting(boundingRect, o.boundingRect)) o.selected = true;
            }

            foreach (DotObject o in items.dotobjs)
            {
                // Dots are points, so they are tested against the raw corner pair and not the
                // polygon.
                if (BoundingRect.IsIntersecting(minmax, o.pos)) o.selected = true;
            }

            foreach (ImageObject o in items.imageobjs)
            {
                o.CalcBoundingRect();
                if (BoundingRect.IsIntersecting(boundingRect, o.boundingRect)) o.selected = true;
            }
            foreach (AfdrukObject o in items.afdrukobjs)
            {
                o.CalcBoundingRect();
                if (BoundingRect.IsIntersecting(boundingRect, o.boundingRect)) o.selected = true;
            }
            foreach (CurveObject o in items.curveobjs)
            {
                o.CalcBoundingRect();
                if (BoundingRect.IsIntersecting(boundingRect, o.boundingRect)) o.SetSelected(true);
            }


        }


    }

}
