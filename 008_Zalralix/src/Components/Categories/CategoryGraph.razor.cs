/*
 * Draws the standard categories' instances as draggable circles on a pannable, zoomable SVG
 * canvas, with their links drawn as lines between them. Reload pulls categories, instances, links
 * and per-instance measurement counts from ICategoryService and rebuilds the node and edge lists,
 * keeping the positions of nodes it already knew. It reruns whenever the service raises
 * OnCategoriesChanged. Pointer handlers share one drag state that selects, moves, pans or draws a
 * new link, and pointer-up turns that state into a selection or an AddLink call. A JS module
 * imported after the first render measures the SVG so that client-pixel movement can be converted
 * into canvas units.
 */
using System.Globalization;
using InfiniLore.Lucide;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Zalralix.Helpers;
using Zalralix.Pages;
using Zalralix.Services;
using Jalsavo.DataVault.Entities.Business.Categories;

namespace Zalralix.Components.Categories
{
    public class CategoryGraph : ComponentBase, IDisposable
    {
        /// <summary>
        /// Base canvas size in SVG user units at zoom 1; layout clamps node centres inside it, and
        /// ViewBox divides it by the zoom.
        /// </summary>
        private const int CanvasWidth = 1000;
        private const int CanvasHeight = 640;
        private const int NodeRadius = 22;
        /// <summary>
        /// The link handle is drawn this far right and up from the selected node's centre, and a
        /// link drag starts from the same point.
        /// </summary>
        private const double HandleOffset = 30;
        /// <summary>
        /// Canvas-unit distance from the rubber-band end within which a node counts as the drop
        /// target for a new link.
        /// </summary>
        private const double DropRadius = 36;
        /// <summary>
        /// Client-pixel limit on the largest Manhattan distance (|dx| + |dy|) moved during a drag
        /// for pointer-up to still count as a click.
        /// </summary>
        private const double ClickTolerance = 4;
        /// <summary>
        /// Added as a bare attribute to most elements and to the raw markup strings, so that
        /// Blazor's scoped stylesheet matches them.
        /// </summary>
        private const string CssScope = "b-ailbjbzvq2";

        [Inject] private ICategoryService CategoryService { get; set; } = default!;
        [Inject] private IStringLocalizer<Global> L { get; set; } = default!;
        [Inject] private IJSRuntime Js { get; set; } = default!;

        /// <summary>
        /// Raised with the instance when a node is double-clicked or its panel's "Show
        /// measurements" button is pressed.
        /// </summary>
        [Parameter] public EventCallback<CategoryInstance> OnDrillDown { get; set; }

        private List<CategoryDefinition> _categories = [];
        private List<Node> _nodes = [];
        private List<Edge> _edges = [];
        /// <summary>
        /// The selection handlers clear one of these whenever they set the other; if both were set,
        /// the render shows only the node panel.
        /// </summary>
        private Node? _selectedNode;
        private Edge? _selectedEdge;

        /// <summary>
        /// Kept between 0.4 and 2.5 by OnWheel; _offsetX/_offsetY are the top-left corner of the
        /// visible viewBox in canvas units.
        /// </summary>
        private double _zoom = 1.0;
        private double _offsetX, _offsetY;
        /// <summary>
        /// Converts client-pixel deltas into canvas units during a drag; it is refreshed by
        /// MeasureScale at the start of each drag.
        /// </summary>
        private double _unitsPerPixel = 1.0;

        /// <summary>
        /// Drag state shared by the pointer handlers: _dragStartClient is the pointer position at
        /// the press, and _dragStartValue is the node position, link end or pan offset at that
        /// moment.
        /// </summary>
        private DragMode _dragMode = DragMode.None;
        private Node? _dragNode;
        private Node? _linkSource;
        private (double X, double Y) _linkEnd;
        private (double X, double Y) _dragStartClient;
        private (double X, double Y) _dragStartValue;
        /// <summary>
        /// Largest Manhattan distance in client pixels seen during the current drag, compared
        /// against ClickTolerance on pointer-up.
        /// </summary>
        private double _dragDistance;

