/*
 * Builds a horizontal bar showing how a module's tank volume splits into batteries, hardware and
 * empty space, and lets the player drag the two boundaries. Create attaches an
 * AxeAllocationBarItem, which builds a label, a track of three coloured segments and two handle
 * strips. Each frame Update re-reads battVolume, hwVolume and CachedVolumeLiters from the module
 * and re-anchors everything. Each strip carries an AxeAllocationDragHandle that turns pointer
 * movement into a fraction of the track width for OnHandleDrag, which pushes a new split through
 * LiveUpdateSplit; releasing the handle calls CommitAllocationDrag.
 */
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RPAxe
{
    public class AxeAllocationBarItem : MonoBehaviour
    {
        // Draggable boundary handle width.
        private const float HandleWidth = 18f;
        private const float HandleHalfWidth = 9f; // track inset so handles straddle the exact allocation boundaries

        /// <summary>
        /// Parent of the segments and handles; its width is the 0..1 span that both the layout
        /// fractions and the drag deltas are measured against.
        /// </summary>
        private RectTransform _track;
        private RectTransform _battRect;
        private RectTransform _hwRect;
        private RectTransform _emptyRect;
        private RectTransform _handleBH;
        private RectTransform _handleHE;
        private Text _label;

        /// <summary>
        /// Source of every displayed value and target of every drag; once it is null, Update
        /// destroys this bar's GameObject.
        /// </summary>
        public ModuleAxeAvionics Module { get; private set; }

        /// <summary>
        /// Creates a batteries | hardware | empty allocation bar: one segment
        /// per share, plus two draggable handles at the batteries|hardware and
        /// hardware|empty boundaries.
        /// </summary>
        public static GameObject Create(Transform parent, ModuleAxeAvionics module, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Anchored to the top edge and stretched across the parent's width at a fixed 44-unit
            // height; the LayoutElement asks a parent layout group for the same height and all
            // spare width.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(0f, 44f);

            var le = go.AddComponent<LayoutElement>();
            le.minHeight = 44f;
            le.preferredHeight = 44f;
            le.flexibleWidth = 1f;

            var item = go.AddComponent<AxeAllocationBarItem>();
            // Module has to be set before BuildUI, because BuildUI ends by calling
            // RefreshFromModule, which reads it.
            item.Module = module;
            item.BuildUI(rt);
            return go;
        }

        private void BuildUI(RectTransform root)
        {
            // Readout text inside the top padding, above the bar.
            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(root, false);
            var labelRt = (RectTransform)labelGo.transform;
            labelRt.anchorMin = new Vector2(0f, 1f);
            labelRt.anchorMax = new Vector2(1f, 1f);
            labelRt.pivot = new Vector2(0.5f, 1f);
            labelRt.sizeDelta = new Vector2(0f, 18f);
            _label = labelGo.AddComponent<Text>();
            _label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _label.fontSize = 12;
            _label.alignment = TextAnchor.MiddleCenter;
            _label.color = Color.white;

            // Track area: segments and handles live here.
            var trackGo = new GameObject("Track", typeof(RectTransform));
            trackGo.transform.SetParent(root, false);
            _track = (RectTransform)trackGo.transform;
            _track.anchorMin = new Vector2(0f, 0f);
            _track.anchorMax = new Vector2(1f, 1f);
            // Inset by HandleHalfWidth at each side, 4 units at the bottom and 20 at the top: in
            // the 44-unit bar that leaves a 20-unit-high track below the 18-unit label, and a
            // handle centred on fraction 0 or 1 still lies within the bar.
            _track.offsetMin = new Vector2(HandleHalfWidth, 4f);
            _track.offsetMax = new Vector2(-HandleHalfWidth, -20f);

            // Segments are laid out back-to-back from left to right.
            _battRect = MakeSegment(_track, "Batt", new Color(0.25f, 0.75f, 0.35f)); // green — batteries
            _hwRect = MakeSegment(_track, "Hw", new Color(0.45f, 0.55f, 0.95f));     // blue — hardware
            _emptyRect = MakeSegment(_track, "Empty", new Color(0.35f, 0.35f, 0.35f)); // grey — unfilled

            // Handles: full-height draggable strips with a triangle marker.
            // The batteries|hardware handle's triangle sits at the top and
            // points down; the hardware|empty handle's sits at the bottom and
            // points up.
            _handleBH = MakeHandle(_track, "HandleBH", fromTop: true);
            _handleHE = MakeHandle(_track, "HandleHE", fromTop: false);

            var dragBh = _handleBH.gameObject.AddComponent<AxeAllocationDragHandle>();
            // The flag chooses the drag rule in OnHandleDrag: true for the batteries|hardware
            // boundary, false for hardware|empty.
            dragBh.Init(this, isFirstHandle: true);
            var dragHe = _handleHE.gameObject.AddComponent<AxeAllocationDragHandle>();
            dragHe.Init(this, isFirstHandle: false);

            RefreshFromModule();
        }

        private static RectTransform MakeSegment(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Zero offsets make the segment span exactly its anchor range, so once SetFractions
            // sets the anchors the segment's width is that fraction of the track and no more.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.color = color;
            return rt;
        }

        private static RectTransform MakeHandle(Transform parent, string name, bool fromTop)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // A vertical line anchored at x = 0 and 18 units wide; with the default centre pivot
            // the strip is centred on its anchor, which SetFractions moves onto the boundary.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(HandleWidth, 0f);

            var img = go.AddComponent<Image>();
            // Nearly transparent, but as an Image it is the raycast target that receives the
            // pointer and drag events.
            img.color = new Color(1f, 1f, 1f, 0.12f);

            var tri = new GameObject("Triangle", typeof(RectTransform));
            tri.transform.SetParent(go.transform, false);
            var triRt = (RectTransform)tri.transform;
            triRt.anchorMin = new Vector2(0.5f, fromTop ? 1f : 0f);
            triRt.anchorMax = new Vector2(0.5f, fromTop ? 1f : 0f);
            triRt.pivot = new Vector2(0.5f, fromTop ? 1f : 0f);
            triRt.sizeDelta = new Vector2(14f, 14f);
            var triImg = tri.AddComponent<AxeTriangleGraphic>();
            triImg.PointDown = fromTop;
            triImg.color = Color.white;
            triImg.raycastTarget = false;

            return rt;
        }

        private void Update()
        {
            if (Module == null)
            {
                Destroy(gameObject);
                return;
            }

            RefreshFromModule();
        }

        private void RefreshFromModule()
        {
            // CachedVolumeLiters is the whole bar's width; with zero or negative capacity the
            // earlier layout and label are kept unchanged.
            float capacity = Module.CachedVolumeLiters;
            if (capacity <= 0f)
                return; // no capacity — nothing to show

            // battVolume and hwVolume are multiplied by 1000 to match the capacity's units; for
            // example 2000 L capacity, battVolume 0.5 and hwVolume 1.0 give 500/2000 = 0.25 and
            // 1000/2000 = 0.5.
            float needBatt = Mathf.Clamp01((Module.battVolume * 1000f) / capacity);
            float needHw = Mathf.Clamp01((Module.hwVolume * 1000f) / capacity);

            SetFractions(needBatt, needHw);

            float volBatt = Module.battVolume * 1000f;
            float volHw = Module.hwVolume * 1000f;
            // Clamped at zero so an over-full allocation reads 0 L empty, while the batt and hw
            // figures still show their unclamped litres; with the numbers above the label reads
            // 500 L batt | 1000 L hw | 500 L empty.
            float empty = Mathf.Max(0f, capacity - volBatt - volHw);

            _label.text = string.Format("{0:0} L batt | {1:0} L hw | {2:0} L empty", volBatt, volHw, empty);
        }

        // Lays the three segments and both handles out back-to-back across the
        // track width from the given fractions.
        private void SetFractions(float battFrac, float hwFrac)
        {
            // The hardware segment's right edge is clamped to the track end: batteries 0.7 and
            // hardware 0.5 give cumHw 1.0, so hardware is drawn from 0.7 to 1.0 and the empty
            // segment has zero width.
            battFrac = Mathf.Clamp01(battFrac);
            float cumHw = Mathf.Clamp01(battFrac + Mathf.Clamp01(hwFrac));

            _battRect.anchorMin = new Vector2(0f, 0f);
            _battRect.anchorMax = new Vector2(battFrac, 1f);

            _hwRect.anchorMin = new Vector2(battFrac, 0f);
            _hwRect.anchorMax = new Vector2(cumHw, 1f);

            _emptyRect.anchorMin = new Vector2(cumHw, 0f);
            _emptyRect.anchorMax = new Vector2(1f, 1f);

            _handleBH.anchorMin = new Vector2(battFrac, 0f);
            _handleBH.anchorMax = new Vector2(battFrac, 1f);

            _handleHE.anchorMin = new Vector2(cumHw, 0f);
            _handleHE.anchorMax = new Vector2(cumHw, 1f);

            // The hardware|empty handle is only shown while guidance is enabled.
            _handleHE.gameObject.SetActive(Module.guidanceEnabled);
        }

        // Receives a drag delta (fraction of track width) from either handle,
        // recomputes the battery/hardware split from the module's current
        // values, clamps it to the tank capacity and live-updates the display.
        public void OnHandleDrag(bool isFirstHandle, float deltaFrac)
        {
            // Each delta is added to the fractions read from the module at this call, not to
            // values saved when the drag began.
            float capacity = Module.CachedVolumeLiters;
            if (capacity <= 0f)
                return; // nothing to drag

            float curBatt = Mathf.Clamp01((Module.battVolume * 1000f) / capacity);
            float curHw = Mathf.Clamp01((Module.hwVolume * 1000f) / capacity);

            if (isFirstHandle)
            {
                if (Module.guidanceEnabled)
                {
                    // Batteries trade volume against hardware; the total stays put.
                    float total = curBatt + curHw;
                    // With 2000 L, batteries 0.25 and hardware 0.5 (total 0.75), a delta of +0.1
                    // gives 0.35 and 0.4, passed on as 0.7 and 0.8; batteries can range only from
                    // 0 to the total.
                    float newBatt = Mathf.Clamp(curBatt + deltaFrac, 0f, total);
                    float newHw = total - newBatt;
                    Module.LiveUpdateSplit(newBatt * capacity / 1000f, newHw * capacity / 1000f);
                }
                else
                {
                    // Hardware stays as it is; batteries may grow into the empty space.
                    float lockedHwFrac = curHw;
                    // Batteries range from 0 up to whatever hardware leaves free: with hardware at
                    // 0.5, a delta of +0.4 from 0.25 is clamped to 0.5.
                    float limitedBatt = Mathf.Clamp(curBatt + deltaFrac, 0f, Mathf.Clamp01(1f - lockedHwFrac));
                    Module.LiveUpdateSplit(limitedBatt * capacity / 1000f, lockedHwFrac * capacity / 1000f);
                }
            }
            else
            {
                // Hardware|empty handle: resizes the hardware share only, never
                // past the batteries|hardware boundary.
                float newHwFrac = Mathf.Clamp(curBatt + curHw + deltaFrac, curBatt, 1f);
                // The right edge of hardware stays between the batteries boundary and the track
                // end: from 0.25 + 0.5, a delta of -0.6 gives 0.15, clamped to 0.25, so hardware
                // becomes 0.
                float newHw = newHwFrac - curBatt;
                Module.LiveUpdateSplit(curBatt * capacity / 1000f, newHw * capacity / 1000f);
            }

            RefreshFromModule();
        }

        // Fires once when the drag ends — commits the final split.
        public void OnHandleDragEnd(bool isFirstHandle)
        {
            Module.CommitAllocationDrag();
        }
    }

    // Sits on each of the bar's two drag strips. Resolves the track once at
    // Init and converts the screen-space drag delta (pixels) into a fraction of
    // the track's width.
    public class AxeAllocationDragHandle : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private AxeAllocationBarItem _owner;
        private bool _isFirst;
        private RectTransform _track;
        private float _canvasScale = 1f; // canvas scale factor, converts pixel deltas to canvas units

        public void Init(AxeAllocationBarItem owner, bool isFirstHandle)
        {
            _owner = owner;
            _isFirst = isFirstHandle;
            _track = transform.parent as RectTransform;
            var canvas = GetComponentInParent<Canvas>();
            // Without a canvas, or with a non-positive scale, the factor stays 1, which also keeps
            // OnDrag from dividing by zero.
            if (canvas != null && canvas.scaleFactor > 0f)
                _canvasScale = canvas.scaleFactor;
        }

        // Claims pointer-down/begin-drag so the gesture doesn't reach whatever
        // is underneath.
        public void OnPointerDown(PointerEventData eventData) { }

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            // A track with no width yet, such as before its first layout, would make the fraction
            // divide by zero, so such deltas are dropped.
            if (_track == null || _track.rect.width <= 0f)
                return;

            // Pixels are divided by the canvas scale and then by the track width: at scale 2, a
            // 10-pixel move over a 200-unit track gives 10 / 2 / 200 = 0.025.
            float deltaFrac = (eventData.delta.x / _canvasScale) / _track.rect.width;
            _owner.OnHandleDrag(_isFirst, deltaFrac);
        }

        // Fires once at the end of the drag — hands off to the committing step.
        public void OnEndDrag(PointerEventData eventData)
        {
            _owner.OnHandleDragEnd(_isFirst);
        }
    }

    // A filled triangle marker. PointDown = true draws the peak at the bottom,
    // false draws it at the top.
    public class AxeTriangleGraphic : MaskableGraphic
    {
        public bool PointDown;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The mesh is rebuilt from scratch on each repopulation and coloured with the
            // graphic's color; PointDown is a plain field, so changing it later does not on its
            // own trigger a rebuild.
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            UIVertex v = UIVertex.simpleVert;
            v.color = color;
            float cx = (r.xMin + r.xMax) / 2f;

            if (PointDown)
            {
                v.position = new Vector3(r.xMin, r.yMax, 0f); vh.AddVert(v); // top-left
                v.position = new Vector3(r.xMax, r.yMax, 0f); vh.AddVert(v); // top-right
                v.position = new Vector3(cx, r.yMin, 0f); vh.AddVert(v);     // bottom-center (peak)
            }
            else
            {
                v.position = new Vector3(r.xMin, r.yMin, 0f); vh.AddVert(v); // bottom-left
                v.position = new Vector3(r.xMax, r.yMin, 0f); vh.AddVert(v); // bottom-right
                v.position = new Vector3(cx, r.yMax, 0f); vh.AddVert(v);     // top-center (peak)
            }

            vh.AddTriangle(0, 1, 2);
        }
    }
}
