/*
 * Holds the contents of one layer as seven lists, one for each kind of object (text, dots, lines,
 * polygons, images, prints, curves). Objects come in through AddObject, which assigns render order
 * and skips duplicates, through AddItems, or through the JSON constructor. ToJSON writes them back
 * out, numbering each object's tempID with its list index so that lines can point to dots,
 * polygons to lines and jumps to lines. The constructor therefore rebuilds dots before lines
 * before polygons, and resolves jumps last. Group edits (move, rotate, scale, select, delete,
 * bounds) loop over the lists, and FindPolygons and SetWandConnections derive connectivity from
 * dots and lines.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using ObriZa.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObriZa
{
    public class LayerItems
    {
        /// <summary>
        /// AddObject keeps each list free of duplicates through a Contains check, but AddItems and
        /// the JSON constructor append without checking.
        /// </summary>
        public List<TekstObject> tekstobjs = new List<TekstObject>();
        public List<DotObject> dotobjs = new List<DotObject>();
        public List<LineObject> lineobjs = new List<LineObject>();
        public List<PolygonObject> polygonobjs = new List<PolygonObject>();
        public List<ImageObject> imageobjs = new List<ImageObject>();
        public List<AfdrukObject> afdrukobjs = new List<AfdrukObject>();
        public List<CurveObject> curveobjs = new List<CurveObject>();

        /// <summary>
        /// Goes up on every AddObject call, even when atOrder is given or the object is already
        /// present, so later objects get higher render orders.
        /// </summary>
        public int currentOrder = 0;
        /// <summary>
        /// Rebuilds every dot's wall connections from scratch. All lists are cleared first, so
        /// rerunning this never stacks duplicates. Each wall-type line then registers on both its
        /// endpoints, and each connection gets the angle of the vector from the dot to the line's
        /// other end. The list is then sorted by descending angle, which orders the walls around a
        /// dot by direction.
        /// </summary>
        public void SetWandConnections()
        {
            foreach(var dot in dotobjs)
            {
                dot.WandConnecties.Clear();
            }

            foreach (LineObject l in lineobjs)
            {
                if(l.lineType==LineType.wall)
                {
                    l.endpoints[0].AddWandConnectie(l);
                    l.endpoints[1].AddWandConnectie(l);
                }
            }

            foreach (var dot in dotobjs)
            {
                foreach(WandConnectie w in dot.WandConnecties)
                {
                    // Takes the line's end that is not this dot; for a line from dot A to dot B,
                    // seen from B, this gives A.
                    DotObject connectedWith = w.w.endpoints[0];
                    if(w.w.endpoints[0]==dot)
                    {
                        connectedWith = w.w.endpoints[1];
                    }
                    var v = connectedWith.pos - dot.pos;
                    var ang = v.GetAngle();
                    w.ang = ang;
                }
                dot.WandConnecties = dot.WandConnecties.OrderByDescending(b => b.ang).ToList();
            }
        }
        /// <summary>
        /// Plain result wrapper for FindPolygons: just an ordered list of lines, unlike
        /// PolygonObject, and never stored in this layer.
        /// </summary>
        public class Polygon
        {
            public List<LineObject> Lines { get; }

            public Polygon(List<LineObject> lines)
            {
                Lines = lines;
            }
        }


        /// <summary>
        /// Returns o itself if it is already listed. Otherwise it returns the first listed dot, not
        /// the nearest, within snap distance in world units. For example, snapDist 10 at view scale
        /// 2 allows 5 units. Only when no dot is close enough is o added and returned.
        /// </summary>
        public DotObject AddDotForLineOrMerge(PlanView p, DotObject o)
        {
            foreach(DotObject d in dotobjs)
            {
                if (d == o) { return d; }
            }

            foreach(DotObject d in dotobjs)
            {
                var dist=d.pos - o.pos;
                float l = dist.GetLengthF();
                float maxDist = (float)Global.snapDist / p.scale;
                if(l<= maxDist) { return d; }
            }
            dotobjs.Add(o);
            return o;
        }

        /// <summary>
        /// The cast to RenderObj runs before any list is touched, so an object that is not a
        /// RenderObj throws without changing the layer. atOrder -1 means the next counter value.
        /// </summary>
        public void AddObject(object o, int atOrder=-1)
        {
            currentOrder++;
            if(atOrder==-1)
            {
                ((RenderObj)o).renderOrder = currentOrder;
            }
            else
            {
                ((RenderObj)o).renderOrder = atOrder;
            }
            if (o is TekstObject)
            {
                var t = (TekstObject)o;
                if(!tekstobjs.Contains(t))
                {
                    tekstobjs.Add(t);
                }
            }


            if (o is DotObject)
            {
                var t = (DotObject)o;
                if (!dotobjs.Contains(t))
                {
                    dotobjs.Add(t);
                }
            }

            if (o is LineObject)
            {
                var t = (LineObject)o;
                if (!lineobjs.Contains(t))
                {
                    lineobjs.Add(t);
                }
            }
            
           
            if(o is PolygonObject)
            {
                var t = (PolygonObject)o;
                if (!polygonobjs.Contains(t))
                {
                    // An existing polygon counts as the same when every one of its segments is
                    // also in t.segments, so t with extra segments still matches. An existing
                    // polygon with no segments matches any new one.
                    bool allreadyExists = false;

                    foreach(var c in polygonobjs)
                    {
                        bool same = true;
                        foreach(var g in c.segments)
                        {
                            if(!t.segments.Contains(g))
                            {
                                same = false;
                                break;
                            }
                        }
                        if(same==true) {  allreadyExists = true; break; }
                    }
                    if(!allreadyExists)
                    {
                        polygonobjs.Add(t);
                    }
                    
                }
            }
            
            
            if (o is ImageObject)
            {
                var t = (ImageObject)o;
                if (!imageobjs.Contains(t))
                {
                    imageobjs.Add(t);
                }
            }

            if (o is AfdrukObject)
            {
                var t = (AfdrukObject)o;
                if (!afdrukobjs.Contains(t))
                {
                    afdrukobjs.Add(t);
                }
            }

            if (o is CurveObject)
            {
                var t = (CurveObject)o;
                if (!curveobjs.Contains(t))
                {
                    curveobjs.Add(t);
                }
            }




        }
        /// <summary>
        /// Appends references as they are, with no duplicate check and no change to render order.
        /// </summary>
        public void AddItems(LayerItems a)
        {
            tekstobjs.AddRange(a.tekstobjs);
            dotobjs.AddRange(a.dotobjs);
            lineobjs.AddRange(a.lineobjs);
            polygonobjs.AddRange(a.polygonobjs);
            imageobjs.AddRange(a.imageobjs);
            afdrukobjs.AddRange(a.afdrukobjs);
            curveobjs.AddRange(a.curveobjs);
        }
        public LayerItems()
        {

        }
        /// <summary>
        /// The arrays for text, dots, lines and images are read without a null check, while the
        /// polygon, print and curve arrays are optional. The view is passed to images and prints.
        /// </summary>
        public LayerItems(string JSON, PlanView p)
        {
            JObject o = JObject.Parse(JSON);

            JArray e1 = (JArray)o["tekstobjs"];
            JArray e2 = (JArray)o["dotobjs"];
            JArray e3 = (JArray)o["lineobjs"];
            JArray e4 = (JArray)o["polygonobjs"];
            JArray e5 = (JArray)o["imageobjs"];
            JArray e6 = (JArray)o["afdrukobjs"];
            JArray e7 = (JArray)o["curveobjs"];


            foreach (JToken j in e1)
            {
                tekstobjs.Add(new TekstObject(j));
            }

            foreach (var d in dotobjs) { d.tempID = -1; }
            foreach (JToken j in e2)
            {
                dotobjs.Add(new DotObject(j.ToString()));
            }

            // Each line's tempID is its index in the JSON array, matching ToJSON's numbering. A
            // line whose endpoints did not resolve is skipped but still uses up an index, so jump
            // references keep pointing at the right lines.
            int count = 0;
            foreach (JToken j in e3)
            {
                var c = new LineObject(j.ToString(), dotobjs);
                c.tempID = count;
                if (c.endpoints[0] != null && c.endpoints[1] != null) { lineobjs.Add(c); }
                count++;
            }

            if(e4!=null)
            {
                foreach (JToken j in e4)
                {
                    // Polygons resolve their segments against lineobjs, which is why lines must be
                    // loaded first.
                    var c = new PolygonObject(j.ToString(), lineobjs);
                    polygonobjs.Add(c);
                }
            }
            


            // Jumps are resolved only after every line exists, because a jump may name a later
            // line. Ids that match no loaded line, such as a skipped one, are silently dropped.
            foreach(var l in lineobjs)
            {
                l.jumps = new List<LineObject>();
                foreach(var i in l.jumpTempIds)
                {
                    LineObject b = null;
                    foreach(var m in lineobjs)
                    {
                        if(m.tempID==i)
                        {
                            b = m;
                            break;
                        }
                    }
                    if(b!=null)
                    {
                        l.jumps.Add(b);
                    }
                }
            }


            foreach (JToken j in e5)
            {
                imageobjs.Add(new ImageObject(j.ToString(), p));
            }

            if(e6!=null)
            {
                foreach (JToken j in e6)
                {
                    afdrukobjs.Add(new AfdrukObject(j.ToString(), p));
                }
            }
            
            if (e7 != null)
            {
                foreach (JToken j in e7)
                {
                    curveobjs.Add(new CurveObject(j.ToString()));
                }
            }
            
        }
        /// <summary>
        /// Makes a deep copy by writing to JSON and parsing it back, so the copy shares no objects
        /// with this layer. It also renumbers this layer's tempIDs as a side effect of ToJSON.
        /// </summary>
        public LayerItems GetCopy(PlanView p)
        {
            return new LayerItems(ToJSON(), p);
        }
        public string ToJSON()
        {
     
            using (PerfMetrics.Measure("serialize.layeritems.build"))
            {
                // Numbering must come before any AppendJson call, because cross-references are
                // written as these indices and the constructor resolves them by position.
                for (int i = 0; i < dotobjs.Count; i++) dotobjs[i].tempID = i;
                for (int i = 0; i < lineobjs.Count; i++) lineobjs[i].tempID = i;
                for (int i = 0; i < polygonobjs.Count; i++) polygonobjs[i].tempID = i;
                for (int i = 0; i < curveobjs.Count; i++) curveobjs[i].tempID = i;


                PerfMetrics.Observe("serialize.leaf.count.tekst", tekstobjs.Count);
                PerfMetrics.Observe("serialize.leaf.count.dot", dotobjs.Count);
                PerfMetrics.Observe("serialize.leaf.count.line", lineobjs.Count);
                PerfMetrics.Observe("serialize.leaf.count.polygon", polygonobjs.Count);
                PerfMetrics.Observe("serialize.leaf.count.image", imageobjs.Count);
                PerfMetrics.Observe("serialize.leaf.count.afdruk", afdrukobjs.Count);
                PerfMetrics.Observe("serialize.leaf.count.curve", curveobjs.Count);

                // The per-kind byte guesses only presize the builder to cut down reallocations;
                // the output does not depend on them.
                var sb = new StringBuilder(256
                    + tekstobjs.Count * 160
                    + dotobjs.Count * 100
                    + lineobjs.Count * 120
                    + polygonobjs.Count * 80
                    + imageobjs.Count * 100
                    + afdrukobjs.Count * 80
                    + curveobjs.Count * 200);

                // Key names and order mirror what the constructor reads back.
                sb.Append("{\"tekstobjs\":");
                AppendList(sb, tekstobjs, (s, o) => o.AppendJson(s));
                sb.Append(",\"dotobjs\":");
                AppendList(sb, dotobjs, (s, o) => o.AppendJson(s));
                sb.Append(",\"lineobjs\":");
                AppendList(sb, lineobjs, (s, o) => o.AppendJson(s));
                sb.Append(",\"polygonobjs\":");
                AppendList(sb, polygonobjs, (s, o) => o.AppendJson(s));
                sb.Append(",\"imageobjs\":");
                AppendList(sb, imageobjs, (s, o) => o.AppendJson(s));
                sb.Append(",\"afdrukobjs\":");
                AppendList(sb, afdrukobjs, (s, o) => o.AppendJson(s));
                sb.Append(",\"curveobjs\":");
                AppendList(sb, curveobjs, (s, o) => o.AppendJson(s));
                sb.Append('}');

                using (PerfMetrics.Measure("serialize.layeritems.stringify"))
                    return sb.ToString();
            }
        }

        // Generic array writer — same shape as Newtonsoft but without ref scanning.
        private static void AppendList<T>(StringBuilder sb, List<T> items, System.Action<StringBuilder, T> appendOne)
        {
            // Puts a comma before every element except the first, so three items give [a,b,c] and
            // an empty list gives [].
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                appendOne(sb, items[i]);
            }
            sb.Append(']');
        }

        /// <summary>
        /// Builds the full combined list just to count it, across all seven kinds.
        /// </summary>
        public int GetCount()
        {
            return GetAllObjects().Count;
        }

        /// <summary>
        /// The same as GetCount except that print objects are left out.
        /// </summary>
        public int GetPrintableCount()
        {
            int s = 0;
            s += tekstobjs.Count;
            s += polygonobjs.Count;
            s += lineobjs.Count;
            s += dotobjs.Count;
            s += imageobjs.Count;
            s += curveobjs.Count;
            return s;
        }

        public bool HasPrintableContent()
        {
            return GetPrintableCount() > 0;
        }

        /// <summary>
        /// Order is text, polygons, lines, dots, images, prints, curves; callers iterating the
        /// result see this order.
        /// </summary>
        public List<object> GetAllObjects()
        {
            List<object> all = new List<object>();
            foreach(var t in tekstobjs)
            {
                all.Add(t);
            }
            foreach(var p in polygonobjs)
            {
                all.Add(p);
            }
            foreach(var l in lineobjs)
            {
                all.Add(l);
            }
            foreach(var d in dotobjs)
            {
                all.Add(d);
            }
            foreach (var i in imageobjs)
            {
                all.Add(i);
            }
            foreach(var a in afdrukobjs)
            {
                all.Add(a);
            }
            foreach(var c in curveobjs)
            {
                all.Add(c);
            }
            return all;
        }

        /// <summary>
        /// Takes the plain mean of text, dot, image and print positions plus every curve control
        /// point. Lines and polygons add nothing beyond their dots in dotobjs. For example, dots at
        /// (0,0) and (4,0) plus text at (2,6) sum to (6,6), and dividing by 3 gives (2,2).
        /// </summary>
        public Vec2f GetCenter()
        {
            Vec2f p = new Vec2f();
            int count = 0;

            foreach(var t in tekstobjs)
            {
                p = p + t.pos;
                count++;
            }

            foreach (var d in dotobjs)
            {
                p = p + d.pos;
                count++;
            }
            
            foreach (var i in imageobjs)
            {
                p = p + i.pos;
                count++;
            }

            foreach (var i in afdrukobjs)
            {
                p = p + i.pos;
                count++;
            }
            foreach(var c in curveobjs)
            {
                foreach(var p2 in c.controlPoints)
                {
                    p = p + p2;
                    count++;
                }
            }
            return p / count;

        }

        /// <summary>
        /// Lines and polygons are not moved here. Lines hold DotObject endpoints, so they follow
        /// the dots of this layer as those move.
        /// </summary>
        public void DoMove(Vec2f delta)
        {
           
            foreach (var t in tekstobjs)
            {
                t.pos += delta;
            }

            foreach (var d in dotobjs)
            {
                d.pos += delta;

            }

            foreach (var i in imageobjs)
            {
                i.pos += delta;
            }

            foreach (var i in afdrukobjs)
            {
                i.pos += delta;
            }

            foreach(var c in curveobjs)
            {
                for (int i = 0; i < c.controlPoints.Count; i++)
                {
                    // Uses an indexed write because a foreach variable cannot be assigned.
                    c.controlPoints[i] = c.controlPoints[i] + delta;
                    
                }
            }
        }

        /// <summary>
        /// Moves the whole group so that the GetCenter point lands on pos.
        /// </summary>
        public void DoMoveAbsolute(Vec2f pos)
        {
            var cur = GetCenter();
            var delta = pos - cur;
            DoMove(delta);
        }

        /// <summary>
        /// Acts only when the layer holds exactly one object in total. The cursor offset is rotated
        /// back into the object's unrotated frame. Text gets the offset as is, and images get it
        /// doubled, treating it as a half-extent. For example, an image at (10,10) with angle 0 and
        /// the cursor at (13,14) gets (6,8). Prints double and then halve it, which nets the plain
        /// offset.
        /// </summary>
        public void DoScale(Vec2f cursorWorld, float scale, bool keepAspect, PlanView p)
        {
            if (GetCount() == 1)
            {
                if (tekstobjs.Count == 1)
                {
                    var pos = tekstobjs[0].pos;
                    var angle = tekstobjs[0].angle;

                    var v = cursorWorld - pos;
                    v = v.RotateByDegrees (-angle);

                    tekstobjs[0].SetBoundsRect(v.x, v.y);
                }
                
                if(imageobjs.Count == 1)
                {
                    var pos = imageobjs[0].pos;
                    var angle = imageobjs[0].angle;

                    var v = cursorWorld - pos;
                    v = v.RotateByDegrees(-angle) * 2;

                    imageobjs[0].SetBoundsRect(v.x, v.y, p, keepAspect);
                }
                if(afdrukobjs.Count == 1)
                {
                    var pos = afdrukobjs[0].pos;
                    var angle = afdrukobjs[0].angle;

                    var v = cursorWorld - pos;
                    v = v.RotateByDegrees(-angle) * 2;

                    afdrukobjs[0].SetBoundsRect(v.x/2, v.y / 2, p);
                }
                
            }
        }
        /// <summary>
        /// Rotates text, dots, images and curves. Prints, lines and polygons are not rotated
        /// directly; lines follow through their dots.
        /// </summary>
        public void DoRotate(Vec2f center, float rot, bool snap)
        {
            foreach(var t in tekstobjs)
            {
                t.RotateAround(center, rot, snap);
            }

            foreach (var d in dotobjs)
            {
                d.RotateAround(center, rot, snap);
            }

            foreach (var i in imageobjs)
            {
                i.RotateAround(center, rot, snap);
            }

            foreach(var c in curveobjs)
            {
                c.RotateAround(center, rot, snap);
            }
        }

        // Rotation by absolute angle of the mouse cursor, relative to the center of the group of elements.
        public void DoRotate(Vec2f cursor, Vec2f prevCursor, bool snap)
        {
            // Both cursor positions are measured from the group center, so the rotation pivots
            // there.
            var center = GetCenter();
            var v1 = cursor - center;
            var v2 = prevCursor - center;
            var vx = new Vec2f(1, 0);

            var newAngle = GlobalMath.Rad2Deg(GlobalMath.GetAlpha(v1, vx));
            var prevAngle = GlobalMath.Rad2Deg(GlobalMath.GetAlpha(v2, vx));

            // The group turns by the change in cursor angle against the x axis; moving from 30° to
            // 45° rotates everything by 15°.
            var finalAngle = newAngle - prevAngle;
            DoRotate(center, finalAngle, snap);
        }
        
        /// <summary>
        /// Only dots are turned, each one to face worldPos independently.
        /// </summary>
        public void DoRotateLookAt(Vec2f worldPos)
        {
            foreach(var d in dotobjs)
            {
                var delta = worldPos - d.pos;
                d.angle = GlobalMath.Rad2Deg(delta.GetAngle());
            }
        }

        /// <summary>
        /// Lines, polygons and curves go through SetSelected, while the other kinds set their
        /// selected field directly.
        /// </summary>
        public void SetSelect(bool state)
        {
            foreach(var t  in tekstobjs)
            {
                t.selected = state;
            }

            foreach(var d in dotobjs)
            {
                d.selected = state;
            }

            foreach(var l in lineobjs)
            {
                l.SetSelected(state);
            }
            foreach(var c in polygonobjs)
            {
                c.SetSelected(state);
            }
            foreach(var i in imageobjs)
            {
                i.selected = state;
            }
            
            foreach(var a in afdrukobjs)
            {
                a.selected = state;
            }

            foreach(var c in curveobjs)
            {
                c.SetSelected(state);
            }

        }

        public void DeSelectAll()
        {
            SetSelect(false);
        }

        public void SelectAll()
        {
            SetSelect(true);
        }

        /// <summary>
        /// Clears text, dots, lines, polygons and curves; the image and print lists are left as
        /// they are.
        /// </summary>
        public void RemoveAll()
        {
            tekstobjs.Clear();
            dotobjs.Clear();
            lineobjs.Clear();
            polygonobjs.Clear();
            curveobjs.Clear();
        }

        /// <summary>
        /// Every loop runs backwards so that RemoveAt does not skip the next element. Text and
        /// polygons go first, then lines and the dots they leave behind, then any remaining
        /// selected dots, images, prints and curves.
        /// </summary>
        public void RemoveSelected()
        {
            for (int i = tekstobjs.Count - 1; i >= 0; i--)
            {
                if (tekstobjs[i].selected)
                {
                    tekstobjs.RemoveAt(i);
                }
            }
            for (int i = polygonobjs.Count - 1; i >= 0; i--)
            {
                var p = polygonobjs[i];
                if (p.IsEligibleForDeleting())
                {
                    polygonobjs.RemoveAt(i);
                }
            }
            // Per-dot counts of total and selected lines are rebuilt here. The counts are lowered
            // as lines are removed, and IsLeftover reads them.
            foreach (var d in dotobjs)
            {
                d.tempLineConnectionCount = 0;
                d.tempSelectedLineConnectionCount = 0;
            }
            for (int i = lineobjs.Count - 1; i >= 0; i--)
            {
                var l = lineobjs[i];
                l.endpoints[0].tempLineConnectionCount++;
                l.endpoints[1].tempLineConnectionCount++;
                if (l.GetSelected())
                {
                    l.endpoints[0].tempSelectedLineConnectionCount++;
                    l.endpoints[1].tempSelectedLineConnectionCount++;
                }
                // Jumps to deletable lines are stripped from every line before any line is
                // removed, so no surviving line keeps a reference to a deleted one.
                for (int j = l.jumps.Count - 1; j >= 0; j--)
                {
                    var jump = l.jumps[j];
                    if (jump.IsEligibleForDeleting())
                    {
                        l.jumps.RemoveAt(j);
                    }
                }
            }

            for (int i = lineobjs.Count - 1; i >= 0; i--)
            {
                var l = lineobjs[i];
                if (l.IsEligibleForDeleting())
                {
                    l.endpoints[0].tempLineConnectionCount--;
                    l.endpoints[1].tempLineConnectionCount--;

                    // The counts were lowered first, so IsLeftover sees the dot as it is after
                    // this line is gone.
                    if (l.endpoints[0].IsLeftover() == true)
                    {
                        dotobjs.Remove(l.endpoints[0]);
                    }
                    if (l.endpoints[1].IsLeftover() == true)
                    {
                        dotobjs.Remove(l.endpoints[1]);
                    }
                    lineobjs.RemoveAt(i);
                }
            }

            for (int i = dotobjs.Count - 1; i >= 0; i--)
            {
                if (dotobjs[i].selected)
                {
                    dotobjs.RemoveAt(i);
                }
            }

            for (int i = imageobjs.Count - 1; i >= 0; i--)
            {
                if (imageobjs[i].selected)
                {
                    imageobjs.RemoveAt(i);
                }
            }


            for (int i = afdrukobjs.Count - 1; i >= 0; i--)
            {
                if (afdrukobjs[i].selected)
                {
                    afdrukobjs.RemoveAt(i);
                }
            }
            for(int i = curveobjs.Count - 1; i>=0; i--)
            {
                if(curveobjs[i].GetSelected())
                {
                    curveobjs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Only objects that are Primitive are prepared; anything else in the lists is skipped.
        /// </summary>
        public void PrepareAllForManipulation()
        {
            var ob = GetAllObjects();
            foreach(var o in ob)
            {
                if(o is Primitive)
                {
                    ((Primitive)o).PrepareForManipulation();
                }
            }
        }


        /// <summary>
        /// Selects every closed loop that touches dot, including all its lines and their endpoints.
        /// FindPolygons rewrites tempIDs along the way.
        /// </summary>
        public void TrySelectPolygonFromDot(DotObject dot)
        {
            var polygons = FindPolygons();

            foreach (var p in polygons)
            {
                Polygon closedPolygon=null;
                foreach(var x in p.Lines)
                {
                    if(x.endpoints[0]==dot || x.endpoints[1]==dot)
                    {
                        closedPolygon = p;
                        break;
                    }
                }

                if(closedPolygon!=null)
                { 
                    foreach (var l in p.Lines)
                    {
                        l.endpoints[0].selected = true;
                        l.endpoints[1].selected = true;
                        l.SetSelected(true);

                    }
                }
            }
        }

        /// <summary>
        /// Greedy chain walk in which each line is used at most once. It starts from the first
        /// unused line and follows from its second endpoint, each time taking the first unused line
        /// that touches the current dot, until it gets back to the start or gets stuck. Lines used
        /// by a chain that gets stuck are still used up. For example, the square AB, BC, CD, DA
        /// goes B→C→D→A and returns one 4-line polygon. At branches the list order decides which
        /// line is taken.
        /// </summary>
        public List<Polygon> FindPolygons()
        {
            var closedPolygons = new List<Polygon>();

            var unprocessedLines = new List<LineObject>();
            int count = 0;
            // Dots are compared by tempID, so they are renumbered here. Any dot a line uses that
            // is not in dotobjs keeps whatever tempID it had.
            foreach(var d in dotobjs)
            {
                d.tempID = count;
                count++;
            }

            count = 0;
            foreach(var l in lineobjs)
            {
                l.tempID = count;
                count++;
                unprocessedLines.Add(l);
            }

            while(unprocessedLines.Count>0)
            {
                var startLine = unprocessedLines[0];
                unprocessedLines.RemoveAt(0);
                var currentPolygon = new List<LineObject> { startLine };
                int currentDot = startLine.endpoints[1].tempID;
                int startDot = startLine.endpoints[0].tempID;



                while (currentDot != startDot)
                {
                    var done = false;
                    for (int i = 0; i < unprocessedLines.Count; i++)
                    {
                        var l = unprocessedLines[i];
                        if (l.endpoints[0].tempID == currentDot)
                        {
                            currentPolygon.Add(l);
                            currentDot = l.endpoints[1].tempID;
                            unprocessedLines.RemoveAt(i);
                            done = true;
                            break;
                        }
                        else if (l.endpoints[1].tempID == currentDot)
                        {
                            currentPolygon.Add(l);
                            currentDot = l.endpoints[0].tempID;
                            unprocessedLines.RemoveAt(i);
                            done = true;
                            break;
                        }
                    }
                    if (done == false) break;
                }

                // The chain must be closed and have at least three lines, so a closed 2-line loop
                // is not kept.
                if (currentDot == startDot && currentPolygon.Count > 2)
                {
                    closedPolygons.Add(new Polygon(currentPolygon));
                }
            }

            return closedPolygons;
        }
        /// <summary>
        /// The new LayerItems holds references to the same objects, so edits through it change this
        /// layer.
        /// </summary>
        public LayerItems GetSelected()
        {
            var a = new LayerItems();

            foreach (var t in tekstobjs)
            {
                if (t.selected) { a.tekstobjs.Add(t); }
            }

            foreach (var d in dotobjs)
            {
                if (d.selected) a.dotobjs.Add(d);
            }
            
            foreach (LineObject l in lineobjs)
            {
                if (l.GetSelected()) { a.lineobjs.Add(l); }
            }

            foreach (PolygonObject c in polygonobjs)
            {
                if (c.GetSelected()) { a.polygonobjs.Add(c); }
            }

            foreach (ImageObject i in imageobjs)
            {
                if (i.selected) { a.imageobjs.Add(i); }
            }

            foreach(AfdrukObject f in afdrukobjs)
            {
                if (f.selected) { a.afdrukobjs.Add(f); }
            }

            foreach(var c in curveobjs)
            {
                if(c.GetSelected())
                {
                    a.curveobjs.Add(c);
                }
            }


            return a;
        }

        /// <summary>
        /// Bounds cover text, dots, images and prints only. Each object's bounding rect is
        /// recalculated as it is absorbed, and ResetMinMax runs first so the first Absorb sets the
        /// box.
        /// </summary>
        public AABB GetAABB()
        {
            var bounds = new AABB();
            bounds.ResetMinMax();
            foreach (var c in tekstobjs)
            {
                c.CalcBoundingRect();
                bounds.Absorb(c.boundingRect.GetAABB());
            }
            foreach (var d in dotobjs)
            {
                d.CalcBoundingRect();
                bounds.Absorb(d.boundingRect.GetAABB());
            }
            foreach (var i in imageobjs)
            {
                i.CalcBoundingRect();
                bounds.Absorb(i.boundingRect.GetAABB());
            }
            foreach (var c in afdrukobjs)
            {
                c.CalcBoundingRect();
                bounds.Absorb(c.boundingRect.GetAABB());
            }
            return bounds;
        }
    }
}