        private ElementReference _svgElement;
        private IJSObjectReference? _module;
        /// <summary>
        /// The delegate is stored so that Dispose can unsubscribe the same instance it subscribed.
        /// </summary>
        private Action? _onCategoriesChanged;

        /// <summary>
        /// The visible window of the canvas; for example, zoom 2 with offset (100, 50) gives "100
        /// 50 500 320".
        /// </summary>
        private string ViewBox => string.Create(
            CultureInfo.InvariantCulture, $"{_offsetX} {_offsetY} {CanvasWidth / _zoom} {CanvasHeight / _zoom}");

        /// <summary>
        /// Formats with at most two decimals and a dot separator in any culture, so 12.5 becomes
        /// "12.5" and 3.0 becomes "3".
        /// </summary>
        private static string Svg(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        protected override async Task OnInitializedAsync()
        {
            // InvokeAsync moves the reload onto the renderer's synchronization context, because
            // the service event can be raised from elsewhere.
            _onCategoriesChanged = () => InvokeAsync(Reload);
            CategoryService.OnCategoriesChanged += _onCategoriesChanged;
            await Reload();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // The module is imported only after the first render, when JS interop is
                // available; until then MeasureScale leaves the scale unchanged.
                _module = await Js.InvokeAsync<IJSObjectReference>(
                    "import", "./_content/Zalralix/Components/Categories/CategoryGraph.razor.js");
            }
        }

        /// <summary>
        /// Picks the larger units-per-pixel ratio of the two axes, which is the one that applies
        /// when SVG scales the viewBox uniformly to fit. For example, at zoom 1 an SVG rendered at
        /// 500×400 px gives max(1000/500, 640/400) = 2.
        /// </summary>
        private async Task MeasureScale()
        {
            if (_module is null) return;
            try
            {
                var size = await _module.InvokeAsync<ElementSize?>("measure", _svgElement);
                if (size is { Width: > 0, Height: > 0 })
                {
                    _unitsPerPixel = Math.Max(
                        CanvasWidth / _zoom / size.Width, CanvasHeight / _zoom / size.Height);
                }
            }
            catch (JSException)
            {
                // If the JS call fails, this assumes one canvas unit per pixel at zoom 1, scaled
                // by the zoom.
                _unitsPerPixel = 1.0 / _zoom;
            }
        }

        /// <summary>
        /// Rebuilds the node and edge objects from the service. It shows only Standard categories,
        /// their instances, and links whose two ends are both shown. Counts are fetched one awaited
        /// call per instance, in sequence. Because every Node and Edge object is new, the
        /// selections are looked up again by identifier.
        /// </summary>
        private async Task Reload()
        {
            _categories = (await CategoryService.GetCategories())
                .Where(category => category.Kind == CategoryKind.Standard)
                .ToList();
            var categoryIds = _categories.Select(category => category.Identifier).ToHashSet();
            var rawInstances = await CategoryService.GetInstances(null);
            var instances = rawInstances.Where(instance => categoryIds.Contains(instance.CategoryId)).ToList();
            var links = await CategoryService.GetLinks();

            // Previous positions are keyed by instance identifier, so surviving instances keep
            // their place; ToDictionary throws if two nodes share an identifier.
            var previousPositions = _nodes.ToDictionary(
                node => node.Instance.Identifier, node => (node.X, node.Y));
            var nodes = new List<Node>();
            foreach (var instance in instances)
            {
                var node = new Node { Instance = instance };
                // A node with no earlier position stays at (0, 0), which LayoutNewNodes treats as
                // not yet placed.
                if (previousPositions.TryGetValue(instance.Identifier, out var position))
                {
                    (node.X, node.Y) = position;
                }
                node.Count = await CategoryService.CountMeasurementsForInstance(instance);
                nodes.Add(node);
            }
            _nodes = nodes;

            // An edge refers to the Node objects of this rebuild, so moving a node moves its lines
            // on the next render.
            var nodesById = _nodes.ToDictionary(node => node.Instance.Identifier);
            _edges = links.Where(link =>
                    nodesById.ContainsKey(link.InstanceAId) && nodesById.ContainsKey(link.InstanceBId))
                .Select(link => new Edge
                {
                    Link = link,
                    From = nodesById[link.InstanceAId],
                    To = nodesById[link.InstanceBId],
                })
                .ToList();

            LayoutNewNodes();

            // A selected node or edge that no longer exists after the reload becomes null here.
            _selectedNode = _selectedNode is null
                ? null
                : _nodes.FirstOrDefault(node => node.Instance.Identifier == _selectedNode.Instance.Identifier);
            _selectedEdge = _selectedEdge is null
                ? null
                : _edges.FirstOrDefault(edge => edge.Link.Identifier == _selectedEdge.Link.Identifier);
            StateHasChanged();
        }

