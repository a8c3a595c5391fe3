/*
 * Holds one editable plan drawing and turns mouse, keyboard and menu actions into layer edits,
 * undo checkpoints and SkiaSharp rendering into a WPF WriteableBitmap. Positions live in three
 * spaces: screen pixels, world units (1 unit = 10 mm, y pointing south, relative to homePos) and
 * Lambert-72 metres. Screen2World, World2Screen, MapVec2WorldPos and WorldPos2MapVecWithoutHomePos
 * convert between them. MouseDown, MouseMove, MouseUp and EscapePressed share cursor, snap,
 * preview and drag state, and each edit sets isDirty so Draw repaints only after a change. The
 * layer tree under rootLayer holds the existing and designed state layers, a hidden print-area
 * layer, unsaved overview layers and a background layer filled from GRB data fetched over WFS or
 * from a local cache. Print helpers size the afdrukbereik from the parcel or a computed smart
 * area, fit the view to it and fill placeholder texts on a printable copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using ObriZa.Api;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using SkiaSharp;
using RestoreWindowPlace;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Documents;
using System.Windows.Controls;
using Serilog;
using XAct;

namespace ObriZa
{
    public class PlanView
    {
        /// <summary>
        /// Plan record this view edits; its Id only feeds log messages here, and RenderVariables
        /// passes it to Revisions.Suffix.
        /// </summary>
        public Plan planData;
        public string planId;
        public Address addressData;
        public Project projectData;
        /// <summary>
        /// Lambert-72 point that maps to world (0,0); every conversion between map coordinates and
        /// world units subtracts or adds it, so changing it without MoveContents shifts where all
        /// content points.
        /// </summary>
        public MapVec homePos = new MapVec();

        /// <summary>
        /// Page format and orientation; SetPageBounds, CalculatePrintScale and DoZoomFitCustomScale
        /// read its page through GetPagina or GetPlanPagina.
        /// </summary>
        public Template afdrukTemplate = new Template();

        /// <summary>
        /// Switches Setup, DoZoomFit, DrawGrid and Draw to page-layout editing, where pageBounds
        /// replaces the drawing extent.
        /// </summary>
        public bool afdrukTemplateMode = false;
        /// <summary>
        /// When set, Setup adds no overview layers and UpdateDefaultAfdrukbereik leaves the print
        /// area alone.
        /// </summary>
        public bool totaalPlanMode = false;
        public int checkpointNr = 0;

        /// <summary>
        /// Page rectangle in world units, filled by SetPageBounds and used only in template mode.
        /// </summary>
        public AABB pageBounds = new AABB();
        /// <summary>
        /// Screen pixels per world unit; DoZoom and DoZoomTouch clamp it to 0.0002..20, and snap
        /// and control radii divide pixel distances by it.
        /// </summary>
        public float scale = 0.01f;
        /// <summary>
        /// World offset added before scaling: screen = (world + pan) * scale.
        /// </summary>
        public Vec2f pan = new Vec2f();
        /// <summary>
        /// Draw repaints only while this is true and clears it afterwards, so every state change
        /// that should show must set it.
        /// </summary>
        public bool isDirty = true;
        /// <summary>
        /// Limit on the cross and dot products of unit direction vectors in GetPerpAndColinear;
        /// 0.015 corresponds to about 0.86 degrees.
        /// </summary>
        public static float angleSnapEpsilon = 0.015f;

        public double DPI = 300.0;

        /// <summary>
        /// Created on the first Draw that shows tiles, once the shared WMTS service has
        /// capabilities.
        /// </summary>
        private WMTS wmts;
        /// <summary>
        /// The last known Lambert-72 origin of this plan. Remembered so the plan can
        /// be realigned when its address is (re)linked — e.g. after a cloud sync.
        /// </summary>
        private MapVec savedOrigin;
        /// <summary>
        /// True once homePos came from a plausible address; ToJSON then saves homePos, otherwise it
        /// keeps the origin loaded from JSON.
        /// </summary>
        private bool originKnown;
        /// <summary>
        /// When the plan's stored address is moved, the content is only realigned when
        /// the move is small. A larger jump is treated as a different (stale) address
        /// rather than an intentional move, to avoid shifting a finished drawing.
        /// </summary>
        private const float MaxRealignMeters = 100f;
        /// <summary>
        /// Bitmap and Skia surface are replaced together in SetSize; the surface paints straight
        /// into the bitmap's back buffer.
        /// </summary>
        private WriteableBitmap? bitmap;
        private SKSurface? surface;
        public SKCanvas? canvas;
        public GRBackendRenderTarget? renderTarget;

        /// <summary>
        /// Tool options are stored without a state prefix; CurrentToolPrepend ("BT_" or "OT_") is
        /// put in front when an object is created.
        /// </summary>
        public string toolLeidingOption = "DWA";
        public string toolDotOption = "sPutDWA";
        /// <summary>
        /// Floor "0" is written to lines as an empty floor string.
        /// </summary>
        public string toolFloor = "0";
        public string toolArrowOption = "afvoerVrijeUitloopDWA";
        public string toolCurveOption = "";
        static SKColor clearColor = new SKColor(255, 255, 255);

        public PrintState selectedPrintState = PrintState.existing;
        public bool isPrinting = false;
        /// <summary>
        /// When <see cref="useCustomScale"/> is true, use this exact ratio number (The X in "1:X") for the afdruk preview.
        /// </summary>
        public bool useCustomScale = false;
        /// <summary>
        /// Zero means no custom scale; CalculatePrintScale only uses it when above zero.
        /// </summary>
        public float customScaleValue = 0;

        public ImageResources imageResources = new ImageResources();
        public bool isSnapToGrid = false;
        public bool isSnapToGRB = true;
        public bool showGRB_Tiles = true;
        /// <summary>
        /// When on, CreatePreviewDotObject numbers new photo, reference and RWA dots one above the
        /// highest existing number.
        /// </summary>
        public bool autoNumbering = true;
        /// <summary>
        /// When on, each new line is checked for crossings with other leiding and afvoergeul lines
        /// through RecalcJumpsForLine.
        /// </summary>
        public bool autoJumping = true;
        public string currentImageID = "";
        public string currentPictogramID = "";
        public string currentPredefinedText = "";

        /// <summary>
        /// Active tool; MouseDown, MouseMove and MouseUp branch on it, and SetTool is the path that
        /// also fires curToolChanged.
        /// </summary>
        public PlanTool curTool = PlanTool.select;
        /// <summary>
        /// Label passed to new dots and arrows; autonumbering may replace it for a single dot
        /// without changing this field.
        /// </summary>
        public string toolDotOptionInnerText;
        public System.Action curToolChanged;
        /// <summary>
        /// <para>Fires when an element is selected, for example when clicking it in the plan or selecting it in the layer tree.</para>
        /// <para>List contains all selected items. It will be empty if everything is deselected.</para>
        /// </summary>
        public System.Action<List<object>> selectionChanged;
        public System.Action selectedFloorChanged;
        public System.Action selectedLayerUpdated;


        public System.Action ForceRedraw;

        /// <summary>
        /// Cursor in world units before snapping; snap searches, rotation and control hit tests
        /// measure from it.
        /// </summary>
        public Vec2f cursorWorld = new Vec2f();
        /// <summary>
        /// Cursor after grid snapping and then object snapping; new objects are placed here.
        /// </summary>
        public Vec2f cursorWorldSnap = new Vec2f();

        public Layer rootLayer = new Layer();

        /// <summary>
        /// Selection box corners and mouse positions are in screen pixels; the box is converted to
        /// world only in MouseUp.
        /// </summary>
        Vec2f selectionBoxA = new Vec2f();
        Vec2f selectionBoxB = new Vec2f();
        Vec2f mousePosPrev = new Vec2f();
        Vec2f mousePosCur = new Vec2f();
        Vec2f mousePosDelta = new Vec2f();

        public string CurrentToolPrepend = "BT_";

        (bool, OSCType, LayerItems) OSC = (false, OSCType.none, new LayerItems());
        /// <summary>
        /// Index of the curve control point being dragged, or -1; kept with draggedCurve from the
        /// start of a drag until the button is released.
        /// </summary>
        int draggedControlPointIndex = -1;
        public bool isEditor = true;

        /// <summary>
        /// Result of the last object-snap search; CreateOrGetDotObjectUnderCursor and
        /// CreatePreviewLineDot read it to reuse or split the snapped object.
        /// </summary>
        public SnapResult snapResult = new SnapResult();

        /// <summary>
        /// Preview objects shown by DrawTempItems while placing; they are not part of any layer
        /// until the tool commits them.
        /// </summary>
        TekstObject previewText;
        DotObject previewDot;
        DotObject previewLineDot0;
        DotObject previewLineDot1;
        LineObject previewLine;
        /// <summary>
        /// Curve under construction for the curve and freeline tools; committed by
        /// CancelCurrentLine once it has two or more points.
        /// </summary>
        public CurveObject previewCurve;
        CurveObject draggedCurve;

        public bool isGridVisible = false;
        /// <summary>
        /// Plan whose data RenderVariables and CalculatePrintScale read (address, date, project,
        /// print area, custom scale) when this view renders a print layout.
        /// </summary>
        public PlanView childPlan;
        /// <summary>
        /// Canvas size in pixels; SetSize keeps it in step with the bitmap.
        /// </summary>
        public int W;
        public int H;
        public Layer selectedLayer;
        public DateTime? datum;
        public bool? DrawnContentAtLoad;

        /// <summary>
        /// The background JSON string that smartGrb was parsed from; compared by reference so the
        /// parse is reused until a new string is stored.
        /// </summary>
        private string smartGrbSource;
        private GRBData smartGrb;

        /// <summary>
        /// Sets the floor number
        /// </summary>
        /// <param name="floor"></param>
        public void SetFloor(string floor)
        {
            // Returning early keeps selectedFloorChanged from firing when nothing changed, so
            // listeners only refresh on a real floor switch.
            if (this.toolFloor == floor)
            {
                return;
            }

            this.toolFloor = floor;

            if (this.selectedFloorChanged != null)
            {
                this.selectedFloorChanged();
            }
        }

        /// <summary>
        /// Makes l the active layer: clears the old selection, drops previews and drawing state,
        /// shows only the matching toestand layer and picks the prefix used for new objects.
        /// </summary>
        public void SetSelectedLayer(Layer l)
        {
            if (selectedLayer != null)
            {
                selectedLayer.DeSelectAll();
            }

            ResetPreviewObjects();
            // Two calls are needed. With a line tool the first ends the line and returns to
            // select; with another tool it switches to select and resets the floor to "0". The
            // second call, now in select mode, deselects everything and sends an empty
            // selectionChanged.
            EscapePressed();
            EscapePressed();

            // Choosing one toestand layer hides the other, so only one state is visible; any other
            // layer leaves visibility untouched. Both state layers must exist, since FindLayer's
            // result is used without a null check.
            if (l.titel == ontworpenToestandStr)
            {
                FindLayer(PlanView.ontworpenToestandStr, LayerType.floor).visible = true;
                FindLayer(PlanView.bestaandeToestandStr, LayerType.floor).visible = false;
            }
            else if (l.titel == PlanView.bestaandeToestandStr)
            {
                FindLayer(PlanView.ontworpenToestandStr, LayerType.floor).visible = false;
                FindLayer(PlanView.bestaandeToestandStr, LayerType.floor).visible = true;
            }

            selectedLayer = l;

            if (selectedLayerUpdated != null)
            {
                selectedLayerUpdated();
            }

            // The prefix follows the layer just selected; for example, leiding option "DWA"
            // becomes "OT_DWA" on the designed-state layer and "BT_DWA" on every other layer.
            if (GetCurLayer().titel == PlanView.ontworpenToestandStr)
            {
                this.CurrentToolPrepend = "OT_";
            }
            else
            {
                this.CurrentToolPrepend = "BT_";
            }
        }

        /// <summary>
        /// Moves the item at iA so it lands before the item that was at iB. Example: [A,B,C,D] with
        /// iA 1 and iB 3 removes B to get [A,C,D], lowers newIndex to 2 because the removal shifted
        /// later items, and inserts to give [A,C,B,D].
        /// </summary>
        public void MoveItem(ref List<Layer> lijst, int iA, int iB)
        {
            int oldIndex = iA;
            int newIndex = iB;


            Layer item = lijst[oldIndex];
            lijst.RemoveAt(oldIndex);

            if (newIndex > oldIndex)
            {
                newIndex--;
            }
            lijst.Insert(newIndex, item);
        }

        /// <summary>
        /// Searches the children of every layer in the tree for l and removes it from its parent;
        /// rootLayer has no parent and is never removed, and an unknown layer leaves the tree
        /// unchanged.
        /// </summary>
        public void RemoveLayer(Layer l)
        {
            Layer parent = null;
            int index = -1;
            foreach (var child in GetOrderedLayerList())
            {
                for (int i = 0; i < child.children.Count; i++)
                {
                    if (child.children[i] == l)
                    {
                        index = i;
                        parent = child;
                        break;
                    }
                }
            }

            if (parent != null)
            {
                parent.children.RemoveAt(index);
            }
        }

        /// <summary>
        /// Moves l one place among its siblings. Up swaps it with the previous sibling; down passes
        /// index + 2 because MoveItem subtracts one after removing, e.g. index 1 in [A,B,C] becomes
        /// MoveItem(1,3) and gives [A,C,B]. At either end nothing moves.
        /// </summary>
        public void LayerMoveInParent(Layer? l, bool up = true)
        {
            if (up == true)
            {
                Layer parent = null;
                int index = -1;
                foreach (var child in GetOrderedLayerList())
                {
                    for (int i = 0; i < child.children.Count; i++)
                    {
                        if (child.children[i] == l)
                        {
                            index = i;
                            parent = child;
                            break;
                        }
                        
                    }
                }

                if (parent != null && index > 0)
                {
                    MoveItem(ref parent.children, index, index - 1);
                }
            }
            else
            {
                Layer parent = null;
                int index = -1;
                foreach (var child in GetOrderedLayerList())
                {
                    for (int i = 0; i < child.children.Count; i++)
                    {
                        if (child.children[i] == l)
                        {
                            index = i;
                            parent = child;
                            break;
                        }

                    }
                }

                if (parent != null && index < parent.children.Count - 1)
                {
                    MoveItem(ref parent.children, index, index + 2);
                }

            }
        }

        /// <summary>
        /// Serializes the plan: only layers with shouldSave (the overview layers are left out),
        /// each layer's own JSON embedded raw, image resource keys, tile flag, date and origin.
        /// </summary>
        public string ToJSON()
        {
            List<JRaw> layers = new List<JRaw>();
            foreach (Layer l in rootLayer.children)
            {
                if (l.shouldSave)
                {
                    layers.Add(new JRaw(l.ToJSON()));
                }
            }

            List<string> l_resources = new List<string>();
            foreach (var item in imageResources.resources)
            {
                l_resources.Add(item.Key);
            }

            // homePos is saved only when it came from a plausible address; otherwise the origin
            // read from the loaded JSON is kept, so attaching a bad address does not erase it. A
            // null origin is written as JSON null.
            var originToSave = (originKnown) ? homePos : savedOrigin;

            return JsonConvert.SerializeObject(new
            {
                layers = layers,
                imageResources = l_resources,
                showGRB_Tiles = this.showGRB_Tiles,
                datumStr = Global.DateTime2DateStr(datum),
                origin = originToSave == null ? null : new
                {
                    x = originToSave.x,
                    y = originToSave.y,
                },
            });
        }

        /// <summary>
        /// Keeps only the plan record; rootLayer stays empty and Draw returns early until layers
        /// are added, for example by Setup.
        /// </summary>
        public PlanView(Plan providedPlanData)
        {
            this.planData = providedPlanData;
        }

        /// <summary>
        /// Rebuilds a plan from ToJSON output. The "layers" array must exist and hold at least one
        /// layer, because the first one is selected at the end.
        /// </summary>
        public PlanView(string JSON, ImageResources res)
        {
            rootLayer.children.Clear();

            imageResources = res;

            JObject jo = JObject.Parse(JSON);
            JArray? joLayers = (JArray)jo["layers"];
            foreach (JToken jt in joLayers)
            {
                rootLayer.children.Add(new Layer(jt.ToString(), this));
            }

            // A missing flag reads as false, so plans without it do not show map tiles.
            this.showGRB_Tiles = DataHelpers.GetBool(jo, "showGRB_Tiles", false);

            string datumStr = DataHelpers.GetString(jo, "datumStr", "");
            this.datum = Global.DateStr2DateTime(datumStr);

            // The origin is read only when both x and y are present, as decimals to keep
            // Lambert-72 precision; otherwise savedOrigin stays null and AttachToAddress falls
            // back to the GRB origin.
            if (jo["origin"] is JObject originObj && originObj["x"] != null && originObj["y"] != null)
            {
                this.savedOrigin = new MapVec(originObj.Value<decimal>("x"), originObj.Value<decimal>("y"));
            }

            // Besides selecting the first layer, this runs SetSelectedLayer's escape handling,
            // visibility switch and prefix choice.
            SetSelectedLayer(rootLayer.children[0]);
        }

        /// <summary>
        /// Links the plan to an address and makes the address the new homePos. Because stored
        /// content is relative to the origin it was drawn at, a small address change shifts the
        /// content so it stays at the same Lambert-72 place.
        /// </summary>
        public void AttachToAddress(Address address)
        {
            this.addressData = address;

            MapVec addressPos = new MapVec(address.L72X, address.L72Y);
            // An implausible address still becomes homePos, so conversions use it, but nothing is
            // moved and originKnown becomes false, which makes ToJSON keep the earlier origin.
            if (!IsPlausibleLambert72(addressPos))
            {
                this.homePos = addressPos;
                this.originKnown = false;
                return;
            }

            // The coordinates stored with the drawing are positions of the drawing's *content*,
            // expressed relative to the origin it was created at - not relative to the address.
            // So a change of the linked address must realign the content, otherwise the drawing
            // points to a place other than where it was drawn.
            MapVec origin = this.savedOrigin ?? GetGRBOrigin();

            // The origin is the one saved in the plan JSON or, failing that, the homePos stored in
            // the background GRB data; with neither, or an implausible one, the address is taken
            // over without moving anything.
            if (origin != null && IsPlausibleLambert72(origin))
            {
                float offset = origin.DistanceTo(addressPos);

                // Shifts of 5 cm or less are ignored, up to 100 m the content is moved, and beyond
                // that nothing moves but homePos still changes. Example: origin
                // 150000.00/200000.00 and address 150000.30/200000.40 is 0.5 m apart, so
                // MoveContents runs.
                if (offset > 0.05f && offset <= MaxRealignMeters)
                {
                    MoveContents(origin, addressPos);
                    Log.Information("[PlanOrigin] Plan {PlanId} realigned to address {AddressId}: moved {Dx:0.00} m, {Dy:0.00} m",
                        this.planData?.Id, address.Id, origin.x - addressPos.x, origin.y - addressPos.y);
                    PerfMetrics.Count("plan.origin.realigned");
                }
                else if (offset > MaxRealignMeters)
                {
                    Log.Information("[PlanOrigin] Plan {PlanId} not realigned to address {AddressId}: origin is {Offset:0} m away",
                        this.planData?.Id, address.Id, offset);
                    PerfMetrics.Count("plan.origin.toofar");
                }
            }

            // Reached for every plausible address, including the too-far case, so content is from
            // then on read relative to the address.
            this.homePos = addressPos;
            this.originKnown = true;
        }

        /// <summary>
        /// Moves the plan so its origin ends up at the given address - including its content
        /// and its generated parcel map - while keeping the relative layout.
        /// </summary>
        public void RebaseTo(Address address)
        {
            // Unlike AttachToAddress there is no distance limit: content moves from the current
            // homePos to the address whenever the old origin is known and the address is
            // plausible.
            MapVec addressPos = new MapVec(address.L72X, address.L72Y);

            if (originKnown && IsPlausibleLambert72(addressPos))
            {
                MoveContents(homePos, addressPos);
            }

            this.addressData = address;
            this.homePos = addressPos;
            // originKnown follows the new address, so a rebase onto an implausible address makes
            // ToJSON fall back to the loaded origin.
            this.originKnown = IsPlausibleLambert72(addressPos);
        }

        /// <summary>
        /// Translates all drawn content by the offset between the two origins, so it keeps pointing
        /// at the same place in Lambert-72. Also updates the plan's map origin.
        /// </summary>
        private void MoveContents(MapVec from, MapVec to)
        {
            // metres to drawing units (1 unit = 10 mm), with the world y axis flipped
            MapVec deltaMeters = (from - to) * 0.1m * 1000m;
            // 0.1 × 1000 = 100 world units per metre. Example: from − to = (0.3, −0.4) m gives
            // (30, −40), and the y flip makes the shift (30, 40) world units, which keeps each
            // point at the same Lambert-72 place once homePos becomes 'to'.
            Vec2f delta = new Vec2f((float)deltaMeters.x, (float)(-deltaMeters.y));

            // Every top-level layer is moved recursively, including the background, so GRB
            // geometry and drawing keep their relative positions.
            foreach (Layer layer in this.rootLayer.children)
            {
                MoveLayer(layer, delta);
            }

            // The homePos inside the stored GRB JSON is rewritten so GetGRBOrigin returns the new
            // origin. The new string also makes SmartPrintAreaInput reparse. A parse failure is
            // only logged; the content has already moved.
            var background = FindLayer(PlanView.backgroundStr, LayerType.background);
            if (background != null && background.OriginalGRBData != null)
            {
                try
                {
                    var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(background.OriginalGRBData);
                    if (data != null && data.ContainsKey("homePos"))
                    {
                        data["homePos"] = to.toJSON();
                        background.OriginalGRBData = JsonConvert.SerializeObject(data);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[PlanOrigin] Could not update the map origin of plan {PlanId}", this.planData?.Id);
                }
            }
        }

        private static void MoveLayer(Layer layer, Vec2f offset)
        {
            // Moves this layer's own items, then recurses depth-first into every child layer with
            // the same offset.
            layer.items.DoMove(offset);

            foreach (Layer child in layer.children)
            {
                MoveLayer(child, offset);
            }
        }

        /// <summary>
        /// Reads the homePos that InsertGRBItems stored with the raw GRB data; no background layer,
        /// no data, no key or unparsable JSON all give null.
        /// </summary>
        private MapVec GetGRBOrigin()
        {
            var background = FindLayer(PlanView.backgroundStr, LayerType.background);
            if (background == null || background.OriginalGRBData == null)
            {
                return null;
            }

            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(background.OriginalGRBData);
                if (data != null && data.TryGetValue("homePos", out string packed))
                {
                    return MapVec.FromJSON(packed);
                }
            }
            catch (Exception)
            {
                // ignore and fall back to "not known"
            }
            return null;
        }

        /// <summary>
        /// Lambert-72 coordinates in the Belgian plane are never negative and always a
        /// few hundred kilometres at most. Anything outside that range is junk and must
        /// not be used to overwrite a previously known origin.
        /// </summary>
        private static bool IsPlausibleLambert72(MapVec p)
        {
            // Bounds are exclusive and in metres. Example: (0,0) from an unset address is
            // rejected, while (152000, 212000) is accepted.
            return p.x > 10000m && p.x < 320000m && p.y > 10000m && p.y < 260000m;
        }

        /// <summary>
        /// Overrides existing text to other text. Must be called on the printable copy.
        /// </summary>
        public void RenderVariables()
        {
            // Only visible layers are scanned, so placeholders on hidden layers stay as they are.
            foreach (Layer layer in GetOrderedLayerRenderList())
                for (int i = 0; i < layer.items.tekstobjs.Count; i++)
                {
                    var textItem = layer.items.tekstobjs[i];
                    // Placeholders must make up the whole text, so "{klantAdres}" becomes a
                    // two-line street and postcode address, while a text with other words around
                    // it is left alone. The address of childPlan, the plan being printed, is used.
                    if (textItem.text == "{klantAdres}")
                    {
                        Address adres = childPlan.addressData;

                        textItem.SetText(textItem.text.Replace("{klantAdres}", $"{adres.Street} {adres.Number}\n{adres.PostCode} {adres.Municipality}"));
                    }
                    else if (textItem.text == "{datum}")
                    {
                        string datumStr = "";
                        // Without a date the placeholder becomes an empty text; the format is
                        // day/month/four-digit year.
                        if (childPlan.datum.HasValue)
                        {
                            datumStr = childPlan.datum.Value.ToString("dd/MM/yyyy");
                        }
                        textItem.SetText(textItem.text.Replace("{datum}", datumStr ?? ""));
                    }
                    else if (textItem.text == "{projectRef}")
                    {
                        Project project = childPlan.projectData;
                        // Without a project the placeholder text is left unchanged.
                        if (project != null)
                        {
                            textItem.SetText(textItem.text.Replace("{projectRef}", project.Number ?? ""));
                        }
                    }
                    else if (textItem.text == "{klantAdresPerceel}")
                    {
                        Address adres = childPlan.addressData;
                        textItem.SetText(textItem.text.Replace("{klantAdresPerceel}", adres.GetLotNr() ?? ""));
                    }
                    else if (textItem.text == "{revisie}")
                    {
                        // The whole text is replaced by the revision suffix of the printed plan.
                        textItem.SetText(Revisions.Suffix(childPlan.planData));
                    }
                    else if (textItem.text.Contains("{schaal}"))
                    {
                        // When the setting is off, the entire text is cleared, not only the
                        // placeholder.
                        if (!LocalStorage.ConfigService.GetBoolByKey("showScalePDF", defaultValue: true))
                        {
                            textItem.SetText("");   // weg als de Bralatra-instelling uit staat
                        }
                        else
                        {
                            string schaalStr = CalculatePrintScale();
                            textItem.SetText(textItem.text.Replace("{schaal}", schaalStr));
                        }
                    }
                }
        }

        /// <summary>
        /// Calculates the printed ratio number (The X in "1:X") for the current afdruk preview.
        /// 
        /// Concept:
        /// - Drawing scale (100) converts one drawing unit (10 mm) to mm factor is 10mm = 1 BUT we need MM -> later
        /// - Print area (W / 0.2) converts the selected afdrukbereik size to A3 proof size.
        ///</summary>
        public string CalculatePrintScale()
        {
            // A custom scale wins and is rounded, e.g. 99.6 gives "1:100"; Math.Round rounds
            // halves to even, so 2.5 gives 2.
            if (childPlan != null && childPlan.useCustomScale && childPlan.customScaleValue > 0)
            {
                int custom = (int)Math.Round(childPlan.customScaleValue);
                return $"1:{custom}";
            }

            // Without a print area, a child plan or a page, the text falls back to "1:1".
            AfdrukObject afdrukObj = FindAfdrukObject();
            if (afdrukObj == null || childPlan == null)
            {
                return "1:1";
            }

            if (afdrukTemplate.GetPagina() == null)
            {
                return "1:1";
            }

            Vec2f rangeVec = childPlan.GetAfdrukBereik().GetSize();     // in meter

            // Example: a print area 2000 units wide gives 20000; an afdruk object with W 1000
            // gives 200, so factorX is 100. The larger of the two factors becomes the ratio, here
            // "1:100".
            float rangeWidthMM = rangeVec.x * 10;                       // meter -> mm
            float rangeHeightMM = rangeVec.y * 10;                      // meter -> mm

            float a3WidthMM = afdrukObj.W * 0.2f;                       // cm -> mm
            float a3HeightMM = afdrukObj.H * 0.2f;                      // cm -> mm

            // The required zoom factor in drawn space (1 draw unit = 10 mm)
            float factorX = rangeWidthMM / a3WidthMM;
            float factorY = rangeHeightMM / a3HeightMM;

            int rawScale = (int)Math.Round(Math.Max(factorX, factorY));

            // Ratios under 1 are raised to 1, so a tiny range never prints as "1:0".
            if (rawScale < 1)
            {
                rawScale = 1;
            }

            return "1:" + rawScale;
        }

        /// <summary>
        /// Traverses through the drawing and collects images.
        /// </summary>
        public List<string> GetAllUsedImages()
        {
            // Every layer in the tree is scanned, and duplicates are kept. The result
            // has one entry per image object.
            List<string> lijst = new List<string>();

            foreach (var child in GetOrderedLayerList())
                foreach (var imgObj in child.items.imageobjs)
                {
                    lijst.Add(imgObj.resourceID);
                }

            return lijst;
        }

        public PlanView()
        {
            
        }

        public void SetCurrentImageID(string s)
        {
            this.currentImageID = s;
        }

        public void SetCurrentPictogramID(string s)
        {
            this.currentPictogramID = s;
        }

        /// <summary>
        /// Changing to select or lookAtRotation discards previews; other switches keep an
        /// unfinished line or curve. doRefresh false changes the tool without raising
        /// curToolChanged.
        /// </summary>
        public void SetTool(PlanTool t, bool doRefresh = true)
        {
            curTool = t;

            if (curTool == PlanTool.select || curTool == PlanTool.lookAtRotation)
            {
                ResetPreviewObjects();
            }

            if (doRefresh && curToolChanged != null) { curToolChanged(); }
        }

        /// <summary>
        /// Removes only the current layer's selected items, returns to select, then saves the
        /// checkpoint after the removal. TriggerMouseMoveRefresh reruns MouseMove at the last
        /// cursor position so snap and hover state no longer refer to deleted objects.
        /// </summary>
        public void DoDelete()
        {
            GetCurLayer().items.RemoveSelected();
            SetTool(PlanTool.select);

            CheckpointManager.MakeCheckpoint(this);

            isDirty = true;
            TriggerMouseMoveRefresh();
        }

        /// <summary>
        /// The selection is serialized to the custom "LayerItems" clipboard format before DoDelete
        /// removes it, so DoPaste can restore it.
        /// </summary>
        public void DoCut()
        {
            Clipboard.Clear();

            string data = GetCurLayer().items.GetSelected().ToJSON();
            Clipboard.SetData("LayerItems", data);

            DoDelete();
        }

        /// <summary>
        /// copyAll serializes the whole current layer instead of the selection; toClipboard false
        /// only returns the JSON.
        /// </summary>
        public string DoCopy(bool copyAll = false, bool toClipboard = true)
        {
            LayerItems li = new LayerItems();

            if (copyAll)
            {
                li = GetCurLayer().items;
            }
            else
            {
                li = GetCurLayer().items.GetSelected();
            }

            string data = li.ToJSON();

            if (toClipboard)
            {
                Clipboard.Clear();
                Clipboard.SetData("LayerItems", data);
            }

            return data;
        }

        /// <summary>
        /// fromJson takes priority over the clipboard. With moveToCursor the pasted items are
        /// centred on the cursor and the layer's own items are deselected, so the pasted items
        /// stand out as the new selection; without it they keep their stored positions.
        /// </summary>
        public void DoPaste(string? fromJson = null, bool moveToCursor = true)
        {
            if (Clipboard.ContainsData("LayerItems") || fromJson != null)
            {
                string data = "";
                if (fromJson != null)
                {
                    data = fromJson;
                }
                else
                {
                    data = (string)Clipboard.GetData("LayerItems");
                }

                LayerItems src = new LayerItems(data, this);
                if (moveToCursor)
                {
                    src.SelectAll();
                    Vec2f diff = src.GetCenter();
                    src.DoMove(cursorWorld - diff);
                    GetCurLayer().items.DeSelectAll();
                }
                
                GetCurLayer().items.AddItems(src);

                // The pasted objects are reported as the selection.
                selectionChanged(src.GetAllObjects());
            }

            CheckpointManager.MakeCheckpoint(this);
            this.isDirty = true;
        }

        /// <summary>
        /// Rotates the selection about its centre; the last argument is true only when grid
        /// snapping is on and exactly one item is selected.
        /// </summary>
        public void DoRotate(float ang)
        {
            LayerItems curItems = GetCurLayer().items.GetSelected();
            curItems.DoRotate(curItems.GetCenter(), ang, this.isSnapToGrid && curItems.GetCount() == 1);

            this.isDirty = true;
        }

        /// <summary>
        /// Prepares the selected items of the current layer for moving, rotating or scaling before
        /// listeners hear of them, then marks the view for repaint.
        /// </summary>
        public void SetSelectionChanged()
        {
            LayerItems selectedlis = GetCurLayer().items.GetSelected();
            selectedlis.PrepareAllForManipulation();

            List<object> lis = null;
            lis = selectedlis.GetAllObjects();

            if (selectionChanged != null)
            {
                selectionChanged(lis);
            }

            isDirty = true;
        }

        /// <summary>
        /// Recreates the bitmap and Skia surface for a new canvas size. The bitmap is cleared
        /// first, so a zero or negative size leaves none and Draw does nothing.
        /// </summary>
        public void SetSize(int width, int height, double dpi = 96)
        {
            bitmap = null;

            DPI = dpi;

            if (width > 0 && height > 0)
            {
                int diffX = width - this.W;
                int diffY = height - this.H;

                // when resizing, ratain the view in the center instead of the top left corner
                Vec2f diff = new Vec2f(diffX, diffY);
                // Keeps the view centre fixed: the screen centre moves by half the size change.
                // Example: width 800 → 1000 at scale 0.5 moves the centre 100 px, which is 200
                // world units of pan.
                pan += diff * 0.5f / scale;

                W = width;
                H = height;

                // Bgra32 in WPF matches Skia's Bgra8888 with premultiplied alpha, and the row
                // stride is width × 4 bytes, so Skia draws straight into the bitmap's back buffer;
                // the old surface is disposed before the new one replaces it.
                bitmap = new System.Windows.Media.Imaging.WriteableBitmap(width, height, dpi, dpi, System.Windows.Media.PixelFormats.Bgra32, BitmapPalettes.Halftone256Transparent);

                surface?.Dispose();
                var imageInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                surface = SKSurface.Create(imageInfo, bitmap.BackBuffer, width * 4);
                canvas = surface.Canvas;

                isDirty = true;
            }
        }

        /// <summary>
        /// Returns the AABB of the afdrukbereik bounds in world units (1 unit = 10 mm).
        /// </summary>
        public AABB GetAfdrukBereik()
        {
            // Starts from a reset box so that, without a usable print object, the extent of the
            // current layer's items is returned instead.
            AABB retVal = new AABB();
            retVal.ResetMinMax();

            var afdrukObj = FindAfdrukObject();
            if (afdrukObj != null)
            {
                afdrukObj.CalcBoundingRect();
                retVal = afdrukObj.boundingRect.GetAABB();
            }

            if (retVal.isValid)
            {
                return retVal;
            }

            return GetCurLayer().items.GetAABB();
        }

        /// <summary>
        /// Only objects of type "afdrukbereik" count, so a "legende" object is never returned.
        /// Layers are searched in GetOrderedLayerList order, later tree positions first, and the
        /// first hit wins.
        /// </summary>
        public AfdrukObject FindAfdrukObject()
        {
            foreach (Layer layer in GetOrderedLayerList())
            {
                foreach (AfdrukObject afdrukObj in layer.items.afdrukobjs)
                {
                    if (afdrukObj.objtype == "afdrukbereik")
                    {
                        return afdrukObj;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sets position and size to the parcel rectangle; unlike ApplySmartAfdrukbereik it leaves
        /// the angle as it was. Without a print object it does nothing.
        /// </summary>
        public void SetAfdrukbereikForPerceel(Lot perceel, float margin)
        {
            AfdrukObject afdrukObj = FindAfdrukObject();
            if (afdrukObj == null)
            {
                return;
            }

            var rect = AfdrukbereikForPerceel(perceel, margin);
            afdrukObj.pos.x = rect.Item1;
            afdrukObj.pos.y = rect.Item2;
            afdrukObj.W = rect.Item3;
            afdrukObj.H = rect.Item4;

            isDirty = true;
        }

        /// <summary>
        /// Margin in metres around the parcel for the default print area.
        /// </summary>
        public const float PerceelMarginMeters = 0.5f;

        /// <summary>Previous margin in metres (legacy), still recognised as a default print area.</summary>
        private const float OldPerceelMarginMeters = 3f;

        /// <summary>
        /// The parcel-sized print area in Lambert-72 centimetres, exactly as
        /// <see cref="SetAfdrukbereikForPerceel"/> would set it.
        /// </summary>
        private (float x, float y, int w, int h) AfdrukbereikForPerceel(Lot perceel, float margin)
        {
            // Example with homePos 152000/212000 and margin 0.5 m: a parcel from x 152010 to
            // 152030 and up to y 212005 gives x (10 − 0.5) × 100 = 950, y (5 + 0.5) × −100 = −550
            // (top edge, y flipped), and 20 m width becomes 2100 units.
            AABB boundingBox = perceel.geometry.boundingBox.GetAABB(new Vec2f());
            Vec2f size = (boundingBox.GetSize() + new Vec2f(margin, margin) * 2) * 100.0f;

            return (
                (boundingBox.min.x - homePos.ToVec2f().x - margin) * 100.0f,
                (boundingBox.max.y - homePos.ToVec2f().y + margin) * -100.0f,
                (int)size.x,
                (int)size.y
            );
        }

        /// <summary>
        /// Sets the area that exports render, based on the parcel (or empty when there is none).
        /// <para>
        /// <c>SetAfdrukbereikForPerceel</c> cost 0.5 m in each direction (was 3 m)
        /// </para>
        /// <para>
        /// While nothing is drawn the afdrukbereik is only the generated starting
        /// point, so it keeps following the parcel: re-linking the address or
        /// re-importing a parcel refreshes it. The moment the drawings have
        /// content it is left exactly as the user put it.
        /// </para>
        /// </summary>
        public bool UpdateDefaultAfdrukbereik(Lot perceel = null)
        {
            // Refreshes the print area only while it is still a generated default; it returns true
            // only when ApplySmartAfdrukbereik changed it.
            AfdrukObject afdrukObj = FindAfdrukObject();
            if (afdrukObj == null || this.totaalPlanMode || this.afdrukTemplateMode)
            {
                return false;
            }

            perceel ??= LotOfAddress();            

            // Every condition must hold: a known parcel geometry, an unrotated area, both state
            // layers empty, and an area still equal, within 1 unit, to the parcel rectangle with
            // either the old 3 m or the current 0.5 m margin. Any other area counts as user-set
            // and is kept.
            if (perceel?.geometry == null || afdrukObj.angle != 0
                || !IsCompletelyEmptyBTandOT()
                || !(SameRect(afdrukObj, AfdrukbereikForPerceel(perceel, OldPerceelMarginMeters))
                     || SameRect(afdrukObj, AfdrukbereikForPerceel(perceel, PerceelMarginMeters))))
            {
                return false;
            }

            return ApplySmartAfdrukbereik(perceel);
        }

        /// <summary>
        /// Sets the print area from SmartPrintArea, or from the parcel with a 0.5 m margin when
        /// that fails, and returns whether anything changed. With neither, the area is left
        /// untouched and false is returned.
        /// </summary>
        public bool ApplySmartAfdrukbereik(Lot perceel = null)
        {
            AfdrukObject afdrukObj = FindAfdrukObject();
            
            if (afdrukObj == null)
            {
                return false;
            }

            perceel ??= LotOfAddress();

            // SMART RECTANGLE SIZING

            (float x, float y, int w, int h) wanted;
            SmartPrintArea.Result smart = null;

            try
            {
                // Any exception from the computation is logged and treated as no result, so the
                // parcel fallback still applies.
                smart = SmartPrintArea.Compute(SmartPrintAreaInput(perceel));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PrintArea] Smart print area failed for plan {PlanId}", this.planId);
            }

            if (smart != null)
            {
                SmartPrintArea.Box box = smart.Area;
                MapVec home = this.homePos;
                // Metres relative to homePos times 100, with y flipped and taken from the box's
                // top edge. Example: MinX 152005 with home x 152000 gives 500; MaxY 212030 with
                // home y 212000 gives −3000; 40.004 m width rounds to 4000.
                wanted = (
                    (float)((box.MinX - (double)home.x) * 100.0),
                    (float)((box.MaxY - (double)home.y) * -100.0),
                    (int)Math.Round(box.Width * 100.0),
                    (int)Math.Round(box.Height * 100.0)
                );
            }
            else if (perceel?.geometry != null)
            {
                wanted = AfdrukbereikForPerceel(perceel, PerceelMarginMeters);  // parcel with margin
            }
            else
            {
                return false; // nothing useful known: keep the user's area untouched
            }

            // A rotated area always counts as changed; the values are written even when they match
            // within 1 unit, so small drifts are replaced.
            bool changed = !SameRect(afdrukObj, wanted) || afdrukObj.angle != 0;

            afdrukObj.pos.x = wanted.x;
            afdrukObj.pos.y = wanted.y;
            afdrukObj.W = wanted.w;
            afdrukObj.H = wanted.h;
            afdrukObj.angle = 0;

            if (changed)
            {
                isDirty = true;
                Log.Information("[PrintArea] Plan {PlanId}: {Kind} {W}x{H} m (street edges {Street}, buildings {Buildings}, drawing {Drawing})",
                    this.planId, smart != null ? "smart" : "parcel",
                    wanted.w / 100.0, wanted.h / 100.0,
                    smart?.StreetEdges ?? 0, smart?.Buildings ?? 0, smart?.UsedDrawing ?? false);
            }

            return changed;
        }

        /// <summary>
        /// Compares position and size with a tolerance of 1 world unit (10 mm), which absorbs float
        /// rounding and the int sizes.
        /// </summary>
        private static bool SameRect(AfdrukObject a, (float x, float y, int w, int h) r)
        {
            return Math.Abs(a.pos.x - r.x) <= 1f && Math.Abs(a.pos.y - r.y) <= 1f
                   && Math.Abs(a.W - r.w) <= 1f && Math.Abs(a.H - r.h) <= 1f;
        }

        /// <summary>
        /// Parses the parcel stored with the linked address; no address, no parcel JSON or a parse
        /// error all give null, and errors are only logged.
        /// </summary>
        private Lot LotOfAddress()
        {
            try
            {
                string json = this.addressData?.LotJson;
                return string.IsNullOrEmpty(json) ? null : Global.wmtsService.GetLotFromJSON(json);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PrintArea] Could not read the parcel of plan {PlanId}", this.planId);
                return null;
            }
        }

        /// <summary>
        /// Assembles <see cref="SmartPrintArea"/>'s pure function from what this plan
        /// knows, in Lambert-72 metres (x east, y north). The street that
        /// will extend the framed edge only exists as a drawn road, so the layers are read
        /// too: a current road polygon, the surveyed road axis, or the GRB thoroughfare area.
        /// </summary>
        public SmartPrintArea.Input SmartPrintAreaInput(Lot perceel)
        {
            // Fills the SmartPrintArea input: address point, parcel box, GRB parcels, buildings,
            // annexes and roads, and the drawn extent, all in Lambert-72 metres.
            SmartPrintArea.Input input = new SmartPrintArea.Input();

            MapVec home = this.homePos;
            input.AddressPoint = new SmartPrintArea.P((double)home.x, (double)home.y);

            IList<MapVec> lotPoints = perceel?.geometry?.boundingBox?.coordinates;
            if (lotPoints != null && lotPoints.Count > 0)
            {
                input.LotBox = SmartPrintArea.Box.Of(lotPoints.Select(c => new SmartPrintArea.P((double)c.x, (double)c.y)));
            }

            string grbJson = FindLayer(backgroundStr, LayerType.background)?.OriginalGRBData;
            if (grbJson != null)
            {
                // A new parse happens only when a different string instance is stored;
                // InsertGRBItems and MoveContents always assign new strings, so their changes are
                // picked up while repeated calls reuse the parse.
                if (!ReferenceEquals(grbJson, smartGrbSource))
                {
                    GRBData parsed = new GRBData();
                    parsed.FetchAllFromJSON(grbJson);
                    smartGrb = parsed;
                    smartGrbSource = grbJson;
                }

                // Polygon 0 is the outer ring; holes and detached parts are ignored.
                input.Parcels = OuterRings(smartGrb.ADP);
                input.Buildings = OuterRings(smartGrb.GBG);
                input.Annexes = OuterRings(smartGrb.GBA);
                input.Roads = OuterRings(smartGrb.WBN);
            }

            AABB drawn = DrawnBounds();
            if (drawn.isValid)
            {
                // World units back to metres: /100 and added to homePos, with y flipped, so the
                // box's south edge comes from the drawing's largest world y. Example: world y
                // 0..500 with home y 212000 gives 211995..212000.
                input.Drawing = new SmartPrintArea.Box(
                    (double)home.x + drawn.min.x / 100.0, (double)home.y - drawn.max.y / 100.0,
                    (double)home.x + drawn.max.x / 100.0, (double)home.y - drawn.min.y / 100.0);
            }

            return input;
        }

        // The outer rings (polygon 0) of a feature collection as plain points.
        internal static List<List<SmartPrintArea.P>> OuterRings(FeatureCollection fc)
        {
            // A missing feature collection gives an empty list instead of null, so SmartPrintArea
            // always receives lists.
            if (fc == null) return new List<List<SmartPrintArea.P>>();

            return fc.GetPolygons()
                .Where(r => r.nr == 0)
                .Select(r => r.coordinates.Select(c => new SmartPrintArea.P((double)c.x, (double)c.y)).ToList())
                .ToList();
        }

        /// <summary>
        /// Extent of the drawn content in world units (1 = 10 mm), both states, its own
        /// background excluded. Each item is guarded separately: one whose bounds cannot be
        /// computed just contributes nothing, so this never throws away the rest.
        /// </summary>
        public AABB DrawnBounds()
        {
            // Grows one box over both state layers. Point widens it per coordinate, and Rect
            // computes an item's bounding rect and absorbs it, logging and skipping any item whose
            // calculation throws.
            AABB box = new AABB();

            void Point(Vec2f p)
            {
                box.min.x = Math.Min(box.min.x, p.x);
                box.min.y = Math.Min(box.min.y, p.y);
                box.max.x = Math.Max(box.max.x, p.x);
                box.max.y = Math.Max(box.max.y, p.y);
                // Point marks the box valid the first time any coordinate is absorbed.
                box.isValid = true;
            }

            void Rect(Action calc, Func<BoundingRect> rect)
            {
                try
                {
                    calc();
                    AABB r = rect().GetAABB();
                    if (r.isValid)
                    {
                        Point(r.min);
                        Point(r.max);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[PrintArea] Bounds of an item failed");
                }
            }

            // The reset runs before any Point call; the local functions are only declared above,
            // not run.
            box.ResetMinMax();

            // the existing and the designed state each keep their drawing on their own layer
            foreach (Layer l in new Layer[] { GetBTLayer(), GetOTLayer() })
            {
                LayerItems layerItems = l?.items;
                if (layerItems == null)
                {
                    continue;
                }

                // Lines contribute their endpoints, and null endpoints or positions are skipped.
                foreach (LineObject ln in layerItems.lineobjs)
                {
                    foreach (DotObject e in ln.endpoints ?? Array.Empty<DotObject>())
                    {
                        if (e?.pos != null) Point(e.pos);
                    }
                }

                foreach (PolygonObject po in layerItems.polygonobjs)
                {
                    // raw coordinates: holes and legacy shells can self-intersect, where
                    // the grid-clipped BoundingRect comes back empty
                    foreach (LineObject s in po.segments ?? Array.Empty<LineObject>())
                    {
                        foreach (DotObject e in s?.endpoints ?? Array.Empty<DotObject>())
                        {
                            if (e?.pos != null) Point(e.pos);
                        }
                    }
                }

                // Curves contribute their control points, so a bulging curve segment can lie
                // slightly outside the box.
                foreach (CurveObject c in layerItems.curveobjs)
                {
                    foreach (Vec2f p in c.controlPoints)
                    {
                        Point(p);
                    }
                }

                // Dots, texts and images need CalcBoundingRect before their rect is read; Rect
                // wraps both calls so one failing item cannot abort the whole extent.
                foreach (DotObject d in layerItems.dotobjs)     Rect(() => d.CalcBoundingRect(), () => d.boundingRect);
                foreach (TekstObject t in layerItems.tekstobjs) Rect(() => t.CalcBoundingRect(), () => t.boundingRect);
                foreach (ImageObject i in layerItems.imageobjs) Rect(() => i.CalcBoundingRect(), () => i.boundingRect);
            }

            return box;
        }

        /// <summary>
        /// Zooms so that the afdrukbereik fits with margins inside the view.
        /// </summary>
        public void DoZoomFitAfdrukbereik(bool withDPIScaling = true)
        {
            // Fits the print area to the view with no border and turns custom scale mode off.
            AABB afdrukBereik = GetAfdrukBereik();
            Vec2f afdrukSize = afdrukBereik.GetSize();
            Vec2f viewSize = new Vec2f(this.W, this.H);

            if (withDPIScaling)
            {
                viewSize *= Global.GetDPIScale();
            }

            // Example: an area of 4000 × 3000 units in a 1000 × 600 view gives sx 4 and sy 5, so
            // scale 0.2 fits the taller side exactly.
            float sx = afdrukSize.x / viewSize.x;
            float sy = afdrukSize.y / viewSize.y;

            float maxScale = Math.Max(sx, sy);

            scale = (1f) / (maxScale);

            pan = new Vec2f();

            // With pan at zero this is the world point under the screen centre; pan = that point −
            // area centre puts the area centre at the screen centre. With DPI scaling the centre
            // pixel is scaled too.
            Vec2f targetTopLeft = Screen2World(new Vec2f(this.W / 2, this.H / 2));

            if (withDPIScaling)
            {
                targetTopLeft = Screen2World(new Vec2f(this.W / 2, this.H / 2) * Global.GetDPIScale());
            }

            Vec2f center = afdrukBereik.GetCenter();

            pan = targetTopLeft - center;

            // When you switch to "Standaard" afdruk -> reset custom scale mode
            this.useCustomScale = false;
            this.customScaleValue = 0;

            isDirty = true;
        }

        /// <summary>
        /// Absorbs every layer, hidden, background and overview ones included.
        /// </summary>
        public AABB GetTotalAABB()
        {
            AABB retVal = new AABB();
            retVal.ResetMinMax();

            foreach (Layer l in GetOrderedLayerList())
            {
                retVal.Absorb(l.items.GetAABB());
            }

            return retVal;
        }

        /// <summary>
        /// Fits all content, or the page in template mode, leaving borderSize of the view free on
        /// each side; 0.1 fills 80% of the limiting dimension. Returns the box and the size that
        /// was fitted.
        /// </summary>
        public (AABB boundingBox, Vec2f viewSize) DoZoomFit(float borderSize = 0.1f)
        {
            AABB boundingBox;
            if (afdrukTemplateMode)
            {
                boundingBox = pageBounds;
            }
            else
            {
                boundingBox = GetTotalAABB();
            }

            Vec2f size = boundingBox.GetSize();
            
            // keep a minimum viewport size (except in template mode) to avoid dividing by zero
            if (!afdrukTemplateMode)
            {
                // Outside template mode the fitted size is at least 200 × 200 units (2 m), so an
                // empty or tiny drawing does not zoom to extreme scales. Example: content 50 × 10
                // becomes 200 × 200.
                if (Math.Max(size.x, size.y) < 200) { size = new Vec2f(200, 200); }
                if (size.x == 0 || size.y == 0) { size = new Vec2f(200, 200); }
            }
            
            Vec2f viewSize = size;

            // calculate max scale, then size.x * scale should be less than this.W2
            Vec2f targetDimensions = new Vec2f(this.W, this.H);
            float sx = viewSize.x / targetDimensions.x;
            float sy = viewSize.y / targetDimensions.y;

            float maxScale = Math.Max(sx, sy);

            scale = (1f - 2 * borderSize) / (maxScale);

            pan = new Vec2f();
            Vec2f targetTopLeft = Screen2World(new Vec2f(this.W / 2, this.H / 2));
            Vec2f center = boundingBox.GetCenter();

            pan = targetTopLeft - center;

            isDirty = true;

            return (boundingBox, viewSize);
        }

        /// <summary>
        /// Fit the current active content to the preview canvas using a custom scale.
        /// <para>Purpose: view the active plan content at a custom display scale while coordinates stay unchanged.</para>
        /// <para>Guaranteed to stay inside current canvas size (<see cref="W"/> and <see cref="H"/>).</para>
        /// </summary>
        public void DoZoomFitCustomScale(float customScale, PlanView parentPlan = null)
        {
            // Shows the print area at a custom print ratio. The print object and page come from
            // parentPlan when given; without them the standard fit is used.
            AfdrukObject afdrukObj = null;
            PlanPagina pagina = null;

            if (parentPlan != null)
            {
                afdrukObj = parentPlan.FindAfdrukObject();
                pagina = parentPlan.afdrukTemplate?.GetPagina();
            }
            else
            {
                afdrukObj = FindAfdrukObject();
                pagina = afdrukTemplate?.GetPagina();
            }

            if (afdrukObj == null || pagina == null)
            {
                DoZoomFitAfdrukbereik(false);
                return;
            }

            AABB activeBounds = GetAfdrukBereik();

            Vec2f rangeVec = activeBounds.GetSize();    // Size in worldunits (1 = 10 mm)

            // Step 1: Resize the active content size to match with the given custom scale.

            //afdrukObj.rangeSize -> W or H -> cm -> factor 0.2 -> mm
            float afdrukRangeW = afdrukObj.W * 0.2f;
            float afdrukRangeH = afdrukObj.H * 0.2f;

            // Example: afdruk object W 2000 and H 1400 at ratio 100 needs 40000 × 28000; a print
            // area of 2000 × 1400 units gives 20000 × 14000, so both factors are 2.
            float neededWidthMM = afdrukRangeW * customScale;
            float neededHeightMM = afdrukRangeH * customScale;

            // worldunits -> m -> mm
            float contentWidthMM = rangeVec.x * 10;
            float contentHeightMM = rangeVec.y * 10;

            // We request a rectangle with ratio (neededWidthMM / neededHeightMM) in the worldCanvas that 
            // contains the content after applying the custom scale.
            float scaleX = neededWidthMM / contentWidthMM;
            float scaleY = neededHeightMM / contentHeightMM;

            // if bigger than canvas with current scale, we need to zoom out using the smallest scale to avoid overflow.
            float allowed_scale_fit = Math.Min(scaleX, scaleY);

            // The amount of drawn space the device plans to draw so it matches with the requested scale.
            Vec2f sizeToFit = activeBounds.GetSize() * allowed_scale_fit;

            // Step 2 - Calculate the display scale of the worldcanvas WorldSize -> Screen.

            Vec2f viewSize = new Vec2f(this.W, this.H);

            // Calculate how much we should scale this worldcanvas to make the
            // displayed content fit in the screen space (W/H)
            float planSizeX = sizeToFit.x / viewSize.x;
            float planSizeY = sizeToFit.y / viewSize.y;

            // Use the biggest scale so we avoid overflowing
            float maxScale = Math.Max(planSizeX, planSizeY);

            // invert because our measurement is "How much to downscale" instead of upscaling.
            scale = (1f) / maxScale;

            pan = new Vec2f();

            // Move the cursor "above" the center of the display (Originally Pan "brings back" the display in reverse).
            Vec2f targetScreenCenter = Screen2World(new Vec2f(this.W / 2, this.H / 2));

            // And set the cursor exactly where we want it.
            Vec2f canvasCenter = activeBounds.GetCenter();

            // cursor above canvascenter = pan distance we need 
            pan = targetScreenCenter - canvasCenter;

            // Save the display mode and scale value for future PDF afdruk or recalculations.
            this.useCustomScale = true;
            // Stored so CalculatePrintScale prints this ratio; DoZoomFitAfdrukbereik resets it.
            this.customScaleValue = customScale;
            isDirty = true;
        }

        /// <summary>
        /// Zooms while keeping the world point under 'at' in place. After the scale change, pan
        /// grows by at/newScale − at/oldScale, which is what the next steps compute from
        /// worldFocus.
        /// </summary>
        public void DoZoom(float amount, Vec2f at)
        {
            float oldScale = scale;

            this.scale *= amount;
            scale = (float)Math.Min(20f, scale);
            // Scale is clamped to 0.0002..20, so deltaScale can be 1 at a limit, and then pan does
            // not change.
            scale = (float)Math.Max(0.0002f, scale);

            float deltaScale = scale / oldScale;

            Vec2f worldFocus = Screen2World(at);

            Vec2f deltaPan = pan + worldFocus;

            Vec2f newPan = new Vec2f((float)deltaPan.x, (float)deltaPan.y);
            newPan *= 1.0f - deltaScale;

            pan += newPan;

            this.isDirty = true;
        }

        /// <summary>
        /// Zooms for touchpad by the given factor.
        /// </summary>
        public void DoZoomTouch(float amount, Vec2f at)
        {
            // Same arithmetic and limits as DoZoom.
            float oldScale = scale;

            this.scale *= amount;
            scale = (float)Math.Min(20f, scale);
            scale = (float)Math.Max(0.0002f, scale);

            float deltaScale = scale / oldScale;

            Vec2f worldFocus = Screen2World(at);

            Vec2f deltaPan = pan + worldFocus;

            Vec2f newPan = new Vec2f((float)deltaPan.x, (float)deltaPan.y);
            newPan *= 1.0f - deltaScale;

            pan += newPan;

            this.isDirty = true;
        }

        /// <summary>
        /// Corners are screen pixels; MouseUp converts them to world when selecting.
        /// </summary>
        public void DoSelectionBox(Vec2f A, Vec2f B)
        {
            this.selectionBoxA = A;
            this.selectionBoxB = B;
            this.isSelectingBox = true;
        }

        public (Vec2f min, Vec2f max) GetMinMaxVec2f(Vec2f A, Vec2f B)
        {
            Vec2f retValMin = new Vec2f(Math.Min(A.x, B.x), Math.Min(A.y, B.y));
            Vec2f retValMax = new Vec2f(Math.Max(A.x, B.x), Math.Max(A.y, B.y));

            return (retValMin, retValMax);
        }

        /// <summary>
        /// Returns information wether the GRB file (cadastre info) was loaded.
        /// Returns NULL if achtergrond layer was not found.
        /// Returns FALSE if achtergrond layer has 10 items or fewer.
        /// Returns TRUE if achtergrond has more than 10 items.
        /// </summary>
        public bool? IsGRBLoaded()
        {
            // More than 10 items on the background layer counts as loaded; every item type is
            // counted, dots and lines included.
            Layer layer = FindLayer(backgroundStr, LayerType.background);

            if (layer == null)
            {
                return null;
            }
            else if (layer.items.GetCount() > 10)
            {
                return true;
            }
            return false;
        }

        public void StopSelectionBox()
        {
            this.isSelectingBox = false;
        }

        /// <summary>
        /// Returns true when the current layer has no selection, despite the name; MouseMove and
        /// Draw use it that way.
        /// </summary>
        public bool CheckSelection()
        {
            return GetCurLayer().IsSelectionEmpty();
        }

        public void DoPan(Vec2f delta)
        {
            // A pixel delta becomes world units; at scale 0.5 a 100 px drag pans 200 units.
            this.pan += delta / this.scale;

            isDirty = true;
        }

        /// <summary>
        /// Converts a screen position into a world position based on pan location and zoom amount.
        /// </summary>
        public Vec2f Screen2World(Vec2f input)
        {
            // Inverse of World2Screen. Example: scale 2 and pan (10, 0) map screen (100, 50) to
            // world (40, 25).
            return input / scale - pan;
        }

        /// <summary>
        /// Converts a world position into a screen position based on pan location and zoom amount.
        /// </summary>
        public Vec2f World2Screen(Vec2f input)
        {
            return new Vec2f((input.x + pan.x) * scale, (input.y + pan.y) * scale);
        }

        /// <summary>
        /// Converts a Lambert-72 coordinate into a screen position.
        /// </summary>
        public Vec2f MapVec2ScreenVec(MapVec input)
        {
            Vec2f world = MapVec2WorldPos(input);
            return World2Screen(world);
        }

        /// <summary>
        /// Converts a Lambert-72 coordinate into a world position.
        /// </summary>
        public Vec2f MapVec2WorldPos(MapVec input)
        {
            // Lambert-72 metres relative to homePos become world units at 100 per metre, with y
            // negated. Example: home x 152000 and x 152001.25 give 125; y 212000.5 gives −50.
            return new Vec2f((float)((input.x - homePos.x) * 0.1m * 1000m), (float)-((input.y - homePos.y) * 0.1m * 1000m));
        }

        /// <summary>
        /// Converts a world position into a Lambert-72 coordinate. The homePos offset is not added.
        /// </summary>
        public MapVec WorldPos2MapVecWithoutHomePos(Vec2f pos)
        {
            // Inverse of MapVec2WorldPos without homePos: world (125, −50) gives (1.25, 0.5) m,
            // and callers add homePos themselves.
            var v = new Vec2f(pos.x, -pos.y);
            return new MapVec((decimal)v.x / 0.1m / 1000m, (decimal)v.y / 0.1m / 1000m);
        }

        /// <summary>
        /// Lowercase substrings matched against the lowercased dot option, so dots of these kinds
        /// are placed without object snapping.
        /// </summary>
        private static readonly string[] Verhardingen = new string[]
        {
            //Current active ones in UI
            "putothernatuursteen",
            "putotherasfalt",
            "putothersteenslag",
            "putothercementbeton",
            "putotherkasseien",
            "putotherbodembedekkers",
            "putothergrasdallen",
            "putothertegels",
            "putotherboom",
            "putotherbetonstraatstenen",
            "putotherafsluiting",
            "putotherhaag"
        };

        /// <summary>
        /// Returns FALSE when user (neighbourhood) does NOT want certain items to snap to roads.
        /// </summary>
        public bool ShouldCurrentToolSnap()
        {
            // Every tool but dot snaps. Dot options containing a surface kind or "fotoaanduiding"
            // do not, so SetCursorPos leaves an empty snap result and the dot is placed freely
            // instead of reusing or splitting an object.
            if (curTool != PlanTool.dot) { return true; }
            if (curTool == PlanTool.dot)
            {
                string dotOption = toolDotOption.ToLower();

                // Check putother{surface types}
                if (Verhardingen.Any(v => dotOption.Contains(v)))
                {
                    return false;
                }

                // Check {pictogram}_fotoaanduiding
                if (dotOption.Contains("fotoaanduiding"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Limited snapping applies only to verhardingLijn; FindSnapPointInLayer then skips most
        /// drawn objects.
        /// </summary>
        public bool ShouldCurrentToolSnapLimited()
        {
            // do NOT snap to banen, wegenissen, achtergrond entities (to allow for "free" drawing for example)
            if (curTool == PlanTool.verhardingLijn)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns TRUE when current tool should are designed to snap to GRB objects
        /// </summary>
        public bool ShouldCurrentToolSnapToGRB()
        {
            return ShouldCurrentToolSnap();
        }

        /// <summary>
        /// Sets the raw and snapped cursor. Grid snapping runs first; a found object snap then
        /// overrides it, so objects take priority over the grid.
        /// </summary>
        public void SetCursorPos(Vec2f mousePos)
        {
            this.mousePosCur = mousePos;
            cursorWorld = Screen2World(this.mousePosCur);

            if (this.isSnapToGrid)
            {
                this.cursorWorldSnap = Snap2Grid(cursorWorld);
            }
            else
            {
                this.cursorWorldSnap = cursorWorld;
            }

            // see at which snapobject's position the cursor currently is
            if (ShouldCurrentToolSnap())
            {
                this.snapResult = FindSnapPoint(ShouldCurrentToolSnapLimited());
            }
            else
            {
                this.snapResult = new SnapResult();
            }

            if (snapResult.found)
            {
                cursorWorldSnap = snapResult.pos;
            }
            
        }

        /// <summary>
        /// Returns the most current layer relative to the respective tools prepend.
        /// For example, is BT_pentoaanduiding => BT_
        /// </summary>
        /// <returns></returns>
        public string GetCurLayerPrepend()
        {
            return this.CurrentToolPrepend;
        }

        /// <summary>
        /// Keeps only the digits in order: "rw 12" gives "12" and "a1b2" gives "12".
        /// </summary>
        static string GetNumbers(string input) => new string(input.Where(c => char.IsDigit(c)).ToArray());

        /// <summary>
        /// Finds the maximum number amount of all currently existing dot objects. Useful to keep track when number values are required. (example: kelders, lozingspunten)
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        public int FindMaxNumberForDotObject(string option)
        {
            // Matching uses Contains, so prefixed options such as "BT_imPutOtherFotoAanduiding"
            // match the bare option. Only the current layer counts; labels without digits or too
            // long for int are skipped, and 0 comes back when nothing matches.
            int retVal = 0;
            foreach (var obj in GetCurLayer().items.dotobjs)
            {
                if (obj.option.Contains(option))
                {
                    bool success = int.TryParse(GetNumbers(obj.GetInnerText()), out var val);
                    if (success)
                    {
                        retVal = Math.Max(val, retVal);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Curve and freeline count as line tools here, although CreateEndpointForPreviewLine and
        /// MouseUp handle them separately.
        /// </summary>
        public bool IsCurToolLine()
        {
            if (curTool == PlanTool.line || curTool == PlanTool.arrow || curTool == PlanTool.wall || curTool == PlanTool.leiding || curTool == PlanTool.afvoergeul || curTool == PlanTool.verhardingLijn || curTool == PlanTool.curve || curTool == PlanTool.freeline)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles one click of a line-like tool. Curves gain a control point; other line tools
        /// place the start point on the first click and, on each later click, commit a segment and
        /// chain the next one from its end.
        /// </summary>
        public void CreateEndpointForPreviewLine()
        {
            Layer curLayer = GetCurLayer();

            if (curTool == PlanTool.curve)
            {
                if (previewCurve == null)
                {
                    // The first curve click starts the preview with one point and the chosen
                    // preset style.
                    previewCurve = new CurveObject();
                    previewCurve.isPreview = true;
                    previewCurve.controlPoints.Add(cursorWorldSnap);
                    ApplyCurvePresetSettings(previewCurve);
                }
                else
                {
                    if (previewCurve.controlPoints.Count >= 2)
                    {
                        var first = previewCurve.controlPoints[0];
                        float distToFirst = (cursorWorldSnap - first).GetLengthF();
                        float closePrevDist = Global.snapDist / scale;

                        // Clicking within the snap radius of the first point (Global.snapDist
                        // pixels, converted to world) closes the curve and commits it through
                        // CancelCurrentLine without adding the click point; at least two points
                        // are required.
                        if (distToFirst < closePrevDist)
                        {
                            previewCurve.isClosed = true;
                            CancelCurrentLine();
                            return;
                        }
                    }

                    previewCurve.controlPoints.Add(cursorWorldSnap);
                }
                return;
            }
            else if (curTool == PlanTool.freeline)
            {
                return; // Freeline uses mouse move/drag, not click points.
            }

            // First click: the start point is snapped or reused, and a loose end point follows the
            // cursor with a preview line; nothing is added to the layer yet.
            if (previewLineDot1 == null)
            {
                if (previewLineDot0 == null)
                {
                    previewLineDot0 = CreatePreviewLineDot();
                }
                CreatePreviewLineDot1();
                previewLineDot1.pos = cursorWorldSnap;
                return;
            }

            // Later clicks: the end point may be an existing dot or a split midpoint, and the line
            // takes its style from the tool.
            previewLineDot1 = CreatePreviewLineDot();

            LineObject obj = new LineObject(previewLineDot0, previewLineDot1);

            if (curTool == PlanTool.verhardingLijn)
            {
                obj.SetAsVerharding();
            }

            if (curTool == PlanTool.wall)
            {
                obj.SetAsWand();
            }

            if (curTool == PlanTool.leiding)
            {
                obj.SetAsLeiding(GetCurLayerPrepend() + toolLeidingOption);
            }

            if (curTool == PlanTool.afvoergeul)
            {
                obj.SetAsAfvoergeul(GetCurLayerPrepend() + toolLeidingOption);
            }

            if (curTool == PlanTool.arrow)
            {
                obj.SetAsArrow(GetCurLayerPrepend() + toolArrowOption, this.toolDotOptionInnerText);
            }

            // Floor "0" is stored as an empty floor.
            obj.floor = (this.toolFloor == "0" ? "" : this.toolFloor);

            // The end point becomes the next start, so consecutive clicks draw a connected
            // polyline sharing dots.
            previewLineDot0 = previewLineDot1;
            previewLineDot1 = null;
            previewLine = null;

            CreatePreviewLineDot1();
            curLayer.DeSelectAll();

            // Reused dots may already be in the layer, including midpoints from SplitLineObject,
            // so only missing endpoints are added.
            if (!curLayer.items.dotobjs.Contains(obj.endpoints[0]))
            {
                curLayer.items.dotobjs.Add(obj.endpoints[0]);
            }

            if (!curLayer.items.dotobjs.Contains(obj.endpoints[1]))
            {
                curLayer.items.dotobjs.Add(obj.endpoints[1]);
            }

            // Clicking the same snapped dot twice gives identical endpoints, and no zero-length
            // line is added.
            if (obj.endpoints[0] != obj.endpoints[1])
            {
                GetCurLayer().items.AddObject(obj, -1);
                obj.endpoints[0].isPreview = false;
                obj.endpoints[1].isPreview = false;

                // ask for jumps
                if (autoJumping)
                {
                    RecalcJumpsForLine(obj);
                }

                // Afvoergeul corner extensions depend on every line meeting at each dot, so they
                // are recomputed after each new line.
                RecalcAfvoerGeulSideExtensions();
            }


            // Arrows are single segments: the chain is cleared, so the next click starts a new
            // arrow.
            if (curTool == PlanTool.arrow)
            {
                previewLineDot0 = null;
                previewLineDot1 = null;
                previewLine = null;
            }

            CheckpointManager.MakeCheckpoint(this);
        }

        /// <summary>
        /// Places a real dot at the cursor, or reuses or splits the snapped object, applies
        /// numbering and rotation, adds it to the current layer and checkpoints.
        /// </summary>
        public DotObject CreatePreviewDotObject()
        {
            Layer curLayer = GetCurLayer();
            DotObject obj = CreateOrGetDotObjectUnderCursor();

            string toolDotInnerText = this.toolDotOptionInnerText;

            if (autoNumbering)
            {
                if (toolDotOption == "imPutOtherFotoAanduiding" || toolDotOption == "rPutOtherRefVerslag")
                {
                    int putValue = FindMaxNumberForDotObject(toolDotOption);

                    // Example: existing labels "3" and "7" give "8" for the new photo or reference
                    // dot.
                    toolDotInnerText = (putValue + 1).ToString();
                }
                else if (toolDotOption == "afvoerRWA")
                {
                    // RWA dots are numbered only while the label is empty or the bare "rw", giving
                    // e.g. "rw 8"; any other label is kept.
                    if (toolDotInnerText == null || toolDotInnerText == "rw" || toolDotInnerText == "")
                    {
                        int putValue = FindMaxNumberForDotObject(toolDotOption);

                        toolDotInnerText = "rw " + (putValue + 1).ToString();
                    }
                }
            }

            if (toolDotOption.Contains("lozingspunt") || toolDotOption.Contains("sPutOtherTerugslagklep"))
            {
                // Rotation runs before SetOption and uses the first line in the layer that ends at
                // this dot, so it only applies when the dot was reused as a line endpoint.
                AutoRotateDotObjectOnLine(obj);
            }

            obj.SetOption(GetCurLayerPrepend() + toolDotOption, toolDotInnerText, this.toolFloor);

            curLayer.DeSelectAll();
            curLayer.items.AddObject(obj, -1);
            // Set so MouseUp does not treat the same click as a selection.
            justAddedItem = true;

            CheckpointManager.MakeCheckpoint(this);

            return obj;
        }

        public void MouseDown(Vec2f mousePos, bool isStylus = false)
        {
            SetCursorPos(mousePos);

            Layer curLayer = GetCurLayer();

            if (curTool == PlanTool.text)
            {
                // A text is placed at once, selected and handed to listeners, and the tool returns
                // to select.
                TekstObject obj = new TekstObject(this.currentPredefinedText);
                obj.pos = cursorWorldSnap;

                curLayer.DeSelectAll();
                curLayer.items.AddObject(obj, -1);
                obj.selected = true;

                SetTool(PlanTool.select, true);
                SetSelectionChanged();

                justAddedItem = true;
            }
            else if (curTool == PlanTool.textTuin)
            {
                TekstObject obj = new TekstObject(this.currentPredefinedText);
                obj.pos = cursorWorldSnap;
                obj.fontSize = 40f;
                obj.TextColor = GlobalStyle.soilGrayColor;

                curLayer.DeSelectAll();
                curLayer.items.AddObject(obj, -1);
                obj.selected = true;

                SetTool(PlanTool.select, true);
                SetSelectionChanged();

                justAddedItem = true;
            }
            else if (curTool == PlanTool.freeline)
            {
                // Start the freehand drawing
                if (previewCurve == null)
                {
                    previewCurve = new CurveObject();
                    previewCurve.isPreview = true;
                    previewCurve.isSmooth = true;
                    previewCurve.controlPoints.Add(cursorWorldSnap);
                    ApplyCurvePresetSettings(previewCurve);
                }
            }
            else if (curTool == PlanTool.image)
            {
                ImageObject obj = new ImageObject();
                obj.pos = cursorWorldSnap;
                obj.SetResourceID(this.currentImageID, this);

                GetCurLayer().DeSelectAll();
                GetCurLayer().items.AddObject(obj, -1);

                SetTool(PlanTool.select, true);

                justAddedItem = true;
            }
            else if (curTool == PlanTool.pictogram && this.currentPictogramID != "")
            {
                // same as images but without switching tool back to select
                ImageObject obj = new ImageObject();
                obj.pos = cursorWorldSnap;
                obj.SetResourceID(this.currentPictogramID, this);

                GetCurLayer().DeSelectAll();
                GetCurLayer().items.AddObject(obj, -1);

                justAddedItem = true;
            }

            if (justAddedItem)
            {
                // Texts, images and pictograms get one checkpoint here; dots and lines are
                // checkpointed by their own creation code.
                CheckpointManager.MakeCheckpoint(this);
            }
            

            // Drag, pan and box state always restart on a new press, so nothing from an earlier
            // gesture carries over.
            this.isPanning = false;
            this.isDragging = false;
            this.isSelectingBox = false;
            this.isDirty = true;
        }

        public void MouseUp(Vec2f mousePos, bool isStylus = false)
        {
            // finish up whatever we were doing during mousedown

            SetCursorPos(mousePos);

            if (isSelectingBox)
            {
                if (!justAddedItem)
                {
                    // add selection box
                    var minmax = GetMinMaxVec2f(Screen2World(selectionBoxA), Screen2World(selectionBoxB));
                    // Box corners become world coordinates here; holding left Ctrl or left Shift
                    // adds to the selection instead of replacing it.
                    GetCurLayer().DragSelect(this, minmax, Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.LeftShift));

                    SetSelectionChanged();
                }
            }

            if (curTool == PlanTool.dot)
            {
                // Dots are placed on release, after any snapping done during the move.
                var dotobj = CreatePreviewDotObject();

                // Auto-jump to rotation tool after placing a fotoaanduiding
                if (toolDotOption == "imPutOtherFotoAanduiding" && dotobj != null)
                {
                    dotobj.selected = true;
                    SetTool(PlanTool.lookAtRotation, true);
                }
            }
            else if (curTool == PlanTool.lookAtRotation)
            {
                // The next release in lookAtRotation switches back to the dot tool directly,
                // without SetTool, so curToolChanged is not raised.
                if (toolDotOption == "imPutOtherFotoAanduiding")
                {
                    curTool = PlanTool.dot;
                }
            }

            if (curTool == PlanTool.freeline)
            {
                if (previewCurve != null && previewCurve.controlPoints.Count >= 2)
                {
                    // A freehand stroke with at least two points is committed; a bare click leaves
                    // no object.
                    CancelCurrentLine(); // Commits the freehand drawing
                }
                else
                {
                    ResetPreviewObjects(); // Single click without drag
                }
            }
            else if (IsCurToolLine())
            {
                CreateEndpointForPreviewLine();
            }

            // A plain click with the select tool selects under the cursor; any box, drag, pan or
            // just-placed object blocks it.
            if (!isSelectingBox && !isDragging
                && !isPanning && curTool == PlanTool.select && !justAddedItem)
            {
                GetCurLayer().ClickSelect(this, Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.LeftShift));

                SetSelectionChanged();
            }

            // A drag of the move, rotate or scale handle or of a curve point is one undo step.
            if (isInteractingWithControls)
            {
                // One checkpoint per drag of a move, rotate or scale control or curve point,
                // instead of one per mouse move.
                CheckpointManager.MakeCheckpoint(this);
            }

            isPanning = false;
            isDragging = false;
            isSelectingBox = false;
            isInteractingWithControls = false;

            justAddedItem = false;

            isDirty = true;
        }

        public void ResetPreviewObjects()
        {
            previewText = null;
            previewDot = null;
            previewLineDot0 = null;
            previewLineDot1 = null;
            previewLine = null;
            previewCurve = null;
        }

        /// <summary>
        /// Commits a curve or freehand stroke with two or more points; otherwise it ends the
        /// current line. With no line in progress the tool returns to select, so a second Escape
        /// leaves a line tool.
        /// </summary>
        public void CancelCurrentLine()
        {
            if (curTool == PlanTool.curve || curTool == PlanTool.freeline)
            {
                if (previewCurve != null && previewCurve.controlPoints.Count >= 2)
                {
                    // The point list is copied so the committed curve does not share the preview's
                    // list.
                    var actualCurve = new CurveObject(new List<Vec2f>(previewCurve.controlPoints));
                    actualCurve.CopySettings(previewCurve);
                    actualCurve.isPreview = false;

                    // Add them as smooth
                    actualCurve.isSmooth = (curTool == PlanTool.freeline || previewCurve.isSmooth);

                    // Apply presets
                    if (!string.IsNullOrEmpty(toolCurveOption))
                    {
                        ApplyCurvePresetSettings(actualCurve);
                    }
                    else if (toolLeidingOption != "" && curTool == PlanTool.leiding)
                    {
                        actualCurve.SetAsLeiding(GetCurLayerPrepend() + toolLeidingOption);
                    }

                    GetCurLayer().items.AddObject(actualCurve, -1);
                    CheckpointManager.MakeCheckpoint(this);
                    ResetPreviewObjects();
                    return;
                }
            }

            if (previewLineDot1 == null)
            {
                ResetPreviewObjects();
                SetTool(PlanTool.select);
            }
            else
            {
                ResetPreviewObjects();
            }
        }

        /// <summary>
        /// Applies a named preset's colour and width and makes the curve a plain line; an empty
        /// option or an unknown or empty preset leaves the curve unchanged.
        /// </summary>
        public void ApplyCurvePresetSettings(CurveObject curve)
        {
            if (curve == null || string.IsNullOrEmpty(toolCurveOption))
            {
                return;
            }

            var settings = ObjectSettings.GetCurveOptionByName(toolCurveOption);
            if (settings == null || settings == ObjectSettings.empty)
            {
                return;
            }

            curve.lineType = LineType.line;
            curve.option = this.toolCurveOption;
            curve.width = settings.LineWidth;
            curve.LineColor = settings.lineColor;
        }

        public void ApplyCurvePresetToPreview()
        {
            if (previewCurve == null)
            {
                return;
            }

            ApplyCurvePresetSettings(previewCurve);
            this.isDirty = true;
        }

        /// <summary>
        /// Gesture flags shared by MouseDown, MouseMove and MouseUp; MouseUp clears all of them
        /// when the button is released.
        /// </summary>
        bool isSelectingBox = false;
        bool isInteractingWithControls = false;
        bool justAddedItem = false;
        bool isPanning = false;
        bool isDragging = false;
        /// <summary>
        /// True only during the MouseMove that first sees the left button down, so hit tests for
        /// controls run once per drag.
        /// </summary>
        bool startedDrag = false;

        public void ExecutePan()
        {
            isSelectingBox = false;

            // The first call only arms panning, so the delta gathered before the pan began is not
            // applied.
            if (isPanning == false)
            {
                isPanning = true;
            }
            else
            {
                DoPan(mousePosDelta);
            }
        }

        public void ExecuteSelectionBox()
        {
            // The first call anchors both corners at the cursor; later calls stretch the second
            // corner.
            if (isSelectingBox == false)
            {
                isSelectingBox = true;

                selectionBoxA = mousePosCur;
                selectionBoxB = mousePosCur;
            }
            else
            {
                selectionBoxB = mousePosCur;

                DoSelectionBox(selectionBoxA, selectionBoxB);
            }
        }

        private void TriggerMouseMoveRefresh()
        {
            // Repeats the last position, so mousePosDelta is zero and a pan cannot jump; snapping
            // and hover state are recomputed.
            var pos = new Vec2f(mousePosCur.x, mousePosCur.y);
            MouseMove(pos, false);
        }

        public void MouseMove(Vec2f mousePos, bool isStylus = false)
        {
            SetCursorPos(mousePos);

            // mousePosCurWorld is the previous mouse position in world units, the reference for
            // the rotate control.
            mousePosDelta = mousePosCur - mousePosPrev;
            var mousePosCurWorld = Screen2World(mousePosPrev);
            // Grid snapping only; object snapping is left out for moving controls and curve
            // points.
            var newCurWorld = isSnapToGrid ? Snap2Grid(cursorWorld) : cursorWorld;
            
            bool hasSelection = CheckSelection();
            bool isMouseLeftButtonDown = Mouse.LeftButton == MouseButtonState.Pressed;
            bool isMouseMiddleButtonDown = Mouse.MiddleButton == MouseButtonState.Pressed;

            if (isMouseLeftButtonDown && !isDragging)
            {
                isDragging = true;
                startedDrag = true;
            }

            // drag
            if (isMouseLeftButtonDown)
            {
                // CheckSelection returns true for an empty selection, so this branch runs only
                // while something is selected.
                if (!hasSelection)
                {
                    // On the first move of a press, a hovered control point of a selected curve
                    // takes priority; otherwise the on-screen controls are hit-tested once and the
                    // result is kept in OSC for the rest of the drag.
                    if (startedDrag)
                    {
                        bool hittedCurveControl = false;
                        foreach (var co in GetCurLayer().items.curveobjs)
                        {
                            if (co.GetSelected())
                            {
                                int hitIndex = co.GetHoveredControlPoint(this, cursorWorld);
                                if (hitIndex >= 0)
                                {
                                    draggedCurve = co;
                                    draggedControlPointIndex = hitIndex;
                                    co.draggedControlPointIndex = hitIndex;
                                    isInteractingWithControls = true;
                                    hittedCurveControl = true;
                                    break;
                                }
                            }
                        }

                        if (!hittedCurveControl)
                        {
                            OSC = CheckHoverOnScreenControls();
                            if (OSC.Item1)
                            {
                                isInteractingWithControls = true;
                            }
                        }
                    }
                    else if (draggedCurve != null && draggedControlPointIndex >= 0)
                    {
                        draggedCurve.MoveControlPoint(draggedControlPointIndex, newCurWorld);
                    }
                    else if (OSC.Item1 && OSC.Item2 == OSCType.mover)
                    {
                        OSC.Item3.DoMoveAbsolute(newCurWorld);
                        RecalcAfvoerGeulSideExtensions();
                    }
                    else if (OSC.Item1 && OSC.Item2 == OSCType.rotater)
                    {
                        // Rotates by the angle between the previous and the current cursor seen
                        // from the selection; the snap flag is set only for a single item with
                        // grid snapping on.
                        OSC.Item3.DoRotate(cursorWorld, mousePosCurWorld, this.isSnapToGrid && OSC.Item3.GetCount() == 1);
                        RecalcAfvoerGeulSideExtensions();
                    }
                    else if (OSC.Item1 && OSC.Item2 == OSCType.scaler)
                    {
                        // Holding left Shift turns off the fixed scaling mode.
                        bool doFixedScale = !Keyboard.IsKeyDown(Key.LeftShift);
                        OSC.Item3.DoScale(newCurWorld, this.scale, doFixedScale, this);
                        RecalcAfvoerGeulSideExtensions();
                    }
                }
            }
            else
            {
                // Releasing the button ends any curve point drag, so the next press starts a new
                // hit test.
                if (draggedCurve != null)
                {
                    draggedCurve.draggedControlPointIndex = -1;
                    draggedCurve = null;
                    draggedControlPointIndex = -1;
                }
            }

            // check hover over curve control points
            if (!isMouseLeftButtonDown && curTool == PlanTool.select)
            {
                // Hover highlights are only updated with the select tool and no button pressed;
                // unselected curves lose theirs.
                foreach (var co in GetCurLayer().items.curveobjs)
                {
                    if (co.GetSelected())
                    {
                        co.hoveredControlPointIndex = co.GetHoveredControlPoint(this, cursorWorld);
                    }
                    else
                    {
                        co.hoveredControlPointIndex = -1;
                    }
                }
            }

            if (!isInteractingWithControls)
            {
                // drag canvas
                if (isMouseMiddleButtonDown || (Keyboard.IsKeyDown(Key.LeftCtrl) && Mouse.RightButton == MouseButtonState.Pressed) || (curTool == PlanTool.pan && isMouseLeftButtonDown))
                {
                    // Middle button, Ctrl with right button, or the pan tool with left button
                    // pans; none of these run while a control is being dragged.
                    ExecutePan();
                }

                // drag select
                if (curTool == PlanTool.select && isMouseLeftButtonDown)
                {
                    ExecuteSelectionBox();
                }

                // text
                if (curTool == PlanTool.text)
                {
                    // Text and dot previews are rebuilt on every move from the current tool
                    // settings, so changed options show at once.
                    previewText = new TekstObject(this.currentPredefinedText);
                    previewText.pos = cursorWorldSnap;
                }

                // dot
                if (curTool == PlanTool.dot)
                {
                    previewDot = new DotObject();
                    previewDot.pos = cursorWorldSnap;
                    previewDot.SetOption(GetCurLayerPrepend() + toolDotOption, this.toolDotOptionInnerText, this.toolFloor);
                }

                if (curTool == PlanTool.lookAtRotation)
                {
                    var itemsForRotation = GetCurLayer().items.GetSelected();
                    // The selection turns to face the cursor on every move.
                    itemsForRotation.DoRotateLookAt(cursorWorld);
                }

                //line
                if (IsCurToolLine())
                {
                    if (curTool == PlanTool.curve)
                    {
                        if (previewCurve != null)
                        {
                            // The closed look is set when the cursor is within the snap radius of
                            // the first point; only a change of that state forces a repaint.
                            bool newPreviewClosed = previewCurve.forceClosedPreview;
                            if (previewCurve.controlPoints.Count >= 2)
                            {
                                var first = previewCurve.controlPoints[0];
                                float distToFirst = (cursorWorld - first).GetLengthF();
                                float closePrevDist = Global.snapDist / scale;

                                previewCurve.forceClosedPreview = (distToFirst < closePrevDist);
                            }
                            else
                            {
                                previewCurve.forceClosedPreview = false;
                            }

                            if (previewCurve.forceClosedPreview != newPreviewClosed)
                            {
                                this.isDirty = true;
                            }
                        }
                    }
                    else if (curTool == PlanTool.freeline)
                    {
                        if (previewCurve != null && (isMouseLeftButtonDown && previewCurve.controlPoints.Count > 0))
                        {
                            // Dynamically append points as mouse moves while holding down the left button
                            var last = previewCurve.controlPoints[previewCurve.controlPoints.Count - 1];
                            float dist = (cursorWorldSnap - last).GetLengthF();
                            // A new freehand point is added only after about 5 screen pixels of
                            // movement, which keeps the point count down.
                            float smoothDistThreshold = 5f / scale; // ~5 pixels threshold

                            if (dist >= smoothDistThreshold)
                            {
                                previewCurve.controlPoints.Add(cursorWorldSnap);
                            }
                        }
                    }
                    else if (previewLineDot1 != null)
                    {
                        previewLineDot1.pos = cursorWorldSnap;
                    }
                }
            }

            // The previous position is updated last, so the next move's delta covers only this
            // step.
            mousePosPrev = mousePosCur;
            startedDrag = false;
        }

        /// <summary>
        /// Reuses a snapped dot, splits a snapped line at the snap point, or else returns a new dot
        /// at the snapped cursor that is not yet in any layer.
        /// </summary>
        public DotObject CreateOrGetDotObjectUnderCursor()
        {
            DotObject retVal = new DotObject();
            retVal.pos = cursorWorldSnap;

            if (snapResult.found)
            {
                if (snapResult.snapObject is LineObject lo)
                {
                    retVal = SplitLineObject(lo, snapResult.pos);
                }
                else if (snapResult.snapObject is DotObject dotObj)
                {
                    return dotObj;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Rotates a dot object to be aligned with the current line objects.
        /// </summary>
        public void AutoRotateDotObjectOnLine(DotObject dot)
        {
            // Uses the first line in the current layer ending at this dot; the line angle in
            // radians becomes degrees, e.g. π/2 becomes 90. Dots on no line keep their angle.
            foreach (LineObject check in GetCurLayer().items.lineobjs)
            {
                if (check.endpoints[0] == dot || check.endpoints[1] == dot)
                {
                    float ang = (check.endpoints[1].pos - check.endpoints[0].pos).GetAngle();
                    dot.angle = ang * (360.0f / (2 * MathF.PI));
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a dotobject at the cursor or binds the dot object to another existing object at the cursor position. (ex: snaps to line, endpoints)
        /// </summary>
        public DotObject CreatePreviewLineDot()
        {
            // Same reuse-or-split rule as CreateOrGetDotObjectUnderCursor; reused dots are
            // returned unchanged, while new and split dots become size-0 line dots, or wall dots
            // for wall, leiding and afvoergeul tools.
            DotObject retVal = new DotObject();
            retVal.pos = cursorWorldSnap;

            if (snapResult.found)
            {
                if (snapResult.snapObject is LineObject lo)
                {
                    retVal = SplitLineObject(lo, snapResult.pos);
                }
                else if (snapResult.snapObject is DotObject dotObj)
                {
                    return dotObj;
                }
            }

            retVal.dotType = DotType.line;

            if (curTool == PlanTool.wall || curTool == PlanTool.leiding || curTool == PlanTool.afvoergeul)
            {
                retVal.dotType = DotType.wall;
            }
            retVal.size = 0;

            return retVal;
        }

        /// <summary>
        /// Divides a line object into two LineObjects sharing the dotobject midpoint.
        /// </summary>
        public DotObject SplitLineObject(LineObject line, Vec2f pos)
        {
            // Line A–B split at P keeps the original object as A–P, so references to it stay
            // valid, and adds P–B with the copied settings. Both new objects go into the current
            // layer, which is where FindSnapPointInLayer found the line.
            var midPoint = new DotObject();
            midPoint.pos = pos;

            var newLine = new LineObject(midPoint, line.endpoints[1]);
            newLine.CopySettings(line);
            line.endpoints[1] = midPoint;

            GetCurLayer().items.dotobjs.Add(midPoint);
            GetCurLayer().items.lineobjs.Add(newLine);

            return midPoint;
        }

        /// <summary>
        /// Creates the loose end point that follows the cursor and rebuilds the preview line to it.
        /// </summary>
        public void CreatePreviewLineDot1()
        {
            previewLineDot1 = new DotObject();
            previewLineDot1.size = 0;
            previewLineDot1.dotType = DotType.line;
            if (curTool == PlanTool.wall || curTool == PlanTool.leiding || curTool == PlanTool.afvoergeul)
            {
                previewLineDot0.dotType = DotType.wall;
            }
            previewLineDot1.pos = cursorWorldSnap;

            CreatePreviewLine();
        }

        /// <summary>
        /// Builds the preview segment with the same style rules as a committed line, so the preview
        /// matches the final result.
        /// </summary>
        public void CreatePreviewLine()
        {
            if (previewLineDot1 != null && previewLineDot1 != null)
            {
                previewLine = new LineObject(previewLineDot0, previewLineDot1);
                previewLine.isPreview = true;
                if (curTool == PlanTool.wall)
                {
                    previewLine.SetAsWand();
                }
                if (curTool == PlanTool.verhardingLijn)
                {
                    previewLine.SetAsVerharding();
                }

                if (curTool == PlanTool.leiding)
                {
                    previewLine.SetAsLeiding(GetCurLayerPrepend() + toolLeidingOption);
                }

                if (curTool == PlanTool.afvoergeul)
                {
                    previewLine.SetAsAfvoergeul(GetCurLayerPrepend() + toolLeidingOption);
                }

                if (curTool == PlanTool.arrow)
                {
                    previewLine.SetAsArrow(GetCurLayerPrepend() + toolArrowOption, this.toolDotOptionInnerText);
                }

                previewLine.floor = (toolFloor == "0" ? "" : toolFloor);
            }
            else
            {
                previewLine = null;
            }
        }

        /// <summary>
        /// The page is measured at 5 world units per page millimetre; example: 420 mm becomes 2100
        /// units, with the page's top-left at world (0,0).
        /// </summary>
        public void SetPageBounds()
        {
            PlanPagina pagina = PlanPagina.GetPlanPagina(afdrukTemplate.Format, afdrukTemplate.Orientation);
            float cmToUnits = 5f;
            float pW = pagina.xmm * cmToUnits;
            float pH = pagina.ymm * cmToUnits;

            pageBounds = new AABB();
            pageBounds.min = new Vec2f(0f, 0f);
            pageBounds.max = new Vec2f(pW, pH);
            pageBounds.isValid = true;
        }

        /// <summary>
        /// Default print object of 1920 × 1080 units at the world origin; Setup uses it for new
        /// plans.
        /// </summary>
        public AfdrukObject CreateDefaultAfbdrukObj()
        {
            AfdrukObject obj = new AfdrukObject();
            obj.SetBoundsRect(1920, 1080, this);
            obj.pos.x = obj.pos.y = 0f;
            return obj;
        }

        /// <summary>
        /// Builds a new plan's layer tree. Template mode gets a Template layer with a print object
        /// and a legende plus a background layer; normal mode gets a hidden print-area layer, the
        /// Adres layer with existing then designed state, and a background layer.
        /// </summary>
        public void Setup()
        {
            rootLayer.children.Clear();

            if (afdrukTemplateMode)
            {
                Layer template = new Layer();
                template.titel = "Template";
                template.layerType = LayerType.building;

                rootLayer.children.Add(template);
                selectedLayer = template;

                Layer bg = new Layer();
                bg.titel = PlanView.backgroundStr;
                bg.layerType = LayerType.background;

                rootLayer.children.Add(bg);

                AfdrukObject obj = new AfdrukObject();
                obj.SetBoundsRect(700, 700, this);
                obj.pos.x = obj.pos.y = 100.0f;
                selectedLayer.items.afdrukobjs.Add(obj);

                AfdrukObject obj2 = new AfdrukObject();
                obj2.objtype = "legende";
                obj2.SetBoundsRect(250, 700, this);
                obj2.pos.x = 900.0f;
                obj2.pos.y = 100.0f;
                selectedLayer.items.afdrukobjs.Add(obj2);
            }
            else
            {
                Layer print = new Layer(PlanView.afdrukbereikStr, LayerType.background);
                AfdrukObject obj = CreateDefaultAfbdrukObj();
                print.items.afdrukobjs.Add(obj);
                print.visible = false;
                rootLayer.children.Add(print);
                
                Layer plan = new Layer("Adres", LayerType.building);
                rootLayer.children.Add(plan);

                Layer bt = new Layer(PlanView.bestaandeToestandStr, LayerType.floor);
                plan.children.Add(bt);

                Layer ot = new Layer(PlanView.ontworpenToestandStr, LayerType.floor);
                plan.children.Add(ot);

                Layer bg = new Layer(PlanView.backgroundStr, LayerType.background);
                rootLayer.children.Add(bg);

                // Overview layers go in at index 2, giving Afdrukbereik, Adres, Totaaloverzicht,
                // Achtergrond.
                InsertTotalLayersIfNotExist();

                // New plans start on the existing-state layer.
                selectedLayer = bt;
            }
        }

        public void InsertTotalLayersIfNotExist()
        {
            // Always rebuilds the overview layers: an existing set is removed first, so they are
            // never duplicated. Insertion at index 2 needs at least two top-level layers.
            if (totaalPlanMode) { return; }
            var foundOverzicht = FindLayer(totaalOverzichtStr, LayerType.building);
            if (foundOverzicht != null)
            {
                RemoveLayer(foundOverzicht);
                RemoveLayer(FindLayer(totaalOverzichtBTStr, LayerType.floor));
                RemoveLayer(FindLayer(totaalOverzichtOTStr, LayerType.floor));
            }

            var overzicht = new Layer(totaalOverzichtStr, LayerType.building);
            rootLayer.children.Insert(2, overzicht);

            var btOverzicht = new Layer(totaalOverzichtBTStr, LayerType.floor);
            overzicht.children.Add(btOverzicht);

            var otOverzicht = new Layer(totaalOverzichtOTStr, LayerType.floor);
            overzicht.children.Add(otOverzicht);

            // hide by default
            overzicht.visible = false;
            btOverzicht.visible = false;
            otOverzicht.visible = false;

            // do NOT save to JSON
            overzicht.shouldSave = false;
            btOverzicht.shouldSave = false;
            otOverzicht.shouldSave = false;
        }

        /// <summary>
        /// Traverses through layers and its children to get an ordered list of Layer objects.
        /// </summary>
        public List<Layer> GetChildren(Layer layer, bool onlyVisibleLayers = false)
        {
            // Depth-first pre-order. Visibility is checked on the parent, so a hidden layer's
            // children are skipped while the hidden layer itself is still added by its own parent.
            List<Layer> retVal = new List<Layer>();

            foreach (Layer child in layer.children)
            {
                if (layer.visible || !onlyVisibleLayers)
                {
                    retVal.Add(child);
                    retVal.AddRange(GetChildren(child, onlyVisibleLayers));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Traverses through all the layers and its children to get an ordered list.
        /// Example:
        /// <para>0 -> 0.0 -> 0.0.0 -> 0.0.1 -> 0.1 -> 1 </para>
        /// </summary>
        public List<Layer> GetOrderedLayerList()
        {
            // The pre-order list with root first is reversed. Example: root → A(A1, A2), B gives
            // B, A2, A1, A, root, so searches find layers later in the tree first.
            List<Layer> retVal = new List<Layer> { rootLayer };
            retVal.AddRange(GetChildren(rootLayer));
            retVal.Reverse();

            return retVal;
        }

        /// <summary>
        /// Traverses through visible layers and its children only to get an ordered list.
        /// Example:
        /// <para>0 -> 0.0 -> 0.0.0 -> 0.0.1 -> 0.1 -> 1 </para>
        /// </summary>
        public List<Layer> GetOrderedLayerRenderList()
        {
            // Same order limited to visible layers; the final filter drops hidden layers that
            // GetChildren still added. Draw paints in this order, so layers earlier in the tree
            // end up on top.
            List<Layer> onlyVisible = new List<Layer> { rootLayer };
            onlyVisible.AddRange(GetChildren(rootLayer, true));

            List<Layer> retVal = new List<Layer>();

            foreach (var item in onlyVisible)
            {
                if (item.visible)
                {
                    retVal.Add(item);
                }
            }
            retVal.Reverse();

            return retVal;
        }

        /// <summary>
        /// Gets the current selected layer in the editor.
        /// </summary>
        public Layer GetCurLayer()
        {
            if (selectedLayer != null)
            {
                return selectedLayer;
            }

            // Without a selection the first top-level layer is used, which must exist.
            return rootLayer.children[0];
        }

        /// <summary>
        /// Gets the first found layer with the given name and optional layer type.
        /// </summary>
        public Layer FindLayer(String titel, LayerType? t = null)
        {
            // Searches in GetOrderedLayerList order; with duplicate titles the one later in the
            // tree wins, and a type filter skips same-titled layers of another type.
            foreach (Layer layer in GetOrderedLayerList())
            {
                if (layer.titel == titel)
                {
                    if (t != null)
                    {
                        if (layer.layerType == t)
                        {
                            return layer;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        return layer;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the bestaande toestand (BT) drawing layer, or <see langword="null"/> if it does not exist.
        /// </summary>
        public Layer GetBTLayer()
        {
            return FindLayer(bestaandeToestandStr, LayerType.floor);
        }

        /// <summary>
        /// Returns the ontworpen toestand (OT) drawing layer, or <see langword="null"/> if it does not exist.
        /// </summary>
        public Layer GetOTLayer()
        {
            return FindLayer(ontworpenToestandStr, LayerType.floor);
        }

         /// <summary>
        /// Returns <see langword="true"/> when the given drawing state layer (BT or OT) contains
        /// at least one printable object. Text-only layers are ignored because printing rules
        /// consider this as "no content".
        /// </summary>
        public bool HasPrintableContentForState(PrintState state)
        {
            // Every state other than existing reads the designed-state layer; a missing layer
            // counts as no content.
            Layer layer = (state == PrintState.existing) ? GetBTLayer() : GetOTLayer();

            if (layer == null)
            {
                return false;
            }

            return layer.items.HasPrintableContent();
        }

        /// <summary>
        /// Returns printable-content flags for BT and OT.
        /// <para>Item1 = BT (existing), Item2 = OT (designed).</para>
        /// </summary>
        public (bool isBTPrintable, bool isOTPrintable) GetPrintableContentStates()
        {
            bool bt = HasPrintableContentForState(PrintState.existing);
            bool ot = HasPrintableContentForState(PrintState.designed);
            return (bt, ot);
        }

        /// <summary>
        /// Returns <see langword="true"/> when the specified BT/OT drawing state does not contain
        /// any printable drawing content.
        /// </summary>
        public bool IsPlanEmptyForState(PrintState state)
        {
            return !HasPrintableContentForState(state);
        }

        /// <summary>
        /// Returns <see langword="true"/> when both BT and OT contain no printable drawing content.
        /// </summary>
        public bool IsCompletelyEmptyBTandOT()
        {
            (bool btHasContent, bool otHasContent) = GetPrintableContentStates();
            return !btHasContent && !otHasContent;
        }

        /// <summary>
        /// Returns <see langword="true"/> when at least one of BT (<see cref="PrintState.existing"/>)
        /// or OT (<see cref="PrintState.designed"/>) contains printable drawing content.
        /// </summary>
        public bool HasDrawnContent()
        {
            return !this.IsCompletelyEmptyBTandOT();
        }



        /// <summary>
        /// When the user presses escape while drawing, this is called to handle the event.
        /// </summary>
        public void EscapePressed()
        {
            // With the select tool Escape only clears the selection. With a line tool it ends the
            // current line; any other tool returns to select and the floor resets to "0".
            if (curTool == PlanTool.select)
            {
                Layer cur = GetCurLayer();
                if (cur != null)
                {
                    cur.DeSelectAll();
                }
                
                if (selectionChanged != null)
                {
                    selectionChanged(new List<object>());
                }
                return;
            }

            if (IsCurToolLine())
            {
                CancelCurrentLine();
            }
            else
            {
                SetTool(PlanTool.select);
                SetFloor("0");
            }
        }

        /// <summary>
        /// Screen-space arrow: the shaft stops arrowlength before b, where a triangle arrowwidth
        /// wide ends at b.
        /// </summary>
        public void DrawArrow(Vec2f a, Vec2f b, SKColor color, float width, float arrowlength, float arrowwidth, bool tipOnly= false)
        {
            var paint = new SKPaint();
            paint.Color = color;
            paint.StrokeWidth = width;
            paint.IsAntialias = true;

            Vec2f diff = (b - a);
            float length = diff.GetLengthF();
            Vec2f unifDiff = diff.Normalized();
            Vec2f unifDiffPerp = unifDiff.Perpendicular();

            var mid = a + unifDiff * (length - (arrowlength));
            if (!tipOnly)
            {
                canvas.DrawLine(a.ToSKPoint(), mid.ToSKPoint(), paint);
            }
            

            // The triangle uses width 1 and the paint's default fill style, so it is drawn filled.
            paint.StrokeWidth = 1;

            Vec2f arrowbase = mid + (unifDiffPerp * (arrowwidth * 0.5f));
            Vec2f arrowbase2 = mid - (unifDiffPerp * (arrowwidth * 0.5f));

            SKPath triangle = new SKPath();

            SKPoint[] pointList = { arrowbase.ToSKPoint(), arrowbase2.ToSKPoint(), b.ToSKPoint() };
            triangle.AddPoly(pointList);

            canvas.DrawPath(triangle, paint);
        }

        /// <summary>
        /// Draws a triangle along a–b, centred at positionFactor of the way. flip reverses the
        /// direction but keeps the spot: factor 0.25 flipped becomes 0.75 measured from b, the same
        /// point, now pointing toward a.
        /// </summary>
        public void DrawDirectionArrow(
            Vec2f a,
            Vec2f b,
            SKColor color,
            float width,
            float arrowlength,
            float arrowwidth,
            bool fill = true,
            bool flip = false,
            float positionFactor = 0.5f)
        {
            var paint = new SKPaint();
            paint.Color = color;
            paint.StrokeWidth = width;
            paint.IsAntialias = true;

            // Declare the variables that will hold the "corrected" logic
            Vec2f point1 = a;
            Vec2f point2 = b;
            float currentPosFactor = positionFactor;

            // Override variables (not mathematic vectors) when the flip is flipped.
            if (flip)
            {
                point1 = b;
                point2 = a;
                currentPosFactor = 1.0f - positionFactor;
            }

            // Define part of line and it's direction
            Vec2f diff = (point2 - point1);
            float length = diff.GetLengthF();

            Vec2f unifDiff = diff.Normalized();
            Vec2f unifDiffPerp = unifDiff.Perpendicular();

            // Calculate positions
            Vec2f mid = point1 + unifDiff * (length * currentPosFactor - (arrowlength / 2.0f));
            Vec2f tip = point1 + unifDiff * (length * currentPosFactor + (arrowlength / 2.0f));

            paint.StrokeWidth = 1;

            // Define the corner points
            Vec2f base1 = mid + (unifDiffPerp * (arrowwidth * 0.5f));
            Vec2f base2 = mid - (unifDiffPerp * (arrowwidth * 0.5f));

            SKPath triangle = new SKPath();
            var pointList = new SKPoint[] { base1.ToSKPoint(), tip.ToSKPoint(), base2.ToSKPoint() };

            if (fill)
            {
                triangle.AddPoly(pointList);
            }
            else
            {
                triangle.AddPoly(pointList, false);
                paint.Style = SKPaintStyle.Stroke;
                // The canvas is in world space here, so 1/scale gives a 1-pixel outline at any
                // zoom.
                paint.StrokeWidth = 1 / scale;
            }

            canvas.DrawPath(triangle, paint);
        }

        /// <summary>
        /// Gives the corner offset for the scale handle when exactly one object is selected. Texts
        /// and print objects use their full size, images half their size, and a later type
        /// overrides an earlier one. A lone curve gives no handle.
        /// </summary>
        public (bool hasIndicator, Vec2f size, float angle, object obj) GetScalePoint(LayerItems items)
        {
            if (items.GetCount() == 1)
            {
                float w = 0;
                float h = 0;
                float ang = 0;
                object res = null;
                bool foundSomething = false;

                if (items.tekstobjs.Count == 1)
                {
                    SKRect rect = items.tekstobjs[0].GetBoundsRect();
                    w = rect.Width;
                    h = rect.Height;
                    ang = items.tekstobjs[0].angle;
                    res = items.tekstobjs[0];
                    foundSomething = true;
                }

                if (items.imageobjs.Count == 1) {
                    SKRect rect = items.imageobjs[0].GetBoundsRect();
                    w = rect.Width / 2;
                    h = rect.Height / 2;
                    ang = items.imageobjs[0].angle;
                    res = items.imageobjs[0];
                    foundSomething = true;
                }

                if (items.afdrukobjs.Count == 1)
                {
                    SKRect rect = items.afdrukobjs[0].GetBoundsRect();
                    w = rect.Width;
                    h = rect.Height;
                    ang = items.afdrukobjs[0].angle;
                    res = items.afdrukobjs[0];
                    foundSomething = true;
                }

                if (items.curveobjs.Count == 1)
                {
                    SKRect rect = items.curveobjs[0].GetBoundsRect();
                    w = rect.Width / 2;
                    h = rect.Height / 2;
                    ang = 0;
                    res = items.curveobjs[0];
                    foundSomething = false;
                }

                return (foundSomething, new Vec2f(w, h), ang, res);
            }

            return (false, null, 0, null);
        }

        public void DrawOnScreenControls()
        {
            LayerItems selectedItems = GetCurLayer().items.GetSelected();
            // The controls are drawn in screen pixels around the selection's centre, so their size
            // is the same at every zoom.
            Vec2f center = selectedItems.GetCenter();
            Vec2f centerOnScreen = World2Screen(center);
            var centerOnScreenSk = centerOnScreen.ToSKPoint();

            var paint = new SKPaint();
            paint.Color = GlobalStyle.selectColorBlue;
            float factor = 0.8f;
            // With factor 0.8 the arrows are 20 px long, and the ring radius is 72 px.
            float factorMod1 = factor * 25f;
            float w = factor * 6;
            float aw = factor * 18f;
            float al = factor * 6;

            DrawArrow(centerOnScreen, centerOnScreen + new Vec2f(0, factorMod1), GlobalStyle.selectColorBlue, w, al, aw, false);
            DrawArrow(centerOnScreen, centerOnScreen + new Vec2f(0, -factorMod1), GlobalStyle.selectColorBlue, w, al, aw, false);
            DrawArrow(centerOnScreen, centerOnScreen + new Vec2f(factorMod1, 0), GlobalStyle.selectColorBlue, w, al, aw, false);
            DrawArrow(centerOnScreen, centerOnScreen + new Vec2f(-factorMod1, 0), GlobalStyle.selectColorBlue, w, al, aw, false);

            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1;
            paint.IsAntialias = true;
            canvas.DrawCircle(centerOnScreenSk, factor * 90, paint);

            // Scale indicator
            var indicator = GetScalePoint(selectedItems);
            if (indicator.hasIndicator)
            {
                // The handle sits at the object's corner offset, rotated by its angle and scaled
                // to pixels.
                Vec2f ind = centerOnScreen + indicator.size.RotateByDegrees(indicator.angle) * scale;
                canvas.DrawCircle(ind.ToSKPoint(), factor * 10, paint);
            }

            // Draw resets the override cursor each frame, so the hand shows only while a control
            // is hovered.
            if (CheckHoverOnScreenControls().Item1)
            {
                Mouse.OverrideCursor = Cursors.Hand;
            }
        }

        /// <summary>
        /// Checks if the mouse is hovering over any of the controls created by the <see cref="DrawOnScreenControls"/> function.
        /// </summary>
        public (bool wasHit, OSCType hittedControl, LayerItems hittedControlItems) CheckHoverOnScreenControls()
        {
            LayerItems selectedItems = GetCurLayer().items.GetSelected();
            Vec2f center = selectedItems.GetCenter();
            // The pixel radii become world distances: within 50 px of the centre is the mover, and
            // a band of ±50 px around 90 px is the rotater. The mover is tested first, so it wins
            // where both overlap.
            float dist = (cursorWorld - center).GetLengthF();
            float epsilon = 50 / scale;
            float epsilonRot = 90 / scale;

            // CHECK MIDDLE
            if (dist < epsilon)
            {
                return (true, OSCType.mover, selectedItems);
            }
            if (Math.Abs(dist - epsilonRot) < epsilon)
            {
                return (true, OSCType.rotater, selectedItems);
            }

            // Scale indicator
            var indicator = GetScalePoint(selectedItems);
            if (indicator.hasIndicator)
            {
                // The handle position must match DrawOnScreenControls: the same rotated offset, in
                // world units this time.
                Vec2f ind = center + indicator.size.RotateByDegrees(indicator.angle);
                float diffScale = (cursorWorld - ind).GetLengthF();

                if (diffScale < epsilon)
                {
                    return (true, OSCType.scaler, selectedItems);
                }
            }
           

            return (false, OSCType.none, selectedItems);
        }

        /// <summary>
        /// Draws temporary objects (we we are drawing)
        /// </summary>
        public void DrawTempItems(bool highQuality)
        {
            if (previewText != null)
            {
                previewText.Draw(this, highQuality);
            }

            if (previewDot != null)
            {
                previewDot.isPreview = true;
                previewDot.Draw(this, highQuality);
            }

            if (previewLineDot0 != null)
            {
                previewLineDot0.Draw(this, highQuality);
            }

            if (previewLineDot1 != null)
            {
                previewLineDot1.Draw(this, highQuality);
            }

            if (previewLine != null)
            {
                previewLine.isPreview = true;
                previewLine.Draw(this, highQuality);
                DrawPerpendicularity(previewLine);
            }

            if (previewCurve != null)
            {
                // create a temporary copy to render a real-time preview without modifying state
                var tempCurve = new CurveObject(new List<Vec2f>(previewCurve.controlPoints));
                
                if (!previewCurve.forceClosedPreview)
                {
                    tempCurve.controlPoints.Add(cursorWorldSnap);
                }
                
                tempCurve.CopySettings(previewCurve);
                tempCurve.isPreview = true;
                tempCurve.forceClosedPreview = previewCurve.forceClosedPreview;
                tempCurve.Draw(this, highQuality);
            }
        }

        /// <summary>
        /// Turns each GRB ring into dots and lines on the layer, all tagged with the ring's GRBID,
        /// and returns the lines per ring with its part number. Rings with fewer than 2 coordinates
        /// are skipped.
        /// </summary>
        private List<(string grbID, List<LineObject> result, int nr)> InsertPolygons(Layer layer, List<coordinateList> polygons, SKColor? lineColor = null)
        {
            List<(string, List<LineObject>, int nr)> retVal = new List<(string, List<LineObject>, int nr)> {};

            if (polygons == null)
            {
                return retVal;
            }
            else
            {
                foreach (var line in polygons)
                {
                    List<LineObject> partialRetVal = new List<LineObject> { };

                    if (line.coordinates.Count < 2)
                    {
                        continue;
                    }
                    int i = 0;
                    DotObject prev = new DotObject();
                    prev.size = 0;
                    prev.pos = MapVec2WorldPos(line.coordinates[0]);
                    DotObject firstObj = prev;
                    layer.items.AddObject(prev, -1);

                    // -2 = voorlaatste punt, -1 laatste punt = zelfde als eerste ringverbinding
                    for (; i < line.coordinates.Count - 1; i++)
                    {
                        DotObject current;
                        // The last coordinate repeats the first, so the segment from the
                        // second-to-last point reuses the first dot. Example: A, B, C, D, A gives
                        // lines A–B, B–C, C–D, D–A over four dots.
                        if (i == line.coordinates.Count - 2)
                        {
                            current = firstObj;
                        }
                        else
                        {
                            current = new DotObject();
                            current.size = 0;
                            current.pos = MapVec2WorldPos(line.coordinates[i + 1]);
                        }
                        

                        LineObject lineObject = new LineObject(prev, current);
                        if (lineColor != null)
                        {
                            lineObject.LineColor = lineColor.Value;
                        }
                        
                        lineObject.GRBID = line.GRBID;
                        firstObj.GRBID = line.GRBID;
                        current.GRBID = line.GRBID;

                        layer.items.AddObject(current, -1);
                        layer.items.AddObject(lineObject, -1);

                        partialRetVal.Add(lineObject);
                        prev = current;
                    }

                    retVal.Add((line.GRBID, partialRetVal, line.nr));
                }
            }

            return retVal;
        }

        private List<LineObject> InsertPolyline(Layer layer, List<MapVec> linepoints, string GRBID, SKColor? lineColor = null)
        {
            List<LineObject> retVal = new List<LineObject>();

            if (linepoints == null)
            {
                return retVal;
            }


            // Open polyline: unlike rings, the last point gets its own dot, and n points give n −
            // 1 lines.
            int i = 0;
            DotObject prev = new DotObject();
            prev.size = 0;
            prev.pos = MapVec2WorldPos(linepoints[0]);

            layer.items.AddObject(prev, -1);
            for (; i < linepoints.Count - 1; i++)
            {
                DotObject current = new DotObject();
                current.size = 0;
                current.pos = MapVec2WorldPos(linepoints[i + 1]);

                LineObject lineObject = new LineObject(prev, current);

                if (lineColor != null)
                {
                    lineObject.LineColor = lineColor.Value;
                }

                retVal.Add(lineObject);
                lineObject.GRBID = GRBID;
                prev.GRBID = GRBID;
                current.GRBID = GRBID;

                layer.items.AddObject(current, -1);
                layer.items.AddObject(lineObject, -1);

                prev = current;
            }

            return retVal;
        }

        private void InsertLineListAsPolyObjects(Layer layer, List<LineObject> lines, PolygonType tp = PolygonType.none, string GRBID = "", SKColor? fillColor = null)
        {
            if (lines == null)
            {
                return;
            }
            
            // One polygon over one ring of lines; fillColor is not used here.
            PolygonObject obj = new PolygonObject(lines, tp);
            obj.GRBID = GRBID;

            layer.items.AddObject(obj, -1);
        }

        private void InsertBooleanLineListAsPolyObject(Layer layer, List<List<LineObject>> lineGroups, PolygonType tp = PolygonType.none, string GRBID = "", SKColor? fillColor = null)
        {
            if (lineGroups == null)
            {
                return;
            }

            // One polygon over several rings in the given order; InsertGRBItems uses it for
            // buildings made of several parts.
            PolygonObject obj = new PolygonObject(lineGroups, tp);
            obj.GRBID = GRBID;
            layer.items.AddObject(obj, -1);
        }

        private void InsertGRBTextItems(Layer layer, List<(MapVec pos, string text, string GRBID)> housenumbers, float size = 85)
        {
            // The bounds are estimated from the text length: "12" at size 85 gets a rect of 170 ×
            // 106.25 units.
            foreach (var hNumber in housenumbers)
            {
                TekstObject to = new TekstObject("");
                to.pos = MapVec2WorldPos(hNumber.pos);
                to.SetTextSize(size);
                to.SetText(hNumber.text);
                to.SetBoundsRect(size * hNumber.text.Length, size * 1.25f);
                to.GRBID = hNumber.GRBID;
                layer.items.AddObject(to, -1);
            }
        }

        /// <summary>
        /// Compares the stored GRB features with the items of a layer copy within 5 cm. Every
        /// feature whose lines and numbers all still match is deleted from the copy; GRBIDs with
        /// any difference are returned and kept. Items not tied to a stored GRBID are left alone.
        /// </summary>
        private List<string> PurgeUnchangedLayerItemsForPolygons(ref LayerItems items, List<coordinateList> polygons, List<(MapVec pos, string text, string GRBID)> numbers, MapVec home)
        {
            // epsilon check
            double epsilon = 0.05;

            // first we delete what we will add again
            List<string> removedGRBIDs = new List<string>();
            // also store all checked GRBIDs
            List<string> checkedGRBIDs = new List<string>();

            // numbers
            if (numbers != null)
            {
                foreach (var number in numbers)
                {
                    string grbId = number.GRBID;
                    if (!checkedGRBIDs.Contains(grbId))
                    {
                        checkedGRBIDs.Add(grbId);
                    }
                    foreach (var itemText in items.tekstobjs)
                    {
                        if (itemText.GRBID == number.GRBID)
                        {
                            // World positions go back to Lambert-72 using the given home, so the
                            // 0.05 m tolerance is in metres.
                            MapVec itemPos = WorldPos2MapVecWithoutHomePos(itemText.pos) + home;
                            // A number that moved or whose text changed marks its whole GRBID as
                            // changed.
                            if (!MapVec.Matches(number.pos, itemPos, epsilon) ||
                               itemText.text != number.text)
                            {
                                if (!removedGRBIDs.Contains(grbId))
                                {
                                    removedGRBIDs.Add(grbId);
                                }
                            }
                        }
                    }
                }
            }
            

            //polygons
            foreach (var polygon in polygons)
            {
                string grbId = polygon.GRBID;
                if (!checkedGRBIDs.Contains(grbId))
                {
                    checkedGRBIDs.Add(grbId);
                }
                // create a simple list of the features we need to insert
                List<(MapVec from, MapVec to)> uncheckedLineSegments = new List<(MapVec, MapVec)>();
                // Consecutive coordinates form the segments; a closed ring of n coordinates gives
                // n − 1 segments.
                for (int i = 1; i < polygon.coordinates.Count; i++)
                {
                    uncheckedLineSegments.Add((polygon.coordinates[i - 1], polygon.coordinates[i]));
                }

                // for each existing lineobject, find the corresponding segment
                foreach (var line in items.lineobjs)
                {
                    if (line.GRBID == grbId)
                    {
                        MapVec from = WorldPos2MapVecWithoutHomePos(line.endpoints[0].pos) + home;
                        MapVec to = WorldPos2MapVecWithoutHomePos(line.endpoints[1].pos) + home;

                        // Each line consumes at most one matching segment, in either direction;
                        // searching from the end lets RemoveAt run safely in the loop.
                        for (int i = uncheckedLineSegments.Count - 1; i >= 0; i--)
                        {
                            var segment = uncheckedLineSegments[i];
                            
                            if (MapVec.Matches(segment.from, from, epsilon) &&
                                MapVec.Matches(segment.to, to, epsilon))
                            {
                                uncheckedLineSegments.RemoveAt(i);
                                break;
                            }
                            else if (MapVec.Matches(segment.to, from, epsilon) &&
                                     MapVec.Matches(segment.from, to, epsilon))
                            {
                                // directions can be each other's inverse too.
                                uncheckedLineSegments.RemoveAt(i);
                                break;
                            }
                        }

                        // We don't care what's left, we will regenerate the full shape anyway.
                    }
                }

                // A stored segment with no matching line means the shape was edited, so the GRBID
                // is kept.
                if (uncheckedLineSegments.Count != 0 && !removedGRBIDs.Contains(grbId))
                {
                    removedGRBIDs.Add(grbId);
                }          
            }

            // NOW, we can delete the "checked" elements
            foreach (var checkedGRBID in checkedGRBIDs)
            {
                // Only unchanged GRBIDs are deleted: their polygons, including any whose every
                // segment carries that GRBID, their loose lines with both endpoint dots, and their
                // text items.
                if (!removedGRBIDs.Contains(checkedGRBID))
                {
                    //delete polygons
                    for (int i = items.polygonobjs.Count - 1; i >= 0; i--)
                    {
                        var polyObj = items.polygonobjs[i];
                        if (polyObj.GRBID == checkedGRBID)
                        {
                            items.polygonobjs.RemoveAt(i);
                        }
                        else
                        {
                            // check polygon composition: are all lines part of the group?
                            bool allLinesMatchGroup = true;
                            foreach (var segment in polyObj.segments)
                            {
                                if (segment.GRBID != checkedGRBID)
                                {
                                    allLinesMatchGroup = false;
                                    break;
                                }
                            }

                            if (polyObj.segments2 != null)
                            {
                                foreach (var segment in polyObj.segments2)
                                {
                                    if (segment.GRBID != checkedGRBID)
                                    {
                                        allLinesMatchGroup = false;
                                        break;
                                    }
                                }
                            }

                            if (allLinesMatchGroup)
                            {
                                items.polygonobjs.RemoveAt(i);
                            }
                        }
                    }

                    //delete loose lines
                    for (int i = items.lineobjs.Count - 1; i >= 0; i--)
                    {
                        LineObject lo = items.lineobjs[i];
                        if (lo.GRBID == checkedGRBID)
                        {
                            items.dotobjs.Remove(lo.endpoints[0]);
                            items.dotobjs.Remove(lo.endpoints[1]);
                            items.lineobjs.RemoveAt(i);
                        }
                    }

                    //delete numbers
                    for (int i = items.tekstobjs.Count - 1; i >= 0; i--)
                    {
                        TekstObject to = items.tekstobjs[i];
                        if (to.GRBID == checkedGRBID)
                        {
                            items.tekstobjs.RemoveAt(i);
                        }
                    }
                }
            }

            return removedGRBIDs;
        }

        /// <summary>
        /// Returns the background layer's items that differ from the stored GRB download, plus the
        /// GRBIDs judged changed. Without stored data it returns an empty set. The background layer
        /// must exist.
        /// </summary>
        public (LayerItems diff, List<string> removedGRBIDs) FindGRBChanges(MapVec home)
        {
            List<string> removedGRBIDs = new List<string>();
            Layer layer = FindLayer(backgroundStr, LayerType.background);
            // The purge works on a copy, so the real background layer stays untouched.
            LayerItems retVal = layer.items.GetCopy(this);


            if (layer.OriginalGRBData == null)
            {
                // nothing to compare to
                return (new LayerItems(), removedGRBIDs);
            }

            GRBData originalData = new GRBData();
            originalData.FetchAllFromJSON(layer.OriginalGRBData);

            if (originalData.ADP != null)
            {
                var result1 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.ADP.GetPolygons(), originalData.ADP.GetParcelNumbers(), home);
                removedGRBIDs.AddRange(result1);
            }
            if (originalData.GBG != null)
            {
                var result2 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.GBG.GetPolygons(), null, home);
                removedGRBIDs.AddRange(result2);
            }
            if (originalData.GBA != null)
            {
                var result3 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.GBA.GetPolygons(), null, home);
                removedGRBIDs.AddRange(result3);
            }
            if (originalData.TBLGBGADR != null)
            {
                var result4 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.TBLGBGADR.GetPolygons(), originalData.TBLGBGADR.GetHouseNumbers(), home);
                removedGRBIDs.AddRange(result4);
            }
            if (originalData.WBN != null)
            {
                var result5 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.WBN.GetPolygons(), null, home);
                removedGRBIDs.AddRange(result5);
            }
            if (originalData.WGO != null)
            {
                var result6 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.WGO.GetPolyLineListsAsCoords(), null, home);
                removedGRBIDs.AddRange(result6);
            }
            if (originalData.WGR != null)
            {
                var result7 = PurgeUnchangedLayerItemsForPolygons(ref retVal, originalData.WGR.GetPolyLineListsAsCoords(), null, home);
                removedGRBIDs.AddRange(result7);
            }

            return (retVal, removedGRBIDs);
        }

        /// <summary>
        /// Replaces all background content with the given GRB data. With storeAsOriginal, the raw
        /// data plus the current homePos are kept as the reference for FindGRBChanges, GetGRBOrigin
        /// and SmartPrintAreaInput.
        /// </summary>
        public void InsertGRBItems(GRBData grbData, bool storeAsOriginal = true)
        {
            Layer layer = FindLayer(backgroundStr, LayerType.background);

            if (storeAsOriginal)
            {
                // The raw dictionary is copied before homePos is added, so the GRBData's own
                // dictionary stays unchanged; missing raw data gives a dictionary with only
                // homePos.
                var rawData = new Dictionary<string, string>(grbData.rawData ?? new Dictionary<string, string>());
                rawData["homePos"] = homePos.toJSON(); // store homePos in case the user changes something to it
                layer.OriginalGRBData = Newtonsoft.Json.JsonConvert.SerializeObject(rawData);
            }
            
            // Every background item goes, including manual edits on that layer.
            layer.items.RemoveAll();

            SKColor buildingWallColor = new SKColor(163, 163, 163);
            SKColor gebiedColor = new SKColor(163, 163, 163);


            if (grbData.ADP != null)
            {
                var polygons = grbData.ADP.GetPolygons();
                var inserted = InsertPolygons(layer, polygons, buildingWallColor);
                var parcelNumbers = grbData.ADP.GetParcelNumbers();
                InsertGRBTextItems(layer, parcelNumbers, 55);
            }

            if (grbData.GBG != null)
            {
                //Apps should ofcourse implement other buildings as booleanly hollow since it's another level of detail
                var polygons = grbData.GBG.GetPolygons();
                var inserted = InsertPolygons(layer, polygons);
                // GRBIDs that occur on more than one ring are buildings made of several parts;
                // each becomes one polygon with its rings ordered by part number, and every other
                // ring gets its own polygon.
                var GRBIDs = inserted.GroupBy(x => x.grbID).Where(g => g.Count() > 1).Select(g => g.Key)
                                                .ToList();
                foreach (var GRBID in GRBIDs)
                {
                    var lineGroups = inserted.Where(x => x.grbID == GRBID)
                                            .OrderBy(x => x.nr)
                                            .Select(x => x.result)
                                            .ToList();
                    InsertBooleanLineListAsPolyObject(layer, lineGroups, PolygonType.house, GRBID);
                }
                foreach (var (GRBID, result, nr) in inserted.Where(x => !GRBIDs.Contains(x.grbID)))
                {
                    InsertLineListAsPolyObjects(layer, result, PolygonType.house, GRBID);
                }
            }
            if (grbData.GBA != null)
            {
                var polygons = grbData.GBA.GetPolygons();
                var inserted = InsertPolygons(layer, polygons);
                //We don't group polygons for annex buildings because the ...'s booleanly creates white space otherwise.
                foreach (var i in inserted)
                {
                    InsertLineListAsPolyObjects(layer, i.result, PolygonType.houseExtension, i.grbID);
                }
            }

            if (grbData.TBLGBGADR != null)
            {
                var housenumbers = grbData.TBLGBGADR.GetHouseNumbers();
                InsertGRBTextItems(layer, housenumbers, 110);
            }

            if (grbData.WBN != null)
            {
                var polygons = grbData.WBN.GetPolygons();
                var inserted = InsertPolygons(layer, polygons, gebiedColor);

                foreach (var i in inserted)
                {
                    InsertLineListAsPolyObjects(layer, i.result, PolygonType.road, i.grbID);
                }
            }

            if (grbData.WGO != null)
            {
                var lines = grbData.WGO.GetPolyLineLists();

                foreach (var line in lines)
                {
                    InsertPolyline(layer, line.Item2, line.Item1, gebiedColor);
                }
            }

            if (grbData.WGR != null)
            {
                var lines = grbData.WGR.GetPolyLineLists();

                foreach (var line in lines)
                {
                    InsertPolyline(layer, line.Item2, line.Item1, gebiedColor);
                }
            }

            // With vector GRB data in place the tile background is switched off.
            showGRB_Tiles = false;
        }

        /// <summary>
        /// Fetches GRB (cadastre) data from WFS(Web Feature Service) service and inserts the JSON into the 'achtergrond' layer.
        /// <para>If the device is offline, falls back to the cadastre copy cached for this plan's address.</para>
        /// </summary>
        public async Task<GRBData> AutoFetchGRB()
        {
            // Gets GRB data for the plan: offline it tries the cache first, then the WFS service;
            // when the fetch throws it falls back to the cache and rethrows only when no cached
            // copy exists.
            string addressId = this.addressData?.Id;

            // Without Wi-Fi the WFS request cannot reach the server and just drops the
            // connection mid-way ("The response ended prematurely"). Use the last copy
            // fetched for this plan instead of failing.
            if (!ConnectionManager.Instance.IsOnline)
            {
                // With no cached copy it still tries the network rather than returning nothing.
                GRBData cached = TryLoadCachedGRB(addressId);
                if (cached != null)
                {
                    return cached;
                }
            }

            WFS wfs = new WFS(Global.wfsService, this);

            GRBData retVal = new GRBData();
            retVal.init(this);

            try
            {
                await retVal.FetchAll(wfs);
            }
            catch (Exception ex)
            {
                // Fall back to the cached copy; without one the error is rethrown.
                Log.Warning(ex, "[PlanView] GRB fetch failed; trying the local cache");

                GRBData cached = TryLoadCachedGRB(addressId);
                if (cached != null)
                {
                    return cached;
                }

                throw;
            }

            // Only results with more than one raw entry are cached, and only when the address has
            // an id, so an empty result never replaces a good cached copy.
            if (!string.IsNullOrEmpty(addressId) && retVal.rawData != null && retVal.rawData.Count > 1)
            {
                LocalStorage.GrbCacheService.Set(addressId, JsonConvert.SerializeObject(retVal.rawData));
            }

            return retVal;
        }

        /// <summary>
        /// Returns null for a missing id, an empty cache entry or unparsable JSON; parse errors are
        /// logged, never thrown.
        /// </summary>
        private static GRBData TryLoadCachedGRB(string addressId)
        {
            if (string.IsNullOrEmpty(addressId))
            {
                return null;
            }

            string json = LocalStorage.GrbCacheService.Get(addressId);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                GRBData data = new GRBData();
                data.FetchAllFromJSON(json);
                Log.Information("[PlanView] GRB served from local cache for {AddressId}", addressId);
                PerfMetrics.Count("grb.cache.hit");
                return data;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[PlanView] Cached GRB for {AddressId} could not be parsed", addressId);
                return null;
            }
        }

        /// <summary>
        /// Recomputes which pipes this line must jump over. Only leiding and afvoergeul lines take
        /// part, and the jump list is reset first.
        /// </summary>
        public void RecalcJumpsForLine(LineObject obj)
        {
            obj.jumps = new List<LineObject>();
            if (obj.lineType != LineType.leiding && obj.lineType != LineType.afvoergeul)
            {
                return;
            }
            foreach (LineObject line in GetCurLayer().items.lineobjs)
            {
                if (line != obj)
                {
                    if (line.lineType == LineType.leiding || line.lineType == LineType.afvoergeul)
                    {
                        var intersection = obj.GetIntersectionWithLine(line);
                        // The crossing must lie strictly inside the new line (parameter between
                        // 0.001 and 0.999), so lines that only meet at an endpoint do not jump. A
                        // pair already recorded on the other line is not added again.
                        if (intersection.HasValue && (double?)(intersection) > 0.001 && (double?)(intersection) < 0.999 && !line.jumps.Contains(obj))
                        {
                            // When a gutter crosses a pipe the jump goes on the pipe; in every
                            // other pairing the new line records it.
                            if (obj.lineType == LineType.afvoergeul && line.lineType == LineType.leiding)
                            {
                                line.jumps.Add(obj);
                            }
                            else
                            {
                                obj.jumps.Add(line);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes how far afvoergeul outlines reach past each endpoint so gutters meeting at a
        /// dot close neatly. Only the current layer's gutter lines are reset and filled.
        /// </summary>
        public void RecalcAfvoerGeulSideExtensions()
        {
            Layer curLayer = GetCurLayer();

            int internalId = 0;
            foreach (var item in curLayer.items.dotobjs)
            {
                // tempID equals the dot's index in dotobjs, which the lookup by key further down
                // relies on.
                item.tempID = internalId++;
            }

            var dot_to_line = new Dictionary<int, List<LineObject>>();
            foreach (var item in curLayer.items.lineobjs)
            {
                if (item.lineType == LineType.afvoergeul)
                {
                    item.extraLengthPerSide = new float[4]; //reset

                    if (!dot_to_line.ContainsKey(item.endpoints[0].tempID))
	                {
		                dot_to_line.Add(item.endpoints[0].tempID, new List<LineObject>());
	                }
                    dot_to_line[item.endpoints[0].tempID].Add(item);

                    if (!dot_to_line.ContainsKey(item.endpoints[1].tempID))
                    {
                        dot_to_line.Add(item.endpoints[1].tempID, new List<LineObject>());
                    }
                    dot_to_line[item.endpoints[1].tempID].Add(item);
                }
            }

            foreach (var item in dot_to_line)
            {
                var center = curLayer.items.dotobjs[item.Key].pos.FlippedY();
                // A dot with one gutter is a free end, so that end gets no extension on either
                // side; index pairs 0/2 and 1/3 are the two sides at start and end.
                if (item.Value.Count == 1)
                {
                    if (item.Key == item.Value[0].endpoints[0].tempID)
                    {
                        item.Value[0].extraLengthPerSide[0] = item.Value[0].extraLengthPerSide[2] = 0;
                    }
                    else
                    {
                        item.Value[0].extraLengthPerSide[1] = item.Value[0].extraLengthPerSide[3] = 0;
                    }
                    continue;
                }
                else
                {
                    var arr = new List<(LineObject obj,int pos, float ang)>();
                    foreach (var obj in item.Value)
                    {
                        var pos = item.Key == obj.endpoints[0].tempID? 0: 1;
                        var pos2 = obj.endpoints[1 - pos].pos.FlippedY();
                        // Angles run counterclockwise with y flipped back to north-up; atan2's
                        // range plus 2π modulo 2π maps them to [0, 2π).
                        var newAng = ((float)(Math.Atan2(pos2.y - center.y, pos2.x - center.x)) + (2 * MathF.PI)) % (2 * MathF.PI);
                        arr.Add((obj, pos, newAng));
                    }
                    // Sorted by angle, each gutter's neighbours around the dot are the previous
                    // and next entries, wrapping at both ends.
                    arr = arr.OrderBy(item => item.ang).ToList();

                    for (int i = 0; i < arr.Count; i++)
                    {
                        int prevInd = (i - 1 + arr.Count) % arr.Count;
						int nextInd = (i + 1) % arr.Count;

                        var el = arr[i];

                        float ang_prev = (el.ang - arr[prevInd].ang);
						float ang_next = ((2 * MathF.PI) - arr[nextInd].ang + el.ang);

                        if (el.pos == 0)
                        {
                            el.obj.extraLengthPerSide[el.pos] = CalcExtraLengthForAng(ang_next, GlobalStyle.afvoerGeulWidth) / 2;
                            el.obj.extraLengthPerSide[el.pos + 2] = -CalcExtraLengthForAng(ang_prev, GlobalStyle.afvoerGeulWidth) / 2;
                            
                        }
                        else
                        {
                            el.obj.extraLengthPerSide[el.pos] = CalcExtraLengthForAng(ang_next, GlobalStyle.afvoerGeulWidth) / 2;
                            el.obj.extraLengthPerSide[el.pos + 2] = -CalcExtraLengthForAng(ang_prev, GlobalStyle.afvoerGeulWidth) / 2;
                        }
                        
                    }
                }
            }
        }

        /// <summary>
        /// Returns d × (1/sin a + 1/tan a), or 0 when sin a is exactly 0. Example: a = π/3 gives
        /// about d × (1.155 + 0.577) = 1.732 d; at a = π/2 the tangent term is near 0, giving about
        /// d.
        /// </summary>
        private float CalcExtraLengthForAng(float a, float d)
        {
            float ca = (float)Math.Sin(a);
            if (ca == 0)
            {
                return 0;
            }
            float sa = (float)Math.Tan(a);
            return d * (1f / ca + 1f / sa);
        }

        /// <summary>
        /// Distance from p to the segment and the closest point on it; the projection parameter is
        /// clamped to 0..1, so beyond the ends the endpoint is returned. Example: a segment from
        /// (0,0) to (10,0) with p (15,3) gives (10,0) and about 5.83.
        /// </summary>
        private static (float dist, Vec2f point) DistanceToLine(Vec2f p, LineObject line)
        {
            float l2 = line.GetLengthSquared();
            // A zero-length segment is treated as a point.
            if (l2 == 0) {
                if (line.endpoints[0] != null)
                {
                    return ((p - line.endpoints[0].pos).GetLengthF(), line.endpoints[0].pos);
                }
                else
                {
                    return ((p - line.endpoints[1].pos).GetLengthF(), line.endpoints[1].pos);
                }
            }

            float t = ((p.x - line.endpoints[0].pos.x) * (line.endpoints[1].pos.x - line.endpoints[0].pos.x) + (p.y - line.endpoints[0].pos.y) * (line.endpoints[1].pos.y - line.endpoints[0].pos.y)) / l2;
            t = Math.Max(0, Math.Min(1, t));

            float projectionX = line.endpoints[0].pos.x + t * (line.endpoints[1].pos.x - line.endpoints[0].pos.x);
            float projectionY = line.endpoints[0].pos.y + t * (line.endpoints[1].pos.y - line.endpoints[0].pos.y);

            Vec2f projection = new Vec2f(projectionX, projectionY);
            return ((p - projection).GetLengthF(), projection);
        }

        /// <summary>
        /// Finds the most close snap point
        /// </summary>
        /// <returns></returns>
        public SnapResult FindSnapPoint(bool limited)
        {
            // Objects in the current layer are searched first, and any hit there is returned at
            // once.
            SnapResult retVal = new SnapResult();
            Layer curLayer = GetCurLayer();
            retVal = FindSnapPointInLayer(curLayer, limited);

            if (retVal.found == true)
            {
                return retVal;
            }

            // Otherwise background and "other" layers are searched, unless the tool does not snap
            // to GRB, GRB snapping is off, or the current layer is itself a background.
            if (this.ShouldCurrentToolSnapToGRB() && isSnapToGRB && curLayer.layerType != LayerType.background)
            {
                List<Layer> layers = GetOrderedLayerList();

                List<Layer> backgroundLayers = new List<Layer>();

                // add layers to backgrounds (to allow for secondary cadastre layers)
                foreach (var curLayer2 in layers)
                {
                    if (curLayer2.layerType == LayerType.background || curLayer2.layerType == LayerType.other)
                    {
                        backgroundLayers.Add(curLayer2);
                    }
                }
                // Reversing again restores tree order; because only a strictly closer hit replaces
                // a found one, ties keep the earlier layer.
                backgroundLayers.Reverse();

                var retVal2 = retVal;

                foreach (var curLayer2 in backgroundLayers)
                {
                    SnapResult newSR = FindSnapPointInLayer(curLayer2, false);
                    {
                        if (newSR.found == true)
                        {
                            // Background hits give only a position, with no object, so new drawing
                            // is never attached to or splits GRB geometry.
                            newSR.snapObject = null; // do not bind
                            if (retVal2.found == false)
                            {
                                retVal2 = newSR;
                            }
                            else if (newSR.dist < retVal2.dist)
                            {
                                retVal2 = newSR;
                            }
                        }
                    }
                }
                retVal = retVal2;
            }

            return retVal;
        }

        private SnapResult FindSnapPointInLayer(Layer layer, bool limited)
        {
            // The snap radius is Global.snapDist screen pixels in world units, so snapping feels
            // the same at every zoom.
            float snapEpsilon = Global.snapDist / scale;

            SnapResult retVal = new SnapResult();

#pragma warning disable CS0219 
            bool hasNecessaryConditionsToAutoSnapInBackground = false;
            if (layer.titel == backgroundStr) hasNecessaryConditionsToAutoSnapInBackground = true;
#pragma warning restore CS0219


            // check dotobjects first
            float closestDist = snapEpsilon;

            foreach (var dotObj in layer.items.dotobjs)
            {
                // In limited mode dots count only on the background layer and only when they have
                // no option, so the user's own symbols are not snapped to.
                if (limited == true && !(dotObj.option.IsNullOrEmpty() && hasNecessaryConditionsToAutoSnapInBackground == true))
                {
                    continue;
                }

                {
                    float dist = (cursorWorld - dotObj.pos).GetLengthF();

                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        retVal.snapObject = dotObj;
                        retVal.pos = dotObj.pos;
                        retVal.found = true;
                        retVal.dist = dist;
                    }
                }
            }

            foreach (var curveObj in layer.items.curveobjs)
            {
                if (limited == true && !hasNecessaryConditionsToAutoSnapInBackground)
                {
                    continue;
                }

                foreach (var cp in curveObj.controlPoints)
                {
                    float dist = (cursorWorld - cp).GetLengthF();

                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        retVal.snapObject = curveObj;
                        retVal.pos = cp;
                        retVal.found = true;
                        retVal.dist = dist;
                    }
                }
            }

            // Any dot or curve point within the radius beats every line, even a closer one.
            if (retVal.found == true)
            {
                return retVal;
            }

            // now check lines
            retVal.found = false;

            closestDist = snapEpsilon;
            foreach (var lineObj in layer.items.lineobjs)
            {
                // Limited mode skips pipes, gutters, free-outlet lines and any plain line on the
                // background layer.
                if (limited == true && (lineObj.lineType == LineType.leiding || lineObj.lineType == LineType.afvoergeul || (lineObj.lineType == LineType.line && lineObj.option.Contains("afvoerVrijeUitloop")) || (lineObj.lineType == LineType.line && hasNecessaryConditionsToAutoSnapInBackground == true)))
                {
                    continue;
                }
                

                var info =  DistanceToLine(cursorWorld, lineObj);

                if (info.dist < closestDist)
                {
                    closestDist = info.dist;
                    retVal.snapObject = lineObj;
                    retVal.pos = info.point;
                    retVal.found = true;
                    retVal.dist = closestDist;
                }
            }

            return retVal;
        }

        public void DrawSnapPreview()
        {
            if (snapResult.found)
            {
                // Drawn inside the world-space transform, so sizes are divided by scale to stay
                // constant in pixels: a circle for dots, a cross for lines.
                SKPoint snapWorld = snapResult.pos.ToSKPoint();

                if (snapResult.snapObject is DotObject)
                {
                    SKPaint paint = new SKPaint();
                    paint.Style= SKPaintStyle.Stroke;
                    paint.StrokeWidth = 2 / scale;
                    paint.Color = GlobalStyle.selectColor;
                    canvas.DrawCircle(snapWorld, Global.snapDist / scale, paint);
                }
                else if (snapResult.snapObject is LineObject)
                {
                    SKPaint paint = new SKPaint();
                    paint.Style = SKPaintStyle.StrokeAndFill;
                    paint.StrokeWidth = 2 / scale;
                    paint.Color = GlobalStyle.selectColor;
                    // 0.707 ≈ 1/√2 makes each cross arm reach the snap radius.
                    float x = Global.snapDist * 0.707f / scale;
                    canvas.Translate(snapWorld);
                    canvas.DrawLine(-x, -x, x, x, paint);
                    canvas.DrawLine(x, -x, -x, x, paint);
                    canvas.Translate(new SKPoint(-snapWorld.X, -snapWorld.Y));
                }
            }
        }

        /// <summary>
        /// Splits the current layer's pipes, gutters and free-outlet lines at a dot into incoming
        /// and outgoing ones. A line flows from endpoint 0 to endpoint 1 unless flipped.
        /// </summary>
        private (List<LineObject>, List<LineObject>) GetLeidingenForPut(DotObject d)
        {
            List<LineObject> retValUpstream = new List<LineObject>();
            List<LineObject> retValDownstream = new List<LineObject>();
            
            foreach (var lineObj in GetCurLayer().items.lineobjs)
            {

                if (lineObj.lineType == LineType.leiding || lineObj.lineType == LineType.afvoergeul || (lineObj.lineType == LineType.line && lineObj.option.Contains("afvoerVrijeUitloop")))
                {
                    if (lineObj.endpoints[0] == d)
                    {
                        if (lineObj.flipped)
                        {
                            retValUpstream.Add(lineObj);
                        }
                        else
                        {
                            retValDownstream.Add(lineObj);
                        }
                    }
                    else if (lineObj.endpoints[1] == d)
                    {
                        if (lineObj.flipped)
                        {
                            retValDownstream.Add(lineObj);
                        }
                        else
                        {
                            retValUpstream.Add(lineObj);
                        }
                    }
                }
            }

            return (retValUpstream, retValDownstream);
        }

        /// <summary>
        /// Returns true when an incoming line has a different drainage type, comparing
        /// case-insensitively; "gemengd" never conflicts, and no incoming lines mean no conflict.
        /// </summary>
        private bool IsUpstreamConflictWithAfvoerType(List<LineObject> upstream, string afvoertype)
        {
            foreach (var lo in upstream)
            {
                var thisType = lo.GetAfvoerType();
                if (afvoertype.ToLower() == "gemengd")
                {
                    return false;
                }

                if (afvoertype.ToLower() != thisType.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pushes a dot's drainage type downstream: each line below it and each dot at its lower
        /// end takes the type, unless that dot has incoming lines of another type, which stops the
        /// spread there.
        /// </summary>
        public void PropagateAfvoertType(DotObject o)
        {
            var afvoertype = o.GetAfvoerType();
            //stop the madness
            if (afvoertype == "")
            {
                System.Windows.MessageBox.Show("Geen geldige afvoertype.");
                return;
            }

            List<LineObject> toCheck = new List<LineObject>();

            var (upstream, downstream) = GetLeidingenForPut(o);

            if (!IsUpstreamConflictWithAfvoerType(upstream, afvoertype))
            {
                toCheck.AddRange(downstream);
            }


            int engagementCounter = 0;
            // The walk is a stack, depth first, and stops after 10 lines, so a loop in the network
            // cannot run forever. A checkpoint is saved only when a line changed.
            while (toCheck.Count > 0 && engagementCounter<10)
            {
                engagementCounter += 1;

                var line = toCheck.Last();
                toCheck.RemoveAt(toCheck.Count - 1);

                line.ConvertToAfvoerType(afvoertype);

                DotObject? nextEndpoint = line.flipped ? line.endpoints[0] : line.endpoints[1];

                var (upstream2, downstream2) = GetLeidingenForPut(nextEndpoint);

                if (!IsUpstreamConflictWithAfvoerType(upstream2, afvoertype))
                {
                    nextEndpoint.ConvertToAfvoerType(afvoertype);
                    toCheck.AddRange(downstream2);
                }
            }

            if (engagementCounter > 0)
            {
                CheckpointManager.MakeCheckpoint(this);
            }
            
            this.isDirty = true;
        }

        /// <summary>
        /// Gives a line's drainage type to the line itself, to both its end dots when they have no
        /// conflicting incoming lines, and to everything downstream of its lower end.
        /// </summary>
        public void PropagateAfvoertType(LineObject line)
        {
            var afvoertype = line.GetAfvoerType();
            //stop the madness
            if (afvoertype == "")
            {
                System.Windows.MessageBox.Show("Geen geldige afvoertype.");
                return;
            }

            List<LineObject> toCheck = new List<LineObject>();


            line.ConvertToAfvoerType(afvoertype);

            DotObject? nextEndpoint0 = line.flipped ? line.endpoints[0] : line.endpoints[1];
            DotObject? nextEndpoint1 = line.flipped ? line.endpoints[1] : line.endpoints[0];

            var (upstream0, downstream0) = GetLeidingenForPut(nextEndpoint1);
            if (!IsUpstreamConflictWithAfvoerType(upstream0, afvoertype))
            {
                nextEndpoint1.ConvertToAfvoerType(afvoertype);
            }

            var (upstream, downstream) = GetLeidingenForPut(nextEndpoint0);
            if (!IsUpstreamConflictWithAfvoerType(upstream, afvoertype))
            {
                nextEndpoint0.ConvertToAfvoerType(afvoertype);

                toCheck.AddRange(downstream);
            }


            // The counter starts at 1, so at most 99 further lines are converted.
            int engagementCounter = 1;
            while (toCheck.Count > 0 && engagementCounter<100)
            {
                engagementCounter += 1;

                var newLine = toCheck.Last();
                toCheck.RemoveAt(toCheck.Count - 1);

                newLine.ConvertToAfvoerType(afvoertype);

                DotObject? nextEndpoint = newLine.flipped? newLine.endpoints[0]: newLine.endpoints[1];

                var (upstream2, downstream2) = GetLeidingenForPut(nextEndpoint);

                if (!IsUpstreamConflictWithAfvoerType(upstream2, afvoertype))
                {
                    nextEndpoint.ConvertToAfvoerType(afvoertype);
                    toCheck.AddRange(downstream2);
                }
            }

            CheckpointManager.MakeCheckpoint(this);
            this.isDirty = true;
        }

        /// <summary>
        /// Marks, on a preview line, existing lines that are parallel or square to it where they
        /// meet its ends, so the user sees alignment while drawing.
        /// </summary>
        public void DrawPerpendicularity(LineObject line)
        {
            List<DotObject> startPoints = new List<DotObject>();
            List<DotObject> endPoints = new List<DotObject>();
            List<LineObject> matchesStart = new List<LineObject>();
            List<LineObject> matchesEnd = new List<LineObject>();

            // Segments shorter than 0.5 world units have no stable direction and are skipped.
            if ((line.endpoints[1].pos - line.endpoints[0].pos).GetLengthF() < 0.5f)
            {
                return;
            }

            float innerLineCursorDist = 10.5f;
            Layer curLayer = GetCurLayer();
            foreach (var p in curLayer.items.dotobjs)
            {
                float dist = (p.pos - line.endpoints[0].pos).GetLengthF();
                float dist2 = (p.pos - line.endpoints[1].pos).GetLengthF();

                // Dots within 10.5 units of an end are collected; a dot near both ends counts only
                // for the start.
                if (dist < innerLineCursorDist)
                {
                    startPoints.Add(p);
                }
                else if (dist2 < innerLineCursorDist)
                {
                    endPoints.Add(p);
                }
            }

            // Only lines that start at a dot near the start, or end at a dot near the end, are
            // compared.
            foreach (var l in curLayer.items.lineobjs)
            {
                foreach (var sp in startPoints)
                {
                    if (l.endpoints[0] == sp)
                    {
                        matchesStart.Add(l);
                    }
                }

                foreach (var ep in endPoints)
                {
                    if (l.endpoints[1] == ep)
                    {
                        matchesEnd.Add(l);
                    }
                }
            }

            List<PerpendicularDirection> perpListStart = new List<PerpendicularDirection>();
            List<PerpendicularDirection> perpListEnd = new List<PerpendicularDirection>();

            foreach (var m in matchesStart)
            {
                var perpItem = GetPerpAndColinear(line, m);
                if (perpItem != PerpendicularDirection.None)
                {
                    perpListStart.Add(perpItem);
                }
                
            }
            foreach (var m in matchesEnd)
            {
                var perpItem = GetPerpAndColinear(line, m);
                if (perpItem != PerpendicularDirection.None)
                {
                    perpListEnd.Add(perpItem);
                }
                
            }

            if (perpListStart.Count > 0)
            {
                DrawLinePerpendicularDirections(line, 1, perpListStart);
            }

            if (perpListEnd.Count > 0)
            {
                DrawLinePerpendicularDirections(line, 0, perpListEnd);
            }
        }

        /// <summary>
        /// Draws at the chosen endpoint in world space, sized by 1/scale: parallel gets two short
        /// strokes beside the line, perpendicular gets a right-angle mark on the matching side.
        /// </summary>
        public void DrawLinePerpendicularDirections(LineObject lo, int endpointIndex, List<PerpendicularDirection> directions)
        {
            using (new SKAutoCanvasRestore(canvas))
            {
                Vec2f p0 = lo.endpoints[endpointIndex].pos;
                Vec2f p1 = lo.endpoints[1 - endpointIndex].pos;

                canvas.Translate(p0.ToSKPoint());

                // we can transform to world units as the canvas is in worldspace
                Vec2f unif = (p1 - p0).Normalized();
                Vec2f perp = unif.Perpendicular();

                var paint = new SKPaint();

                paint.StrokeWidth = 3 / scale;
                paint.Color = new SKColor(150, 150, 255);

                foreach (PerpendicularDirection dir in directions)
                {
                    if (dir == PerpendicularDirection.Parallel)
                    {
                        float width = 10 / scale;
                        float offset = 2;

                        var newPoint = (perp + unif * offset) * width;
                        var newPoint2 = (perp - unif * offset) * width;

                        canvas.DrawLine(newPoint.x, newPoint.y, newPoint2.x, newPoint2.y, paint);

                        var newPoint3 = (perp * -1f + unif * offset) * width;
                        var newPoint4 = (perp * -1f - unif * offset) * width;
                        canvas.DrawLine(newPoint3.x, newPoint3.y, newPoint4.x, newPoint4.y, paint);
                    }
                    else
                    {
                        float factor = 1;
                        if (dir == PerpendicularDirection.PerpClockwise)
                        {
                            factor = -1;
                        }

                        float width = 10 / scale;
                        float offset = 5;

                        var newPoint = (perp * factor + unif) * width;
                        var newPoint2 = (perp * factor + unif * offset) * width;
                        canvas.DrawLine(newPoint.x, newPoint.y, newPoint2.x, newPoint2.y, paint);

                        var newPoint3 = (perp * factor * offset + unif) * width;
                        canvas.DrawLine(newPoint.x, newPoint.y, newPoint3.x, newPoint3.y, paint);
                    } 
                }
            }
        }

        /// <summary>
        /// Compares the two directions through unit vectors: a cross product within the limit means
        /// parallel, a dot product within it means perpendicular, and the cross sign tells the
        /// side. Any other angle gives None.
        /// </summary>
        public static PerpendicularDirection GetPerpAndColinear(LineObject line1, LineObject line2)
        {
            var unif1 = (line1.endpoints[1].pos - line1.endpoints[0].pos).Normalized();
            var unif2 = (line2.endpoints[1].pos - line2.endpoints[0].pos).Normalized();

            float cross = unif1.x * unif2.y - unif2.x * unif1.y;

            if (Math.Abs(cross) < angleSnapEpsilon)
            {
                // parallel
                return PerpendicularDirection.Parallel;
            }
            else if (Math.Abs(unif1.x * unif2.x + unif1.y * unif2.y) < angleSnapEpsilon)
            {
                // perp
                if (cross > 0)
                {
                    return PerpendicularDirection.PerpCounterClockwise;
                }
                else if (cross < 0)
                {
                    return PerpendicularDirection.PerpClockwise;
                }
            }

            return PerpendicularDirection.None;
        }

        /// <summary>
        /// Clamps f to [min, max], checking min first.
        /// </summary>
        public float Clip(float f, float min, float max)
        {
            if (f < min)
            {
                return min;
            }
            if (f > max)
            {
                return max;
            }
            return f;
        }

        /// <summary>
        /// Draws grid lines dist pixels apart over the screen, one step beyond each side. In
        /// template mode lines outside the page are skipped and the rest are clipped to the page.
        /// </summary>
        public void DrawGrid(float startx, float starty, float w, float h, float dist, bool tens)
        {
            Vec2f rectTopLeft = new Vec2f();
            Vec2f rectBottomRight = new Vec2f();
            bool clippingRequired = false;

            if (afdrukTemplateMode)
            {
                rectTopLeft = World2Screen(this.pageBounds.min);
                rectBottomRight = World2Screen(this.pageBounds.max);
            }

            float curx = startx;
            float cury = starty;

            float maxx = startx + w + dist;
            float maxy = starty + h + dist;

            var paint = new SKPaint();

            if (tens)
            {
                paint.Color = new SKColor(90, 90, 90);
            }
            else
            {
                paint.Color = new SKColor(220, 220, 220);
            }

            while (curx < maxx)
            {
                clippingRequired = false;

                float x1 = curx;
                float y1 = starty - dist;
                float x2 = curx;
                float y2 = maxy;

                if (afdrukTemplateMode)
                {
                    if (curx < rectTopLeft.x || curx > rectBottomRight.x)
                    {
                        clippingRequired = true;
                    }
                    y1 = Clip(y1, rectTopLeft.y, rectBottomRight.y);
                    y2 = Clip(y2, rectTopLeft.y, rectBottomRight.y);
                }

                if (!clippingRequired)
                {
                    canvas.DrawLine(x1, y1, x2, y2, paint);
                }                

                curx += dist;
            }

            while (cury < maxy)
            {
                clippingRequired = false;

                float x1 = startx - dist;
                float y1 = cury;
                float x2 = maxx;
                float y2 = cury;

                if (afdrukTemplateMode)
                {
                    if (cury < rectTopLeft.y || cury > rectBottomRight.y)
                    {
                        clippingRequired = true;
                    }

                    x1 = Clip(x1, rectTopLeft.x, rectBottomRight.x);
                    x2 = Clip(x2, rectTopLeft.x, rectBottomRight.x);
                }

                if (!clippingRequired)
                {
                    canvas.DrawLine(x1, y1, x2, y2, paint);
                }

                cury += dist;
            }
        }

        /// <summary>
        /// Rounds each coordinate to the nearest grid step for the current zoom. Example: at scale
        /// 1.5 the step is 10, so 123.4 becomes 120.
        /// </summary>
        public Vec2f Snap2Grid(Vec2f input)
        {
            float gridSize = getGridSize(false);
            Vec2f v = new Vec2f(input.x, input.y) / gridSize;
            float newx = (float)Math.Round(v.x);
            float newy = (float)Math.Round(v.y);
            return new Vec2f(newx, newy) * gridSize;
        }

        /// <summary>
        /// Finer grids at higher zoom: the normal grid runs from 0.25 units above scale 20 to 1000
        /// units below 0.05; the "tens" grid uses coarser steps for the darker overlay.
        /// </summary>
        public float getGridSize(bool tens = false)
        {
            if (tens)
            {
                if (scale > 20)
                {
                    return 1;
                }
                else if (scale > 5)
                {
                    return 10;
                }
                else if (scale > 0.2)
                {
                    // This tens-grid is suppose to just draw larger grids on top of each otherlayer.
                    // When zoomed in more, we want a bigger grid. Only on our paper template afdruk.
                    return 100f;
                }
                else if (scale > 0.05)
                {
                    // Same here, when zoomed out to nice A4/A3 paper and 1:100 ratio.
                    // we display larget tens AND slightly smaller aml.
                    return 100f;
                }
                else
                {
                    return 1000;
                }
            }

            if (scale > 20)
            {
                return 0.25f;
            }
            else if (scale > 15)
            {
                return 0.5f;
            }
            else if (scale > 10)
            {
                return 1;
            }
            else if (scale > 2)
            {
                return 5;
            }
            else if (scale > 1)
            {
                return 10;
            }
            else if (scale > 0.2)
            {
                return 20;
            }
            else if (scale > 0.05)
            {
                return 200;
            }
            else
            {
                return 1000;
            }
        }

        public void DrawGrid(bool tens)
        {
            float gridSize = getGridSize(tens);
            // Starts at the grid line nearest the screen's top-left corner, so lines stay fixed in
            // the world while panning; the spacing is turned into pixels.
            Vec2f v = Screen2World(new Vec2f()) / gridSize;
            float clownx = (float)Math.Round(v.x);
            float clowny = (float)Math.Round(v.y);

            Vec2f v2 = new Vec2f(clownx, clowny);

            v2 = World2Screen(v2 * gridSize);
            Vec2f renderer = new Vec2f(this.W, this.H);
            gridSize *= scale;


            DrawGrid(v2.x, v2.y, renderer.x, renderer.y, gridSize, tens);
        }

        /// <summary>
        /// Renders the drawing at the resolution of the specified export setting and restores the view afterwards.
        /// Returns null.
        /// </summary>
        public WriteableBitmap GetImage(AfbeeldingExportSettings res)
        {
            int origW = this.W;
            int origH = this.H;

            var aabb = DoZoomFit().Item2;

            int newW = 1;
            int newH = 1;

            // The longer side gets the maximum resolution; example: 2000 px at ratio 1.5 gives
            // 2000 × 1333.
            float ratio = aabb.x / aabb.y;
            if (ratio > 1)
            {
                newW = res.maxResolutie;
                newH = (int)(newW / ratio);
            }
            else
            {
                newH = res.maxResolutie;
                newW = (int)(newH * ratio);
            }

            // Renders once at the export size, then restores the on-screen size and fit.
            this.SetSize(newW, newH);
            this.DoZoomFit();
            this.isDirty = true;
            Draw(false, false);

            // Reset
            SetSize(origW, origH);
            DoZoomFit();

            return null;
        }


        /// <summary>
        /// Repaints the whole canvas when dirty: white background, optional map tiles, template
        /// page frame, visible layers, previews and snap marker in world space, then the selection
        /// box, controls and cursor in screen space.
        /// </summary>
        public void Draw(bool isMouseOver = false, bool editor = true, bool highQuality = false)
        {
            isEditor = editor;

            if (rootLayer.children.Count == 0)
            {
                return;
            }

            if (!isDirty)
            {
                return;
            }

            if (bitmap == null || canvas == null) { return; }

            if (!editor)
            {
                // Outside the editor the bitmap is locked during drawing and its whole area marked
                // dirty afterwards, so WPF picks up the new pixels.
                bitmap.Lock();
            }
            
            canvas.Clear(clearColor);

            if (this.showGRB_Tiles)
            {
                // Tiles wait until the shared WMTS service has capabilities; until then a
                // background request is started and this frame has no tiles.
                if (wmts == null && Global.wmtsService?.capabilities == null) { Global.wmtsService?.RequestCapabilitiesInBackground(); }
                else
                {
                    using (new SKAutoCanvasRestore(canvas))
                    {
                        if (this.wmts == null)
                        {
                            this.wmts = new WMTS(Global.wmtsService);
                        }
                        wmts.Update(this, ref canvas);
                    }
                }
                
            }

            int nrItemsUnderCursor = 0;

            if (this.afdrukTemplateMode == true)
            {
                // Grey screen-space bands outside the page show what will not be printed.
                using (new SKAutoCanvasRestore(canvas))
                {
                    Vec2f pMin = World2Screen(pageBounds.min);
                    Vec2f pMax = World2Screen(pageBounds.max);

                    // fill outside of the area with opaque gray to make it clear what can be drawn and what is invisible on A3 
                    var paint = new SKPaint();
                    paint.Color = new SKColor(200, 200, 200);
                    canvas.DrawRect(0, 0, pMin.x, H, paint);
                    canvas.DrawRect(pMin.x, 0, pMax.x - pMin.x, pMin.y, paint);
                    canvas.DrawRect(pMax.x, 0, W, H, paint);
                    canvas.DrawRect(0, pMax.y, pMax.x, H, paint);
                }
                
            }

            // draw solid layers
            foreach (var layer in GetOrderedLayerRenderList())
            {
                // The grid is drawn just before the selected layer, in the editor only.
                bool isCurrentLayer = (layer == selectedLayer);

                if (isCurrentLayer && isEditor == true)
                {
                    if (isGridVisible)
                    {
                        DrawGrid(false);
                        DrawGrid(true);
                    }
                }

                using (new SKAutoCanvasRestore(canvas))
                {
                    // Scale then translate, so a world point p lands at (p + pan) × scale,
                    // matching World2Screen.
                    canvas.Scale(scale);
                    canvas.Translate(pan.ToSKPoint());
                    var r = layer.DrawAll(this, isCurrentLayer, highQuality);
                    nrItemsUnderCursor += r.highlightCount;
                }
            }

            // draw temp objectss (we are drawing)
            using (new SKAutoCanvasRestore(canvas))
            {
                canvas.Scale(scale);
                canvas.Translate(pan.ToSKPoint());
                if (isEditor == true)
                {
                    DrawTempItems(highQuality);

                    if (snapResult.found && !isInteractingWithControls)
                    {
                        DrawSnapPreview();
                    }
                }
            }

            if (isEditor == true)
            {
                // The box is drawn in screen pixels once it is longer than 15 px diagonally, so a
                // plain click shows none.
                if (isSelectingBox && (selectionBoxB - selectionBoxA).GetLengthF() > 15)
                {
                    var paint = new SKPaint();
                    paint.Color = new SKColor(0, 0, 0);
                    paint.StrokeWidth = 1;
                    canvas.DrawLine(selectionBoxA.x, selectionBoxA.y, selectionBoxB.x, selectionBoxA.y, paint);
                    canvas.DrawLine(selectionBoxB.x, selectionBoxA.y, selectionBoxB.x, selectionBoxB.y, paint);
                    canvas.DrawLine(selectionBoxB.x, selectionBoxB.y, selectionBoxA.x, selectionBoxB.y, paint);
                    canvas.DrawLine(selectionBoxA.x, selectionBoxB.y, selectionBoxA.x, selectionBoxA.y, paint);
                }

                // Each frame resets the cursor; later checks win: controls, then items under the
                // cursor, then crosshair for line and rotation tools, then hand for image tools.
                Mouse.OverrideCursor = null;

                if (!CheckSelection())
                {
                    DrawOnScreenControls();
                }

                if (nrItemsUnderCursor > 0)
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                }

                if ((IsCurToolLine() || curTool == PlanTool.lookAtRotation) && isMouseOver)
                {
                    Mouse.OverrideCursor = Cursors.Cross;
                }

                if ((curTool == PlanTool.image || curTool == PlanTool.pictogram) && isMouseOver)
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                }
            }

            if (!editor)
            {
                bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, this.W, this.H));
                bitmap.Unlock();
            }

            // Cleared only after a full paint; the early returns above leave it set.
            isDirty = false;
        }

        public BitmapSource GetBitmap()
        {
            return bitmap;
        }

        public System.Drawing.Image GetImage()
        {
            // The stream is left open because System.Drawing.Image.FromStream needs it for as long
            // as the image lives.
            MemoryStream outStream = new MemoryStream();
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(outStream);
            outStream.Position = 0;
            
            return System.Drawing.Image.FromStream(outStream);
        }

        /// <summary>
        /// found is false until a search hits. snapObject is the object to reuse or split, and it
        /// is null for background hits; dist is in world units.
        /// </summary>
        public class SnapResult
        {
            public Vec2f pos;
            public IPrimitive snapObject;
            public bool found;
            public float dist;
        }

        /// <summary>
        /// Kind of on-screen control under the cursor, as returned by CheckHoverOnScreenControls.
        /// </summary>
        public enum OSCType
        {
            none = 0,
            mover,
            rotater,
            scaler
        };

        /// <summary>
        /// Result of GetPerpAndColinear; None means neither parallel nor perpendicular within
        /// angleSnapEpsilon.
        /// </summary>
        public enum PerpendicularDirection
        {
            None = 0,
            PerpClockwise,
            PerpCounterClockwise,
            Parallel
        };

        /// <summary>
        /// Layer titles matched exactly by FindLayer, SetSelectedLayer and the print helpers.
        /// </summary>
        static public string afdrukbereikStr = "Afdrukbereik";
        static public string bestaandeToestandStr = "bestaande toestand";
        static public string ontworpenToestandStr = "ontworpen toestand";
        static public string totaalOverzichtStr = "Totaaloverzicht";
        static public string totaalOverzichtBTStr = "Totaaloverzicht BT";
        static public string totaalOverzichtOTStr = "Totaaloverzicht OT";
        static public string backgroundStr = "Achtergrond";
    }
}