        /// <summary>
        /// Places nodes that don't have a position yet on a ring grouped by category and runs a few
        /// iterations of a small force relaxation, so that new instances appear in a sensible spot.
        /// </summary>
        private void LayoutNewNodes()
        {
            // A node sitting exactly at the origin is treated as new, even if it was dragged
            // there.
            var newNodes = _nodes.Where(node => node != null && node.X == 0 && node.Y == 0).ToList();
            if (newNodes.Count == 0) return;

            var centerX = CanvasWidth / 2.0;
            var centerY = CanvasHeight / 2.0;
            var categoryIds = _categories.Select(category => category.Identifier).ToList();
            foreach (var node in newNodes)
            {
                // A category missing from the list gives IndexOf -1, which is clamped to slot 0.
                var categoryIndex = Math.Max(0, categoryIds.IndexOf(node.Instance.CategoryId));
                var siblings = _nodes.Where(candidate =>
                    candidate.Instance.CategoryId == node.Instance.CategoryId).ToList();
                // The sibling index counts every node of the category in _nodes order, including
                // nodes that were already placed.
                var indexInCategory = siblings.IndexOf(node);
                // Each category gets an equal slice of the circle; for example, index 1 of 4
                // categories gives angle π/2.
                var angle = categoryIds.Count == 0 ? 0 : 2 * Math.PI * categoryIndex / Math.Max(1, categoryIds.Count);
                var offset = indexInCategory * 0.5;
                // Siblings spiral outward on an ellipse 170×130 around the canvas centre (500,
                // 320), with radii growing by 24/18 and the angle by 0.5 rad per sibling. Sibling
                // 1 therefore sits on a 194×148 ellipse.
                node.X = centerX + (170 + 24 * indexInCategory) * Math.Cos(angle + offset);
                node.Y = centerY + (130 + 18 * indexInCategory) * Math.Sin(angle + offset);
            }

            // Only the new nodes move during these 120 passes; nodes that already had a position
            // act as fixed anchors.
            for (var iteration = 0; iteration < 120; iteration++)
            {
                foreach (var node in newNodes)
                {
                    // A weak pull toward the canvas centre of 0.5% of the current offset.
                    var pushX = (centerX - node.X) * 0.005;
                    var pushY = (centerY - node.Y) * 0.005;
                    foreach (var other in _nodes)
                    {
                        if (ReferenceEquals(node, other)) continue;
                        var distanceX = node.X - other.X;
                        var distanceY = node.Y - other.Y;
                        // This is the squared distance, floored at 1 so coincident nodes don't
                        // divide by zero. The push works out to about 41600/d² along the
                        // separation line, so two nodes 100 units apart repel by about 4.2.
                        var distance = Math.Max(distanceX * distanceX + distanceY * distanceY, 1);
                        var repulsion = 5200 / distance;
                        pushX += distanceX * repulsion / Math.Sqrt(distance) * 8;
                        pushY += distanceY * repulsion / Math.Sqrt(distance) * 8;
                    }
                    foreach (var edge in _edges)
                    {
                        var other = ReferenceEquals(edge.From, node) ? edge.To
                            : ReferenceEquals(edge.To, node) ? edge.From : null;
                        if (other is null) continue;
                        var distanceX = other.X - node.X;
                        var distanceY = other.Y - node.Y;
                        var distance = Math.Max(Math.Sqrt(distanceX * distanceX + distanceY * distanceY), 1);
                        // Links act as springs with a rest length of 140. At 240 apart the pull is
                        // (240 − 140) × 0.02 × 10 = 20, which the step clamp below cuts to 12.
                        var attraction = (distance - 140) * 0.02;
                        pushX += distanceX / distance * attraction * 10;
                        pushY += distanceY / distance * attraction * 10;
                    }
                    // Each pass moves a node by at most 12 units per axis and keeps its whole
                    // circle inside the canvas.
                    node.X = Math.Clamp(node.X + Math.Clamp(pushX, -12, 12), NodeRadius, CanvasWidth - NodeRadius);
                    node.Y = Math.Clamp(node.Y + Math.Clamp(pushY, -12, 12), NodeRadius, CanvasHeight - NodeRadius);
                }
            }
        }

        /// <summary>
        /// System categories show a localized name looked up through CategoryManager's key; user
        /// categories show their stored name.
        /// </summary>
        private string DisplayName(CategoryDefinition category)
            => category.IsSystem
                ? L[CategoryManager.SystemNameKey(category.Identifier)]
                : category.Name;

        /// <summary>
        /// Returns an empty string when the instance's category is not among the loaded standard
        /// categories.
        /// </summary>
        private string CategoryName(CategoryInstance instance)
            => _categories.FirstOrDefault(category => category.Identifier == instance.CategoryId) is { } match
                ? DisplayName(match)
                : "";

        private string CategoryColor(CategoryInstance instance)
            => _categories.FirstOrDefault(category => category.Identifier == instance.CategoryId)?.Color ?? "#8e8e93";

        /// <summary>
        /// The instance's own colour wins for the fill; the category colour is still used for the
        /// stroke, and gray when the category is unknown.
        /// </summary>
        private string NodeColor(Node node) => node.Instance.Color ?? CategoryColor(node.Instance);

        private string EdgeLabel(Edge edge) => edge.From.Instance.Name + " — " + edge.To.Instance.Name;

        private ((double X, double Y) From, (double X, double Y) To) EdgeEndpoints(Edge edge)
            => ((edge.From.X, edge.From.Y), (edge.To.X, edge.To.Y));

        private void SelectEdge(Edge edge)
        {
            _selectedEdge = edge;
            _selectedNode = null;
        }

        /// <summary>
        /// The selection is cleared before the removal is awaited; this method does not edit _edges
        /// itself.
        /// </summary>
        private async Task RemoveSelectedEdge()
        {
            if (_selectedEdge?.Link.Identifier is not { } identifier) return;
            _selectedEdge = null;
            await CategoryService.RemoveLink(identifier);
        }

        private async Task DrillDown(CategoryInstance instance)
        {
            await OnDrillDown.InvokeAsync(instance);
        }

        /// <summary>
        /// The scale is measured before the drag starts so that movement uses the current SVG size
        /// and zoom. Offsets are later taken from the press point rather than added step by step,
        /// so small errors don't build up.
        /// </summary>
        private async Task OnNodePointerDown(Node node, PointerEventArgs args)
        {
            await MeasureScale();
            _dragMode = DragMode.Node;
            _dragNode = node;
            _dragStartClient = (args.ClientX, args.ClientY);
            _dragStartValue = (node.X, node.Y);
            _dragDistance = 0;
        }

        private async Task OnHandlePointerDown(Node node, PointerEventArgs args)
        {
            await MeasureScale();
            _dragMode = DragMode.Link;
            _linkSource = node;
            // The rubber band starts at the handle, the same point the handle is drawn at.
            _linkEnd = (node.X + HandleOffset, node.Y - HandleOffset);
            _dragStartClient = (args.ClientX, args.ClientY);
            _dragStartValue = _linkEnd;
            _dragDistance = 0;
        }

        /// <summary>
        /// This fires only when the press was not on a node, edge, handle or remove button, since
        /// each of those stops propagation.
        /// </summary>
        private async Task OnBackgroundPointerDown(PointerEventArgs args)
        {
            await MeasureScale();
            _dragMode = DragMode.Pan;
            _dragStartClient = (args.ClientX, args.ClientY);
            _dragStartValue = (_offsetX, _offsetY);
            _dragDistance = 0;
        }

        /// <summary>
        /// Converts the pointer movement since the press into canvas units. For example, 10 px
        /// right at 2 units per pixel moves a node 20 units right. _dragDistance only grows, so
        /// moving back toward the start does not turn a drag into a click.
        /// </summary>
        private void OnPointerMove(PointerEventArgs args)
        {
            if (_dragMode == DragMode.None) return;
            var deltaX = (args.ClientX - _dragStartClient.X) * _unitsPerPixel;
            var deltaY = (args.ClientY - _dragStartClient.Y) * _unitsPerPixel;
            _dragDistance = Math.Max(_dragDistance,
                Math.Abs(args.ClientX - _dragStartClient.X) + Math.Abs(args.ClientY - _dragStartClient.Y));
            switch (_dragMode)
            {
                case DragMode.Node when _dragNode is not null:
                    _dragNode.X = _dragStartValue.X + deltaX;
                    _dragNode.Y = _dragStartValue.Y + deltaY;
                    break;
                case DragMode.Pan:
                    // The offset is subtracted so that the content follows the pointer while
                    // panning.
                    _offsetX = _dragStartValue.X - deltaX;
                    _offsetY = _dragStartValue.Y - deltaY;
                    break;
                case DragMode.Link:
                    _linkEnd = (_dragStartValue.X + deltaX, _dragStartValue.Y + deltaY);
                    break;
            }
        }

        /// <summary>
        /// A node press with little movement selects that node, and a background press with little
        /// movement clears the selection. A link drag adds a link only when a node is within
        /// DropRadius of the end. A real node drag leaves the node where it was dropped; no service
        /// call here saves the position.
        /// </summary>
        private async Task OnPointerUp(PointerEventArgs args)
        {
            switch (_dragMode)
            {
                case DragMode.Node when _dragDistance < ClickTolerance && _dragNode is not null:
                    _selectedNode = _dragNode;
                    _selectedEdge = null;
                    break;
                case DragMode.Pan when _dragDistance < ClickTolerance:
                    _selectedNode = null;
                    _selectedEdge = null;
                    break;
                case DragMode.Link when _linkSource is not null:
                    var target = LinkDropTarget();
                    if (target is not null)
                    {
                        // Source and target are passed in drag order; this method does not check
                        // for an existing link between the pair.
                        await CategoryService.AddLink(_linkSource.Instance.Identifier, target.Instance.Identifier);
                    }
                    break;
            }
            // Every outcome resets the drag state so the next press starts fresh.
            _dragMode = DragMode.None;
            _dragNode = null;
            _linkSource = null;
        }

        /// <summary>
        /// Leaving the canvas ends the drag with no selection or link, but a node that was moved
        /// keeps its new position.
        /// </summary>
        private void OnPointerCancel()
        {
            _dragMode = DragMode.None;
            _dragNode = null;
            _linkSource = null;
        }

        /// <summary>
        /// Returns the node nearest the rubber-band end within DropRadius, never the source itself;
        /// on a tie, the first node in _nodes wins.
        /// </summary>
        private Node? LinkDropTarget()
        {
            if (_linkSource is null) return null;
            return _nodes
                .Where(node => !ReferenceEquals(node, _linkSource))
                .Select(node => (Node: node, Distance: Math.Sqrt(
                    Math.Pow(node.X - _linkEnd.X, 2) + Math.Pow(node.Y - _linkEnd.Y, 2))))
                .Where(candidate => candidate.Distance <= DropRadius)
                .OrderBy(candidate => candidate.Distance)
                .Select(candidate => candidate.Node)
                .FirstOrDefault();
        }

        /// <summary>
        /// Zooms about the centre of the current view. For example, at zoom 1 with offset (0, 0)
        /// the centre is (500, 320); scrolling up gives zoom 1.1, a width of about 909.1 and an
        /// offset of about 45.5. At either clamp limit the zoom and offset stay the same.
        /// </summary>
        private void OnWheel(WheelEventArgs args)
        {
            var factor = args.DeltaY < 0 ? 1.1 : 1 / 1.1;
            var next = Math.Clamp(_zoom * factor, 0.4, 2.5);
            var centerX = _offsetX + CanvasWidth / _zoom / 2;
            var centerY = _offsetY + CanvasHeight / _zoom / 2;
            _zoom = next;
            _offsetX = centerX - CanvasWidth / _zoom / 2;
            _offsetY = centerY - CanvasHeight / _zoom / 2;
        }

        /// <summary>
        /// Dispose is synchronous, so the module is disposed in a fire-and-forget task, and a
        /// JSDisconnectedException from a closed circuit is ignored.
        /// </summary>
        public void Dispose()
        {
            if (_onCategoriesChanged is not null)
            {
                CategoryService.OnCategoriesChanged -= _onCategoriesChanged;
            }
            // The field is cleared first so that a later MeasureScale call returns early instead
            // of using a module being disposed.
            var module = _module;
            _module = null;
            if (module is not null)
            {
                _ = Task.Run(async () =>
                {
                    try { await module.DisposeAsync(); }
                    catch (JSDisconnectedException) { }
                });
            }
        }

        /// <summary>
        /// Sequence numbers are fixed per source position, so elements rendered in loops reuse the
        /// same numbers on each pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "graph-container");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "graph-legend");
            builder.AddAttribute(5, CssScope);
            foreach (var category in _categories)
            {
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "legend-entry");
                builder.AddAttribute(8, "style", "color: " + category.Color);
                builder.AddAttribute(9, CssScope);
                builder.OpenComponent<LucideIcon>(10);
                builder.AddComponentParameter(11, "Name", category.Icon);
                builder.AddComponentParameter(12, "Size", 13);
                builder.CloseComponent();
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, CssScope);
                builder.AddContent(16, DisplayName(category));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The node panel takes precedence over the edge panel.
            if (_selectedNode is not null)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "graph-panel");
                builder.AddAttribute(19, CssScope);
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "panel-name");
                builder.AddAttribute(22, CssScope);
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "panel-dot");
                builder.AddAttribute(25, "style", "background-color: " + NodeColor(_selectedNode));
                builder.AddAttribute(26, CssScope);
                builder.CloseElement();
                builder.AddContent(28, _selectedNode.Instance.Name);
                builder.CloseElement();
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "panel-meta");
                builder.AddAttribute(32, CssScope);
                builder.AddContent(33, CategoryName(_selectedNode.Instance));
                builder.AddMarkupContent(34, " · ");
                builder.AddContent(35, LocalizerPlural.Plural(L, _selectedNode.Count, "{0} measurement", "{0} measurements"));
                builder.CloseElement();
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "panel-hint");
                builder.AddAttribute(39, CssScope);
                builder.AddContent(40, L["Drag the handle onto another instance to link them."].Value);
                builder.CloseElement();
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "class", "primary");
                builder.AddAttribute(44, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => DrillDown(_selectedNode.Instance)));
                builder.AddAttribute(45, CssScope);
                builder.AddContent(46, L["Show measurements"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_selectedEdge is not null)
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "graph-panel");
                builder.AddAttribute(49, CssScope);
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "panel-name");
                builder.AddAttribute(52, CssScope);
                builder.AddContent(53, EdgeLabel(_selectedEdge));
                builder.CloseElement();
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "class", "danger");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelectedEdge));
                builder.AddAttribute(58, CssScope);
                builder.AddContent(59, L["Remove link"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The empty-state message is shown above the SVG, which is still rendered.
            if (!_nodes.Any())
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "graph-empty");
                builder.AddAttribute(62, CssScope);
                builder.OpenComponent<LucideIcon>(63);
                builder.AddComponentParameter(64, "Name", "waypoints");
                builder.CloseComponent();
                builder.OpenElement(66, "p");
                builder.AddAttribute(67, CssScope);
                builder.AddContent(68, L["No instances yet"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(69, "svg");
            builder.AddAttribute(70, "viewBox", ViewBox);
            // The "linking" class is present only while a link is being dragged.
            builder.AddAttribute(71, "class", "graph-canvas " + (_dragMode == DragMode.Link ? "linking" : ""));
            builder.AddAttribute(72, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnBackgroundPointerDown));
            builder.AddAttribute(73, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerMove));
            builder.AddAttribute(74, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerUp));
            builder.AddAttribute(75, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerCancel));
            builder.AddAttribute(76, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnWheel));
            // Stops the page from scrolling while the wheel zooms the canvas.
            builder.AddEventPreventDefaultAttribute(77, "onwheel", true);
            builder.AddAttribute(78, CssScope);
            // The captured reference is what MeasureScale passes to the JS measure function.
            builder.AddElementReferenceCapture(79, element => _svgElement = element);

            // Edges are emitted before nodes, so nodes paint over the lines.
            foreach (var edge in _edges)
            {
                var (from, to) = EdgeEndpoints(edge);
                var isSelected = _selectedEdge?.Link.Identifier == edge.Link.Identifier;
                builder.OpenElement(80, "g");
                builder.AddAttribute(81, "class", "edge " + (isSelected ? "selected" : ""));
                builder.AddAttribute(82, CssScope);
                builder.OpenElement(83, "line");
                builder.AddAttribute(84, "x1", Svg(from.X));
                builder.AddAttribute(85, "y1", Svg(from.Y));
                builder.AddAttribute(86, "x2", Svg(to.X));
                builder.AddAttribute(87, "y2", Svg(to.Y));
                builder.AddAttribute(88, "class", "edge-line");
                builder.AddAttribute(89, CssScope);
                builder.CloseElement();
                // A second line with the same endpoints takes the press for edge selection.
                // Stopping propagation keeps the press from also starting a background pan.
                builder.OpenElement(91, "line");
                builder.AddAttribute(92, "x1", Svg(from.X));
                builder.AddAttribute(93, "y1", Svg(from.Y));
                builder.AddAttribute(94, "x2", Svg(to.X));
                builder.AddAttribute(95, "y2", Svg(to.Y));
                builder.AddAttribute(96, "class", "edge-hit");
                builder.AddAttribute(97, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => SelectEdge(edge)));
                builder.AddEventStopPropagationAttribute(98, "onpointerdown", true);
                builder.AddAttribute(99, CssScope);
                builder.CloseElement();
                // The selected edge gets a remove button at the midpoint of its line.
                if (isSelected)
                {
                    builder.OpenElement(100, "g");
                    builder.AddAttribute(101, "transform",
                        "translate(" + Svg((from.X + to.X) / 2) + ", " + Svg((from.Y + to.Y) / 2) + ")");
                    builder.AddAttribute(102, "class", "edge-remove");
                    builder.AddAttribute(103, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, RemoveSelectedEdge));
                    builder.AddEventStopPropagationAttribute(104, "onpointerdown", true);
                    builder.AddAttribute(105, CssScope);
                    builder.AddMarkupContent(106,
                        $"<circle r=\"9\" {CssScope}></circle><path d=\"M -3.5 -3.5 L 3.5 3.5 M 3.5 -3.5 L -3.5 3.5\" {CssScope}></path>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (_dragMode == DragMode.Link && _linkSource is not null)
            {
                builder.OpenElement(107, "line");
                builder.AddAttribute(108, "x1", Svg(_linkSource.X));
                builder.AddAttribute(109, "y1", Svg(_linkSource.Y));
                builder.AddAttribute(110, "x2", Svg(_linkEnd.X));
                builder.AddAttribute(111, "y2", Svg(_linkEnd.Y));
                builder.AddAttribute(112, "class", "rubber-band");
                builder.AddAttribute(113, CssScope);
                builder.CloseElement();
                // The highlight uses the same LinkDropTarget query as OnPointerUp, so the
                // highlighted node is the one that will be linked.
                var dropTarget = LinkDropTarget();
                if (dropTarget is not null)
                {
                    builder.OpenElement(114, "circle");
                    builder.AddAttribute(115, "cx", Svg(dropTarget.X));
                    builder.AddAttribute(116, "cy", Svg(dropTarget.Y));
                    builder.AddAttribute(117, "r", 28);
                    builder.AddAttribute(118, "class", "drop-highlight");
                    builder.AddAttribute(119, CssScope);
                    builder.CloseElement();
                }
            }

            foreach (var node in _nodes)
            {
                var isSelected = _selectedNode?.Instance.Identifier == node.Instance.Identifier;
                builder.OpenElement(120, "g");
                builder.AddAttribute(121, "transform", "translate(" + Svg(node.X) + ", " + Svg(node.Y) + ")");
                builder.AddAttribute(122, "class",
                    "node " + (isSelected ? "selected" : "") + " " + (node.Instance.IsArchived ? "archived" : ""));
                builder.AddAttribute(123, "onpointerdown",
                    EventCallback.Factory.Create<PointerEventArgs>(this, args => OnNodePointerDown(node, args)));
                // Without stopping propagation, a press on a node would also reach the SVG and
                // start a pan.
                builder.AddEventStopPropagationAttribute(124, "onpointerdown", true);
                builder.AddAttribute(125, "ondblclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => DrillDown(node.Instance)));
                builder.AddAttribute(126, CssScope);
                builder.OpenElement(127, "circle");
                builder.AddAttribute(128, "r", NodeRadius);
                builder.AddAttribute(129, "class", "node-body");
                builder.AddAttribute(130, "style", "fill: " + NodeColor(node) + "; stroke: " + CategoryColor(node.Instance));
                builder.AddAttribute(131, CssScope);
                builder.CloseElement();
                builder.OpenElement(133, "text");
                builder.AddAttribute(134, "class", "node-count");
                builder.AddAttribute(135, "text-anchor", "middle");
                builder.AddAttribute(136, "dominant-baseline", "central");
                builder.AddAttribute(137, CssScope);
                builder.AddContent(138, node.Count);
                builder.CloseElement();
                builder.OpenElement(140, "text");
                builder.AddAttribute(141, "class", "node-label");
                builder.AddAttribute(142, "text-anchor", "middle");
                // The label sits 38 units below the node centre, clear of the 22-unit circle.
                builder.AddAttribute(143, "y", 38);
                builder.AddAttribute(144, CssScope);
                builder.AddContent(145, node.Instance.Name);
                builder.CloseElement();
                if (isSelected)
                {
                    builder.OpenElement(146, "g");
                    // The handle's offset matches the start point that OnHandlePointerDown gives
                    // the link drag.
                    builder.AddAttribute(147, "transform", "translate(" + Svg(HandleOffset) + ", " + Svg(-HandleOffset) + ")");
                    builder.AddAttribute(148, "class", "link-handle");
                    builder.AddAttribute(149, "onpointerdown",
                        EventCallback.Factory.Create<PointerEventArgs>(this, args => OnHandlePointerDown(node, args)));
                    builder.AddEventStopPropagationAttribute(150, "onpointerdown", true);
                    builder.AddAttribute(151, CssScope);
                    builder.AddMarkupContent(152,
                        $"<circle r=\"8\" {CssScope}></circle><path d=\"M -4 0 L 4 0 M 0 -4 L 0 4\" {CssScope}></path>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Mutable view model for one instance; X and Y are canvas units, and Count is the
        /// measurement count loaded in Reload.
        /// </summary>
        private sealed class Node
        {
            public required CategoryInstance Instance { get; init; }
            public double X { get; set; }
            public double Y { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// One link drawn between two Node objects from the same rebuild.
        /// </summary>
        private sealed class Edge
        {
            public required CategoryLink Link { get; init; }
            public required Node From { get; init; }
            public required Node To { get; init; }
        }

        /// <summary>
        /// Width and height returned by the JS measure call, in client pixels.
        /// </summary>
        private sealed record ElementSize(double Width, double Height);

        private enum DragMode
        {
            None,
            Node,
            Pan,
            Link,
        }
    }
}
