/*
 * Renders a live world map as a WPF element built from six stacked DrawingVisual layers: minimap
 * tiles, the training-area and route overlay, entity sprites, movement lines, the character's
 * move-range ring and a text HUD. Property callbacks and mouse handlers only set dirty flags. The
 * drawing happens in UpdateFrame, which runs on CompositionTarget.Rendering only while the element
 * is visible and its window is not minimized. Each frame picks a focus point (live character, else
 * the selected area, else the first route walk point) and rebuilds only the dirty layers. Tiles
 * and overlay are panned with translate transforms instead of being redrawn. Clicks are converted
 * back to world coordinates and raised as events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alrorex.GameData;
using TallaRa.Views.Map;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.Views;

public sealed class MapView : FrameworkElement {
    /// <summary>
    /// World-unit edge length of one minimap tile. BuildTiles draws each tile as RegionUnits *
    /// scale DIPs square, so at scale 0.5 a tile is 96 DIPs. It also pads the visible half-extents
    /// by this much, so about one tile of panning stays covered before a rebuild.
    /// </summary>
    private const double RegionUnits = 192d;
    /// <summary>
    /// Radius of the range ring around the character, drawn as SingleMoveLimit * scale DIPs.
    /// Hovering farther than this from the character turns the HUD hover line orange and appends
    /// HoverNote.
    /// </summary>
    public const double SingleMoveLimit = 150d;

    private const string NoLiveText = "Canlı konum yok: oturum dünyada değil veya canlı veri henüz gelmedi.";
    /// <summary>
    /// DrawHud compares the chosen message and header against NoTilesText and OfflineText by value
    /// to pick their position and colour. Any other message must therefore not equal either of
    /// these texts.
    /// </summary>
    private const string NoTilesText = "Minimap karoları yüklenemedi (bu bilgisayarda Media.pk2 bulunamadı).";
    private const string OfflineText = "Canlı konum yok — harita seçili alanın/rotanın üstünde (çevrimdışı düzenleme).";

    /// <summary>
    /// Holds the six layers in z-order. The constructor's order is the drawing order, with tiles at
    /// the bottom and the HUD on top.
    /// </summary>
    private readonly VisualCollection _children;
    /// <summary>
    /// True only while subscribed to CompositionTarget.Rendering. It changes only in UpdateLive.
    /// </summary>
    private bool _live;
    private Window? _window;
    /// <summary>
    /// The stats object that last received Shown. It is kept so Hidden goes to that same object
    /// even if the inherited FrameStats value is replaced in the meantime.
    /// </summary>
    private MapFrameStats? _statsInUse;
    private MapTileCache? _tileCache;
    /// <summary>
    /// Cache generation captured at the last tile build. Together with _tilesPending it lets
    /// NeedTiles rebuild once the cache has moved on.
    /// </summary>
    private int _tilesGeneration;
    /// <summary>
    /// Last observed cache decode count. UpdateFrame reports only the difference: if 40 were seen
    /// and the cache now reports 43, the stats get 3.
    /// </summary>
    private int _decodesSeen;
    /// <summary>
    /// Becomes true once a snapshot has been applied to _motion. Until then, CurrentFocus and
    /// HitEntity use raw snapshot positions instead of the motion tracks.
    /// </summary>
    private bool _motionReady;
    /// <summary>
    /// Whether the previous frame had a focus. The transitions between focus and no focus drive the
    /// full clear and the full redraw.
    /// </summary>
    private bool _hadFocus;
    /// <summary>
    /// Focus used by the previous frame. Comparing it with the current focus detects panning.
    /// </summary>
    private MapFocus _lastFocus;
    /// <summary>
    /// Focus and scale at which the tile drawing was recorded. The tile shift is computed relative
    /// to these values.
    /// </summary>
    private MapFocus _tilesFocus;
    private double _tilesScale;
    private int _tileCount;
    /// <summary>
    /// Set when a tile in the built range was neither Found nor Missing, meaning it is still
    /// loading. NeedTiles uses it to retry.
    /// </summary>
    private bool _tilesPending;
    private MapFocus _overlayFocus;
    private double _overlayScale;
    /// <summary>
    /// Alive state the range bitmap was drawn with; null means no character was present. A change
    /// in this state forces BuildRange.
    /// </summary>
    private bool? _rangeAlive;
    /// <summary>
    /// Last mouse position in DIPs, or null while the pointer is outside the element.
    /// </summary>
    private Point? _hover;
    /// <summary>
    /// HUD strings from the last draw. DrawHud skips re-recording when the new strings match these.
    /// </summary>
    private string? _hudHeader;
    private string? _hudHover;
    private string? _hudMessage;

    private readonly DrawingVisual _tilesVisual = new();
    private readonly DrawingVisual _overlayVisual = new();
    private readonly DrawingVisual _spritesVisual = new();
    private readonly DrawingVisual _linesVisual = new();
    private readonly DrawingVisual _rangeVisual = new();
    private readonly DrawingVisual _hudVisual = new();
    /// <summary>
    /// The same transform instances stay attached to the tile and overlay visuals. Panning only
    /// rewrites their X and Y.
    /// </summary>
    private readonly TranslateTransform _tilesShift = new();
    private readonly TranslateTransform _overlayShift = new();
    private readonly MapSpriteLayer _sprites = new();
    /// <summary>
    /// Clips the sprite bitmap to the pixel bounds actually drawn last time. Rect.Empty hides the
    /// image entirely.
    /// </summary>
    private readonly RectangleGeometry _spritesClip = new(Rect.Empty);
    /// <summary>
    /// Holds the per-entity positions used for sprites and hit testing. The result of its Advance
    /// call decides whether sprites are redrawn on a frame.
    /// </summary>
    private readonly MapMotion _motion = new(0L);
    /// <summary>
    /// Fallback stats used when no FrameStats value is inherited.
    /// </summary>
    private readonly MapFrameStats _ownStats = new();
    /// <summary>
    /// One sprite per style index, built for the current DPI. Track styles index straight into this
    /// table.
    /// </summary>
    private MapSprite[] _spriteTable = Array.Empty<MapSprite>();
    /// <summary>
    /// Starts true, so the first live frame resets motion and applies the current snapshot.
    /// </summary>
    private bool _needsReset = true;
    private bool _layoutDirty = true;
    private bool _tilesDirty = true;
    private bool _overlayDirty = true;
    private bool _rangeDirty = true;
    private bool _spritesDirty = true;
    private bool _linesDirty = true;
    private bool _hudDirty = true;
    /// <summary>
    /// Makes DrawHud re-record even when its strings are unchanged. It is needed after size or DPI
    /// changes and after layers were cleared.
    /// </summary>
    private bool _hudForce = true;
    /// <summary>
    /// Min greater than max marks "no tiles built". Any clamped visible range then falls outside
    /// it; for example, a visible minX of 0 is below MinX 1, so NeedTiles requests a build.
    /// </summary>
    private (int MinX, int MinY, int MaxX, int MaxY) _tilesRange = (1, 1, 0, 0);
    /// <summary>
    /// Tracks whether the lines visual is empty. This lets DrawLines skip reopening an already
    /// empty visual and skip redrawing on pans.
    /// </summary>
    private bool _linesEmpty = true;
    /// <summary>
    /// PixelsPerDip feeds FormattedText. The DPI scale factors convert between DIPs and bitmap
    /// pixels for sprites and the range ring.
    /// </summary>
    private double _pixelsPerDip = 1d;
    private double _dpiX = 1d;
    private double _dpiY = 1d;

    /// <summary>
    /// Accessors for an attached, inheriting property. A stats object set on an ancestor reaches
    /// every MapView below it.
    /// </summary>
    public static MapFrameStats? GetFrameStats(DependencyObject element) => (MapFrameStats?)element.GetValue(FrameStatsProperty);
    public static void SetFrameStats(DependencyObject element, MapFrameStats? value) => element.SetValue(FrameStatsProperty, value);

    public WorldSnapshot? Snapshot {
        get => (WorldSnapshot?)GetValue(SnapshotProperty);
        set => SetValue(SnapshotProperty, value);
    }
    public MinimapTiles? Tiles {
        get => (MinimapTiles?)GetValue(TilesProperty);
        set => SetValue(TilesProperty, value);
    }
    public double Zoom {
        get => (double)GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }
    public Point? PendingTarget {
        get => (Point?)GetValue(PendingTargetProperty);
        set => SetValue(PendingTargetProperty, value);
    }
    public IEnumerable<TrainingArea>? TrainingAreas {
        get => (IEnumerable<TrainingArea>?)GetValue(TrainingAreasProperty);
        set => SetValue(TrainingAreasProperty, value);
    }
    public int ActiveAreaIndex {
        get => (int)GetValue(ActiveAreaIndexProperty);
        set => SetValue(ActiveAreaIndexProperty, value);
    }
    public int SelectedAreaIndex {
        get => (int)GetValue(SelectedAreaIndexProperty);
        set => SetValue(SelectedAreaIndexProperty, value);
    }
    public TrainingRoute? RouteOverlay {
        get => (TrainingRoute?)GetValue(RouteOverlayProperty);
        set => SetValue(RouteOverlayProperty, value);
    }
    /// <summary>
    /// Carries no data that this class reads. Changing the value only marks the overlay and HUD
    /// dirty, which forces a redraw when area or route contents change without the properties being
    /// replaced.
    /// </summary>
    public int OverlayRevision {
        get => (int)GetValue(OverlayRevisionProperty);
        set => SetValue(OverlayRevisionProperty, value);
    }
    public MapEditMode EditMode {
        get => (MapEditMode)GetValue(EditModeProperty);
        set => SetValue(EditModeProperty, value);
    }
    /// <summary>
    /// Only selects which HoverNote variant the HUD shows.
    /// </summary>
    public bool LongWalkSupported {
        get => (bool)GetValue(LongWalkSupportedProperty);
        set => SetValue(LongWalkSupportedProperty, value);
    }

    /// <summary>
    /// Raised on a left click with no edit mode and a live character, with world X and Y.
    /// </summary>
    public event Action<double, double>? MoveRequested;
    /// <summary>
    /// Raised on a left click in any edit mode, with world X, world Y and the region of that point.
    /// </summary>
    public event Action<double, double, int>? PointPicked;
    /// <summary>
    /// Raised on a right click near an entity, with the screen point. The next event is the
    /// fallback for right clicks elsewhere.
    /// </summary>
    public event Action<EntityView, Point>? EntityContext;
    public event Action<double, double, Point>? MapContext;

    /// <summary>
    /// Timestamp source for motion, snapshot application and stats visibility times. It is settable
    /// within the assembly. Frame and build durations always use Stopwatch directly.
    /// </summary>
    internal Func<long> Clock { get; set; } = Stopwatch.GetTimestamp;

    public MapView() {
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.Cross;
        // The tile and overlay visuals draw through their translate transforms, so a pan does not
        // require re-recording them.
        _tilesVisual.Transform = _tilesShift;
        _overlayVisual.Transform = _overlayShift;
        RenderOptions.SetEdgeMode(_tilesVisual, EdgeMode.Aliased);
        RenderOptions.SetBitmapScalingMode(_spritesVisual, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(_rangeVisual, BitmapScalingMode.NearestNeighbor);
        _children = new VisualCollection(this) {
            _tilesVisual,
            _overlayVisual,
            _spritesVisual,
            _linesVisual,
            _rangeVisual,
            _hudVisual,
        };
        // Visibility changes are the entry point that subscribes to and unsubscribes from
        // per-frame rendering.
        IsVisibleChanged += (_, _) => UpdateLive();
    }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    /// <summary>
    /// World-to-DIP factor derived from Zoom. Every layer that depends on scale records the value
    /// it was built with.
    /// </summary>
    private double Scale => MapGeometry.ScaleOf(Zoom);

    /// <summary>
    /// Inherited FrameStats value if one is set; otherwise this view's own instance.
    /// </summary>
    internal MapFrameStats Stats => GetFrameStats(this) ?? _ownStats;

    /// <summary>
    /// Label passed to stats when shown: the automation name, or the fixed default when that is
    /// null or empty.
    /// </summary>
    private string StatsName {
        get {
            string? name = AutomationProperties.GetName(this);
            return string.IsNullOrEmpty(name) ? "Harita" : name;
        }
    }

    internal bool RenderingSubscribed { get; private set; }
    internal bool IsLive => _live;
    internal MapMotion Motion => _motion;
    internal MapSpriteLayer SpriteLayer => _sprites;
    internal Rect SpritesClip => _spritesClip.Rect;
    internal int TileCount => _tileCount;
    internal DrawingGroup TilesDrawing => VisualTreeHelper.GetDrawing(_tilesVisual);
    internal Vector TilesShift => new(_tilesShift.X, _tilesShift.Y);
    internal int HudDraws { get; private set; }
    internal int LinesDraws { get; private set; }

    /// <summary>
    /// Counts leaf drawings in this element and each child layer, recursing through drawing groups.
    /// A group with three images counts as 3, and a null drawing counts as 0.
    /// </summary>
    internal int PrimitiveCount() {
        int count = Count(VisualTreeHelper.GetDrawing(this));
        foreach (Visual child in _children) {
            count += Count(VisualTreeHelper.GetDrawing(child));
        }
        return count;
    }

    internal static int Count(Drawing? drawing) => drawing switch {
        null => 0,
        DrawingGroup group => group.Children.Sum(child => Count(child)),
        _ => 1,
    };

    /// <summary>
    /// Swaps the cache directly, bypassing Tiles. It resets the decode baseline so decodes the new
    /// cache already did are not reported as this view's work.
    /// </summary>
    internal MapTileCache? TileCache {
        get => _tileCache;
        set {
            _tileCache = value;
            _decodesSeen = value?.Decodes ?? 0;
            _tilesDirty = _hudDirty = true;
        }
    }

    /// <summary>
    /// A missing window gives a null state, which is not Minimized. A visible element without a
    /// window therefore counts as live.
    /// </summary>
    internal static bool LiveOf(bool isVisible, WindowState? windowState) =>
        isVisible && windowState != WindowState.Minimized;

    /// <summary>
    /// Keeps the window hook in step with visibility, then acts only when liveness flips. Going
    /// live forces a motion reset and a full redraw, because snapshots that arrived while hidden
    /// were only noted via _needsReset. Going hidden unsubscribes and closes the stats visibility
    /// period.
    /// </summary>
    private void UpdateLive() {
        if (IsVisible) {
            HookWindow();
        } else {
            UnhookWindow();
        }
        bool live = LiveOf(IsVisible, _window?.WindowState);
        if (live == _live) {
            return;
        }
        _live = live;
        long now = Clock();
        if (live) {
            _needsReset = true;
            MarkAllDirty();
            _statsInUse = Stats;
            _statsInUse.Shown(StatsName, now);
            // Decodes that happened while hidden are not attributed to the visible period.
            _decodesSeen = _tileCache?.Decodes ?? 0;
            CompositionTarget.Rendering += OnRendering;
            RenderingSubscribed = true;
            return;
        }
        CompositionTarget.Rendering -= OnRendering;
        RenderingSubscribed = false;
        _statsInUse?.Hidden(now);
        _statsInUse = null;
    }

    /// <summary>
    /// Re-hooks only when the hosting window is a different one. The old window's WindowState
    /// listener is removed before the new one is added, so at most one listener exists.
    /// </summary>
    private void HookWindow() {
        Window? window = Window.GetWindow(this);
        if (window == _window) {
            return;
        }
        UnhookWindow();
        _window = window;
        if (_window != null) {
            WindowStateDescriptor.AddValueChanged(_window, OnWindowStateChanged);
        }
    }

    private void UnhookWindow() {
        if (_window != null) {
            WindowStateDescriptor.RemoveValueChanged(_window, OnWindowStateChanged);
        }
        _window = null;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e) => UpdateLive();

    /// <summary>
    /// If the inherited stats object is replaced while live, the old object gets Hidden and the new
    /// one gets Shown with the same timestamp. When not live, the switch waits for UpdateLive.
    /// </summary>
    private void OnStatsChanged() {
        if (!_live || _statsInUse == Stats) {
            return;
        }
        long now = Clock();
        _statsInUse?.Hidden(now);
        _statsInUse = Stats;
        _statsInUse.Shown(StatsName, now);
    }

    private void OnRendering(object? sender, EventArgs e) {
        // When Frame returns false for this RenderingTime, the frame is skipped. Arguments of
        // another type always render.
        if (e is RenderingEventArgs args && !Stats.Frame(args.RenderingTime)) {
            return;
        }
        UpdateFrame(Clock());
    }

    /// <summary>
    /// Renders synchronously outside the Rendering event, without the Frame check.
    /// </summary>
    internal void RenderFrameNow() => UpdateFrame(Clock());

    /// <summary>
    /// While hidden, snapshots are not applied; the first live frame resets motion and applies the
    /// latest one. A null snapshot drops all tracks, so the next frame falls back to area or route
    /// focus or shows the no-live message.
    /// </summary>
    private void OnSnapshotChanged(WorldSnapshot? value) {
        if (!_live) {
            _needsReset = true;
            return;
        }
        if (value == null) {
            _motion.Reset();
            _motionReady = false;
            MarkAllDirty();
            return;
        }
        ApplySnapshot(value, Clock());
    }

    /// <summary>
    /// Sprites, lines and HUD always depend on the snapshot. The range ring is rebuilt only when
    /// the character appears, disappears or changes alive state, because it is drawn at a fixed
    /// screen position independent of world coordinates.
    /// </summary>
    private void ApplySnapshot(WorldSnapshot value, long now) {
        bool hadCharacter = _motion.Character != null;
        _motion.Apply(value, now, StyleOfEntity);
        _motionReady = true;
        Stats.SnapshotApplied(_motion.LastSnaps, _motion.LastMaxLag);
        _spritesDirty = _linesDirty = _hudDirty = true;
        bool? alive = value.Character?.Alive;
        if (hadCharacter != (value.Character != null) || alive != _rangeAlive) {
            _rangeDirty = true;
        }
    }

    private void OnTilesChanged() {
        // Each tiles change creates a cache through MapTileCache.For; a null value leaves no
        // cache, so the HUD shows the missing-tiles message.
        _tileCache = Tiles is { } tiles ? MapTileCache.For(tiles) : null;
        _decodesSeen = _tileCache?.Decodes ?? 0;
        _tilesDirty = _hudDirty = true;
    }

    private void OnZoomChanged() {
        // Every scale-dependent layer is invalidated. Layout (DPI and sprite bitmap size) stays
        // valid.
        _tilesDirty = _overlayDirty = _rangeDirty = _spritesDirty = _linesDirty = _hudDirty = true;
    }

    private static void OnOverlayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var view = (MapView)d;
        view._overlayDirty = true;
        view._hudDirty = true;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
        base.OnRenderSizeChanged(sizeInfo);
        MarkAllDirty();
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) {
        base.OnDpiChanged(oldDpi, newDpi);
        MarkAllDirty();
    }

    private void MarkAllDirty() {
        _layoutDirty = _tilesDirty = _overlayDirty = _rangeDirty = _spritesDirty = _linesDirty = _hudDirty = _hudForce = true;
    }

    /// <summary>
    /// Draws only the background. All map content lives on the child visuals rendered above it.
    /// </summary>
    protected override void OnRender(DrawingContext dc) {
        dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    /// <summary>
    /// Chooses the point the map is centred on, in priority order. A live character uses its motion
    /// track position once motion is ready, otherwise the raw snapshot position. With no character,
    /// a selected open-world area with a centre is used, then the first non-dungeon walk point of
    /// the route. Returns null when none apply.
    /// </summary>
    internal MapFocus? CurrentFocus() {
        CharacterView? character = Snapshot?.Character;
        if (character != null) {
            if (_motionReady && _motion.Character is { } track) {
                return new MapFocus(track.X, track.Y, character.InDungeon, character.Region);
            }
            return new MapFocus(character.X, character.Y, character.InDungeon, character.Region);
        }
        TrainingArea? area = Selected();
        if (area != null && area.HasCenter && !area.IsDungeon) {
            // Areas and route points carry no plane here, so the region is derived from the
            // coordinates.
            return new MapFocus(area.X!.Value, area.Y!.Value, false, TrainingGeometry.WorldRegionOf(area.X.Value, area.Y.Value));
        }
        TrainingRoute? route = RouteOverlay;
        if (route != null) {
            foreach (RoutePoint point in route.Points) {
                if (point.Kind == RoutePointKind.Walk && !point.IsDungeon) {
                    return new MapFocus(point.X, point.Y, false, TrainingGeometry.WorldRegionOf(point.X, point.Y));
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null for the default index -1 or any index past the end.
    /// </summary>
    private TrainingArea? Selected() => TrainingAreas?.ElementAtOrDefault(SelectedAreaIndex);

    private Point ToScreen(double x, double y, MapFocus f) =>
        MapGeometry.ToScreen(x, y, f.X, f.Y, ActualWidth, ActualHeight, Scale);

    internal (double X, double Y) ToWorld(Point p, MapFocus f) =>
        MapGeometry.ToWorld(p, f.X, f.Y, ActualWidth, ActualHeight, Scale);

    /// <summary>
    /// In a dungeon, only items in the same region are shown. In the open world, any non-dungeon
    /// region is shown, so an area in a dungeon region disappears from the world view.
    /// </summary>
    private static bool OnThisMap(int region, MapFocus f) =>
        f.Dungeon ? region == f.Region : !TrainingGeometry.IsDungeonRegion(region);

    /// <summary>
    /// Open world maps to -1 and a dungeon maps to its region. Moving between planes forces an
    /// overlay rebuild.
    /// </summary>
    private static int PlaneOf(MapFocus f) => f.Dungeon ? f.Region : -1;

    /// <summary>
    /// One frame's work. Reset comes first, then motion advance, layout, focus, the cached tile and
    /// overlay layers, and finally the per-frame layers. A zero-sized element returns early and
    /// leaves every flag set for later.
    /// </summary>
    internal void UpdateFrame(long now) {
        long started = Stopwatch.GetTimestamp();
        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 0 || height <= 0) {
            return;
        }
        bool drew = false;
        // Applies the latest snapshot from scratch after a hide or at startup, then redraws
        // everything.
        if (_needsReset) {
            _needsReset = false;
            _motion.Reset();
            _motionReady = false;
            if (Snapshot is { } snapshot) {
                ApplySnapshot(snapshot, now);
            }
            MarkAllDirty();
        }
        // Motion advances every frame, even when nothing else changes.
        bool moved = _motion.Advance(now);
        if (_layoutDirty) {
            _layoutDirty = false;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            _pixelsPerDip = dpi.PixelsPerDip;
            // The sprite table is built on the first layout and whenever the DPI scale changes.
            if (dpi.DpiScaleX != _dpiX || dpi.DpiScaleY != _dpiY || _spriteTable.Length == 0) {
                _dpiX = dpi.DpiScaleX;
                _dpiY = dpi.DpiScaleY;
                _spriteTable = new MapSprite[MapSprites.StyleCount];
                for (int i = 0; i < _spriteTable.Length; i++) {
                    _spriteTable[i] = MapSprites.Get(i, _dpiX, _dpiY);
                }
            }
            // When the sprite bitmap changes size, the sprites visual is re-recorded once with the
            // new image. Later frames only update the bitmap contents and the clip.
            if (_sprites.Resize(width, height, _dpiX, _dpiY)) {
                using DrawingContext dc = _spritesVisual.RenderOpen();
                ImageSource? bitmap = _sprites.Bitmap;
                if (bitmap != null) {
                    // The image stays hidden until the next DrawSprites sets the clip to the drawn
                    // bounds.
                    _spritesClip.Rect = Rect.Empty;
                    dc.PushClip(_spritesClip);
                    // Dividing pixel size by the DPI scale maps one bitmap pixel to one device
                    // pixel; at scale 1.5, a 300-pixel width covers 200 DIPs.
                    dc.DrawImage(bitmap, new Rect(0, 0, _sprites.PixelWidth / _dpiX, _sprites.PixelHeight / _dpiY));
                    dc.Pop();
                }
            }
            drew = true;
        }

        // With no focus, layers are cleared only on the transition from having a focus or when the
        // HUD is dirty, so idle frames record nothing. Stats still receive the frame with zero
        // counts.
        if (CurrentFocus() is not { } f) {
            if (_hadFocus || _hudDirty) {
                _hadFocus = false;
                ClearDynamic();
                // Opening and closing a visual without drawing empties it.
                using (_tilesVisual.RenderOpen()) {
                }
                using (_overlayVisual.RenderOpen()) {
                }
                _tileCount = 0;
                DrawHud(null);
                drew = true;
            }
            Stats.Update(Stopwatch.GetTimestamp() - started, drew, 0, 0, 0);
            return;
        }

        // After a period without focus, every layer was cleared and has to be rebuilt.
        if (!_hadFocus) {
            _hadFocus = true;
            _tilesDirty = _overlayDirty = _rangeDirty = _spritesDirty = _linesDirty = _hudDirty = true;
        }
        if (NeedTiles(f)) {
            BuildTiles(f);
            drew = true;
        }
        // Panning within one plane at the same scale does not rebuild the overlay; it is moved by
        // the shift below.
        if (_overlayDirty || PlaneOf(f) != PlaneOf(_overlayFocus) || _overlayScale != Scale) {
            BuildOverlay(f);
            drew = true;
        }
        if (_rangeDirty) {
            BuildRange();
            drew = true;
        }
        // Compared with the previous frame's focus to detect panning.
        bool focusMoved = f != _lastFocus;
        if (focusMoved) {
            // Moves the cached drawings opposite to the focus. Screen X follows world X and screen
            // Y is inverted: at scale 2, a focus 5 units east gives a tile X shift of -10, and a
            // focus 5 units north gives a Y shift of +10.
            _tilesShift.X = (_tilesFocus.X - f.X) * _tilesScale;
            _tilesShift.Y = (f.Y - _tilesFocus.Y) * _tilesScale;
            _overlayShift.X = (_overlayFocus.X - f.X) * _overlayScale;
            _overlayShift.Y = (f.Y - _overlayFocus.Y) * _overlayScale;
        }
        // Sprite positions depend on both entity motion and the focus, so either change redraws
        // them.
        if (moved || focusMoved || _spritesDirty) {
            DrawSprites(f);
            drew = true;
        }
        // A pan moves line endpoints, but an empty lines layer has nothing to move.
        if (_linesDirty || (focusMoved && !_linesEmpty)) {
            DrawLines(f);
            drew = true;
        }
        // The hover world coordinate depends on the focus, so a pan changes the HUD text only
        // while the pointer is over the map.
        if (_hudDirty || (focusMoved && _hover.HasValue)) {
            // Counts as drawn only if DrawHud actually re-recorded.
            drew |= DrawHud(f);
        }
        _lastFocus = f;
        if (_tileCache?.Decodes is int decodes && decodes != _decodesSeen) {
            Stats.TilesDecoded(decodes - _decodesSeen);
            _decodesSeen = decodes;
        }
        Stats.Update(Stopwatch.GetTimestamp() - started, drew, _motion.Entities.Count, _sprites.Drawn, _tileCount);
    }

    /// <summary>
    /// Empties the sprite, line and range layers. Resetting _rangeAlive makes the next BuildRange
    /// run even for an unchanged alive state.
    /// </summary>
    private void ClearDynamic() {
        _sprites.Clear();
        UpdateSpritesClip();
        using (_linesVisual.RenderOpen()) {
        }
        using (_rangeVisual.RenderOpen()) {
        }
        _linesEmpty = true;
        _rangeAlive = null;
    }

    /// <summary>
    /// Decides whether the tile drawing must be re-recorded. A rebuild is needed when tiles are
    /// dirty, the plane kind or scale changed, or loading tiles may now be ready. Otherwise a
    /// rebuild happens only when the unpadded visible tile range leaves the padded range last
    /// built. Dungeons and a missing cache never need tiles beyond those cases.
    /// </summary>
    private bool NeedTiles(MapFocus f) {
        if (_tilesDirty || f.Dungeon != _tilesFocus.Dungeon || _tilesScale != Scale) {
            return true;
        }
        // Waits until the cache is not busy and its generation moved, so a rebuild is not repeated
        // on every frame while decodes are still in flight.
        if (_tilesPending && _tileCache is { } cache && cache.Generation != _tilesGeneration && !cache.Busy) {
            return true;
        }
        if (f.Dungeon || _tileCache == null) {
            return false;
        }
        // _tilesScale equals Scale here, because any mismatch already returned true.
        double halfW = ActualWidth / 2d / _tilesScale;
        double halfH = ActualHeight / 2d / _tilesScale;
        (int minX, int minY) = MapGeometry.TileAt(f.X - halfW, f.Y - halfH);
        (int maxX, int maxY) = MapGeometry.TileAt(f.X + halfW, f.Y + halfH);
        // The clamping matches BuildTiles, so the comparison works on the same index space.
        minX = Math.Clamp(minX, 0, 255);
        maxX = Math.Clamp(maxX, 0, 255);
        minY = Math.Clamp(minY, 0, 127);
        maxY = Math.Clamp(maxY, 0, 127);
        var range = _tilesRange;
        return minX < range.MinX || minY < range.MinY || maxX > range.MaxX || maxY > range.MaxY;
    }

    /// <summary>
    /// Records every tile covering the view plus a one-tile margin, at the current focus and scale.
    /// The shift is zeroed because the drawing now matches the focus.
    /// </summary>
    private void BuildTiles(MapFocus f) {
        long started = Stopwatch.GetTimestamp();
        _tilesDirty = false;
        _tilesFocus = f;
        _tilesScale = Scale;
        _tilesShift.X = _tilesShift.Y = 0d;
        _tileCount = 0;
        _tilesPending = false;
        using DrawingContext dc = _tilesVisual.RenderOpen();
        MapTileCache? cache = _tileCache;
        // RenderOpen already cleared the visual, so a dungeon or a missing cache leaves tiles
        // empty with an empty range.
        if (f.Dungeon || cache == null) {
            _tilesRange = (1, 1, 0, 0);
            Stats.StaticBuilt(Stopwatch.GetTimestamp() - started);
            return;
        }
        double scale = _tilesScale;
        // Adds one tile of margin on each side; at scale 1 on an 800 DIP wide view, halfW is 400 +
        // 192 = 592 units.
        double halfW = ActualWidth / 2d / scale + RegionUnits;
        double halfH = ActualHeight / 2d / scale + RegionUnits;
        (int minX, int minY) = MapGeometry.TileAt(f.X - halfW, f.Y - halfH);
        (int maxX, int maxY) = MapGeometry.TileAt(f.X + halfW, f.Y + halfH);
        minX = Math.Clamp(minX, 0, 255);
        maxX = Math.Clamp(maxX, 0, 255);
        minY = Math.Clamp(minY, 0, 127);
        maxY = Math.Clamp(maxY, 0, 127);
        _tilesRange = (minX, minY, maxX, maxY);
        // The generation is captured before the tiles are queried, so NeedTiles can tell when the
        // cache has progressed since this build.
        _tilesGeneration = cache.Generation;
        double size = RegionUnits * scale;
        for (int ty = minY; ty <= maxY; ty++) {
            for (int tx = minX; tx <= maxX; tx++) {
                (double originX, double originY) = MapGeometry.TileOrigin(tx, ty);
                // The tile origin is its low world Y. Because screen Y is inverted, the screen
                // top-left comes from the origin Y plus one tile.
                Point topLeft = ToScreen(originX, originY + RegionUnits, f);
                var rect = new Rect(topLeft.X, topLeft.Y, size, size);
                // Found tiles draw as images and Missing tiles as outlines. Any other state is
                // left blank and flagged, so NeedTiles retries once the cache progresses.
                switch (cache.Get(tx, ty, out BitmapSource? bitmap)) {
                    case TileState.Found:
                        dc.DrawImage(bitmap, rect);
                        _tileCount++;
                        break;
                    case TileState.Missing:
                        dc.DrawRectangle(null, MissingTilePen, rect);
                        break;
                    default:
                        _tilesPending = true;
                        break;
                }
            }
        }
        Stats.StaticBuilt(Stopwatch.GetTimestamp() - started);
    }

    /// <summary>
    /// Re-records areas, then the route on top, for the current focus and scale. The shift returns
    /// to zero.
    /// </summary>
    private void BuildOverlay(MapFocus f) {
        long started = Stopwatch.GetTimestamp();
        _overlayDirty = false;
        _overlayFocus = f;
        _overlayScale = Scale;
        _overlayShift.X = _overlayShift.Y = 0d;
        using (DrawingContext dc = _overlayVisual.RenderOpen()) {
            DrawAreas(dc, f);
            DrawRoute(dc, f);
        }
        Stats.StaticBuilt(Stopwatch.GetTimestamp() - started);
    }

    /// <summary>
    /// Draws each area with a position that lies on the current map plane. The index counts every
    /// area, including skipped ones, so it stays aligned with ActiveAreaIndex and
    /// SelectedAreaIndex.
    /// </summary>
    private void DrawAreas(DrawingContext dc, MapFocus f) {
        IEnumerable<TrainingArea>? areas = TrainingAreas;
        if (areas == null) {
            return;
        }
        double scale = Scale;
        int index = -1;
        foreach (TrainingArea area in areas) {
            index++;
            if (!area.HasCenter && area.Polygon.Count == 0) {
                continue;
            }
            // An area's region comes from its own Region, else from its first polygon vertex, else
            // 0.
            int region = area.Region ?? (area.Polygon.Count > 0 ? TrainingGeometry.WorldRegionOf(area.Polygon[0].X, area.Polygon[0].Y) : 0);
            if (!OnThisMap(region, f)) {
                continue;
            }
            bool active = index == ActiveAreaIndex;
            bool selected = index == SelectedAreaIndex;
            // Active beats selected for the fill. The pen has a separate variant for an area that
            // is both active and selected.
            Brush fill = active ? ActiveFill : selected ? SelectedFill : OtherFill;
            Pen pen = active ? (selected ? ActiveSelectedPen : ActivePen) : selected ? SelectedPen : OtherPen;
            if (area.Shape == AreaShape.Polygon && area.Polygon.Count > 0) {
                // Fewer than three vertices draw as an open, unfilled line; a single vertex
                // produces only a figure start.
                bool closed = area.Polygon.Count >= 3;
                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open()) {
                    ctx.BeginFigure(ToScreen(area.Polygon[0].X, area.Polygon[0].Y, f), closed, closed);
                    for (int i = 1; i < area.Polygon.Count; i++) {
                        ctx.LineTo(ToScreen(area.Polygon[i].X, area.Polygon[i].Y, f), true, false);
                    }
                }
                geometry.Freeze();
                dc.DrawGeometry(closed ? fill : null, pen, geometry);
                // Vertices of the selected polygon get gold handles numbered from 1 in list order.
                if (selected) {
                    for (int i = 0; i < area.Polygon.Count; i++) {
                        Point corner = ToScreen(area.Polygon[i].X, area.Polygon[i].Y, f);
                        dc.DrawRectangle(Brushes.Gold, ThinBlackPen, new Rect(corner.X - 3, corner.Y - 3, 6, 6));
                        Text(dc, (i + 1).ToString(CultureInfo.InvariantCulture), new Point(corner.X + 4, corner.Y - 14), Brushes.Gold, 10, false);
                    }
                }
            } else if (area.HasCenter) {
                Point center = ToScreen(area.X!.Value, area.Y!.Value, f);
                dc.DrawEllipse(fill, pen, center, area.Radius * scale, area.Radius * scale);
                // The pickup ring appears only for the selected area, and only when it is positive
                // and differs from the main radius.
                if (selected && area.PickupRadius > 0 && area.PickupRadius != area.Radius) {
                    dc.DrawEllipse(null, PickupPen, center, area.PickupRadius * scale, area.PickupRadius * scale);
                }
            }
            // A centre marker and label are drawn for any area with a centre, polygon shapes
            // included. The label is drawn twice, one DIP apart, as a black shadow under the
            // coloured text.
            if (area.HasCenter) {
                Point center = ToScreen(area.X!.Value, area.Y!.Value, f);
                dc.DrawEllipse(active ? Brushes.LimeGreen : selected ? Brushes.Gold : Brushes.Silver, ThinBlackPen, center, 3, 3);
                string label = area.Name + (active ? " (etkin)" : string.Empty) + (area.CenterSource == PointSource.MapClick ? " · harita" : string.Empty);
                Text(dc, label, new Point(center.X + 6, center.Y + 3), Brushes.Black, 11, true);
                Text(dc, label, new Point(center.X + 5, center.Y + 2), active ? Brushes.PaleGreen : selected ? Brushes.Gold : Brushes.Gainsboro, 11, true);
            }
        }
    }

    /// <summary>
    /// Draws the walk points with a region on the current map plane, joined in list order. Points
    /// without a region are skipped, and lines join consecutive kept points even across skipped
    /// ones. Labels use the original list index, so numbering matches route positions.
    /// </summary>
    private void DrawRoute(DrawingContext dc, MapFocus f) {
        TrainingRoute? route = RouteOverlay;
        if (route == null) {
            return;
        }
        List<(RoutePoint Point, int Index)> points = route.Points
            .Select((p, i) => (p, i))
            .Where(t => t.p.Kind == RoutePointKind.Walk && t.p.Region is int region && OnThisMap(region, f))
            .ToList();
        if (points.Count == 0) {
            return;
        }
        for (int i = 1; i < points.Count; i++) {
            dc.DrawLine(RoutePen, ToScreen(points[i - 1].Point.X, points[i - 1].Point.Y, f), ToScreen(points[i].Point.X, points[i].Point.Y, f));
        }
        for (int i = 0; i < points.Count; i++) {
            (RoutePoint point, int index) = points[i];
            Point at = ToScreen(point.X, point.Y, f);
            // Points from the live source are blue; all others are orange.
            SolidColorBrush brush = point.Source == PointSource.Live ? Brushes.DeepSkyBlue : Brushes.Orange;
            // Points with a positive wait get a slightly larger dot.
            double radius = point.WaitMs > 0 ? 4.5 : 3.5;
            dc.DrawEllipse(brush, ThinBlackPen, at, radius, radius);
            // The first and last kept points get an extra word after their numbers.
            string label = i == 0 ? $"{index + 1} başlangıç"
                : i == points.Count - 1 ? $"{index + 1} son"
                : (index + 1).ToString(CultureInfo.InvariantCulture);
            Text(dc, label, new Point(at.X + 5, at.Y - 7), Brushes.Black, 10, true);
            Text(dc, label, new Point(at.X + 4, at.Y - 8), Brushes.LightCyan, 10, true);
        }
    }

    /// <summary>
    /// Renders the character dot and move-range ring into a bitmap snapped to device pixels,
    /// centred on the element. At 800x600, scale 1 and DPI scale 1, the bounds are 248..552 by
    /// 148..452, giving a 304x304 bitmap.
    /// </summary>
    private void BuildRange() {
        long started = Stopwatch.GetTimestamp();
        _rangeDirty = false;
        CharacterView? character = Snapshot?.Character;
        // Stored before the early return, so ApplySnapshot compares against the state actually
        // rendered.
        _rangeAlive = character?.Alive;
        using DrawingContext dc = _rangeVisual.RenderOpen();
        if (character == null) {
            return;
        }
        double width = ActualWidth;
        double height = ActualHeight;
        double range = SingleMoveLimit * Scale;
        double cx = width / 2d;
        double cy = height / 2d;
        // A 2 DIP margin keeps the ring's stroke inside the bitmap. The bounds are clamped to the
        // element and rounded outward to whole device pixels.
        double left = Math.Floor(Math.Max(0d, cx - range - 2d) * _dpiX) / _dpiX;
        double top = Math.Floor(Math.Max(0d, cy - range - 2d) * _dpiY) / _dpiY;
        double right = Math.Ceiling(Math.Min(width, cx + range + 2d) * _dpiX) / _dpiX;
        double bottom = Math.Ceiling(Math.Min(height, cy + range + 2d) * _dpiY) / _dpiY;
        int pixelW = (int)Math.Round((right - left) * _dpiX);
        int pixelH = (int)Math.Round((bottom - top) * _dpiY);
        // Skips the drawing when the clamped box has no area.
        if (pixelW <= 0 || pixelH <= 0) {
            return;
        }
        var visual = new DrawingVisual();
        using (DrawingContext inner = visual.RenderOpen()) {
            var center = new Point(cx - left, cy - top);
            inner.DrawEllipse(character.Alive ? Brushes.Lime : Brushes.Gray, CharacterPen, center, 5.5, 5.5);
            inner.DrawEllipse(null, RangePen, center, range, range);
        }
        // A DPI of 96 times the scale makes the visual's DIP coordinates land on device pixels.
        var bitmap = new RenderTargetBitmap(pixelW, pixelH, 96d * _dpiX, 96d * _dpiY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        dc.DrawImage(bitmap, new Rect(left, top, pixelW / _dpiX, pixelH / _dpiY));
        Stats.StaticBuilt(Stopwatch.GetTimestamp() - started);
    }

    /// <summary>
    /// Blits one sprite per motion track between Begin and End, then narrows the clip to what was
    /// drawn. With no live character, only Begin and End run, and the clip follows whatever bounds
    /// that leaves.
    /// </summary>
    private void DrawSprites(MapFocus f) {
        _spritesDirty = false;
        _sprites.Begin();
        if (Snapshot?.Character != null) {
            double width = ActualWidth;
            double height = ActualHeight;
            double scale = Scale;
            IReadOnlyList<MapTrack> entities = _motion.Entities;
            for (int i = 0; i < entities.Count; i++) {
                MapTrack track = entities[i];
                Point at = MapGeometry.ToScreen(track.X, track.Y, f.X, f.Y, width, height, scale);
                _sprites.Blit(_spriteTable[track.Style], at.X, at.Y);
            }
        }
        _sprites.End();
        UpdateSpritesClip();
    }

    /// <summary>
    /// Converts the layer's pixel bounds to DIPs. It assigns only on change, so an unchanged clip
    /// leaves the geometry untouched.
    /// </summary>
    private void UpdateSpritesClip() {
        Int32Rect bounds = _sprites.Bounds;
        Rect clip = bounds.Width > 0 && bounds.Height > 0
            ? new Rect(bounds.X / _dpiX, bounds.Y / _dpiY, bounds.Width / _dpiX, bounds.Height / _dpiY)
            : Rect.Empty;
        if (_spritesClip.Rect != clip) {
            _spritesClip.Rect = clip;
        }
    }

    /// <summary>
    /// Draws a dashed line to the character's destination while moving, and a yellow cross at the
    /// pending target. The pending target shows only with a live character. When neither applies,
    /// the layer is emptied once and then left alone.
    /// </summary>
    private void DrawLines(MapFocus f) {
        _linesDirty = false;
        CharacterView? character = Snapshot?.Character;
        bool showMove = character != null && character.Moving && character.DestinationX.HasValue && character.DestinationY.HasValue;
        Point? target = character == null ? null : PendingTarget;
        if (!showMove && !target.HasValue) {
            if (!_linesEmpty) {
                using (_linesVisual.RenderOpen()) {
                }
            }
            _linesEmpty = true;
            return;
        }
        _linesEmpty = false;
        LinesDraws++;
        using DrawingContext dc = _linesVisual.RenderOpen();
        // Screen position of the focus point itself, which is the character's position whenever a
        // character is present.
        Point self = ToScreen(f.X, f.Y, f);
        if (showMove) {
            dc.DrawLine(MoveLinePen, self, ToScreen(character!.DestinationX!.Value, character.DestinationY!.Value, f));
        }
        if (target is { } point) {
            Point at = ToScreen(point.X, point.Y, f);
            // The two diagonals form a 12 DIP wide X centred on the target.
            dc.DrawLine(TargetPen, new Point(at.X - 6, at.Y - 6), new Point(at.X + 6, at.Y + 6));
            dc.DrawLine(TargetPen, new Point(at.X - 6, at.Y + 6), new Point(at.X + 6, at.Y - 6));
        }
    }

    /// <summary>
    /// Builds message, header and hover strings for the current state. The visual is re-recorded
    /// only if one of them changed or a redraw is forced. Returns whether it drew, so UpdateFrame
    /// can report idle frames.
    /// </summary>
    private bool DrawHud(MapFocus? focus) {
        bool force = _hudForce;
        _hudDirty = _hudForce = false;
        CharacterView? character = Snapshot?.Character;
        string? message = null;
        string? header = null;
        string? hover = null;
        Brush hoverBrush = Brushes.White;
        if (focus is not { } f) {
            message = NoLiveText;
        } else {
            if (f.Dungeon) {
                // Dungeon tiles are not drawn. The message includes the raw position, preferring
                // the character's coordinates over the focus.
                message = "Zindan içi minimap henüz desteklenmiyor (zindan karoları navmesh bilgisi gerektirir). Konum: "
                    + $"X:{(character?.X ?? f.X):0.0} Y:{(character?.Y ?? f.Y):0.0}";
            } else if (_tileCache == null) {
                message = NoTilesText;
            }
            // With a live character, the header shows region, position, motion state, entity count
            // and snapshot time in local time. Without one, it shows the offline text.
            header = character != null
                ? $"{character.RegionName}  X:{character.X:0.0} Y:{character.Y:0.0}  {(character.Moving ? "yürüyor" : "duruyor")}  ·  {Snapshot!.Entities.Count} varlık  ·  {Snapshot.Utc.ToLocalTime():HH:mm:ss}"
                : OfflineText;
            if (_hover is { } point) {
                (double x, double y) = ToWorld(point, f);
                // In an edit mode or without a character, the hover line shows the point and the
                // click action. Otherwise it shows the distance to the character.
                if (EditMode != MapEditMode.None || character == null) {
                    string action = EditMode switch {
                        MapEditMode.Center => "tıkla: alanın merkezi",
                        MapEditMode.Polygon => "tıkla: poligon köşesi ekle",
                        MapEditMode.Route => "tıkla: rota noktası ekle",
                        _ => "canlı konum yok: yürüme yok",
                    };
                    hover = $"X:{x:0.0} Y:{y:0.0}  ({action}; haritadan seçilen nokta sunucu konumu değildir)";
                } else {
                    // Straight-line world distance: a character at (0,0) and a hover at (90,120)
                    // give 150. That is not over the limit, so the text stays white; 151 would
                    // turn orange.
                    double distance = Math.Sqrt(Math.Pow(x - character.X, 2) + Math.Pow(y - character.Y, 2));
                    hover = $"X:{x:0.0} Y:{y:0.0}  ({distance:0} birim{HoverNote(distance, LongWalkSupported)})";
                    hoverBrush = distance > SingleMoveLimit ? Brushes.Orange : Brushes.White;
                }
            }
        }
        // Skips re-recording when nothing visible changed. This is what makes DrawHud cheap on
        // frames where only the hover pixel moved within the same rounded coordinates.
        if (!force && message == _hudMessage && header == _hudHeader && hover == _hudHover) {
            return false;
        }
        _hudMessage = message;
        _hudHeader = header;
        _hudHover = hover;
        HudDraws++;
        using (DrawingContext dc = _hudVisual.RenderOpen()) {
            if (message != null) {
                // The missing-tiles message sits lower, at y 28, so it does not overlap the header
                // drawn at the top.
                if (message == NoTilesText) {
                    Text(dc, message, new Point(10, 28), Brushes.Orange, 11, false);
                } else {
                    Text(dc, message, new Point(10, 10), Brushes.Gainsboro, 12, false);
                }
            }
            if (header != null) {
                if (header == OfflineText) {
                    Text(dc, header, new Point(9, 7), Brushes.White, 12, true);
                } else {
                    Text(dc, header, new Point(9, 7), Brushes.Black, 12, true);
                    Text(dc, header, new Point(8, 6), Brushes.White, 12, true);
                }
            }
            if (hover != null) {
                Text(dc, hover, new Point(8, ActualHeight - 20), hoverBrush, 11, false);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns nothing within the single-move limit. Beyond it, one of two warnings is returned,
    /// chosen by whether long walks are supported.
    /// </summary>
    internal static string HoverNote(double distance, bool longWalk) {
        if (distance <= SingleMoveLimit) {
            return string.Empty;
        }
        return longWalk
            ? $" — tek istek en çok {SingleMoveLimit:0}; gezgin ≤100 birimlik adımlara böler, her adım sunucu yanıtıyla doğrulanır"
            : $" — tek istek en çok {SingleMoveLimit:0} birim; daha yakın bir noktaya tıklayın";
    }

    /// <summary>
    /// Uses PixelsPerDip captured at the last layout, so text stays sharp on the current monitor.
    /// </summary>
    private void Text(DrawingContext dc, string text, Point at, Brush brush, double size, bool bold = false) {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? BoldFont : Font, size, brush, _pixelsPerDip);
        dc.DrawText(formatted, at);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        // Only records the point; the HUD text updates on the next rendered frame.
        _hover = e.GetPosition(this);
        _hudDirty = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e) {
        base.OnMouseLeave(e);
        _hover = null;
        _hudDirty = true;
    }

    /// <summary>
    /// Without a focus, clicks are ignored. In an edit mode, the clicked point is reported with the
    /// focus's dungeon region, or else the open-world region of the point. Otherwise a move is
    /// requested only with a live character.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        base.OnMouseLeftButtonUp(e);
        if (CurrentFocus() is not { } f) {
            return;
        }
        // Takes keyboard focus on any handled click.
        Focus();
        (double x, double y) = ToWorld(e.GetPosition(this), f);
        if (EditMode != MapEditMode.None) {
            PointPicked?.Invoke(x, y, f.Dungeon ? f.Region : TrainingGeometry.WorldRegionOf((float)x, (float)y));
            return;
        }
        if (Snapshot?.Character == null) {
            return;
        }
        MoveRequested?.Invoke(x, y);
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
        base.OnMouseRightButtonUp(e);
        RightClickAt(e.GetPosition(this));
    }

    /// <summary>
    /// An entity under the pointer takes precedence over the plain map. Returns the name of the
    /// event raised, or null when a map click had no live character.
    /// </summary>
    internal string? RightClickAt(Point at) {
        EntityView? entity = HitEntity(at);
        if (entity != null) {
            EntityContext?.Invoke(entity, at);
            return "EntityContext";
        }
        if (Snapshot?.Character == null || CurrentFocus() is not { } f) {
            return null;
        }
        (double x, double y) = ToWorld(at, f);
        MapContext?.Invoke(x, y, at);
        return "MapContext";
    }

    /// <summary>
    /// Returns the entity whose drawn position is nearest to the point within 8 DIPs, or null. Once
    /// motion is ready, the interpolated track positions are used, so hits match what the sprites
    /// show. Ties keep the first one found.
    /// </summary>
    internal EntityView? HitEntity(Point p) {
        if (Snapshot?.Character == null || CurrentFocus() is not { } f) {
            return null;
        }
        EntityView? hit = null;
        double best = double.MaxValue;

        void Consider(EntityView? entity, double x, double y) {
            if (entity == null) {
                return;
            }
            double distance = (ToScreen(x, y, f) - p).Length;
            if (distance <= 8d && distance < best) {
                best = distance;
                hit = entity;
            }
        }

        if (_motionReady) {
            foreach (MapTrack track in _motion.Entities) {
                Consider(track.Entity, track.X, track.Y);
            }
        } else {
            foreach (EntityView entity in Snapshot.Entities) {
                Consider(entity, entity.X, entity.Y);
            }
        }
        return hit;
    }

    /// <summary>
    /// Each wheel step multiplies the zoom by 1.25 or 0.8, clamped to 0.25..4. From 3.5, zooming in
    /// gives 4.375, which clamps to 4.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) {
        base.OnMouseWheel(e);
        Zoom = Math.Clamp(Zoom * (e.Delta > 0 ? 1.25 : 0.8), 0.25, 4d);
    }

    /// <summary>
    /// Created once and shared by every MapView, each passed through MapSprites.Frozen.
    /// </summary>
    private static readonly Brush BackgroundBrush = MapSprites.Frozen(new SolidColorBrush(Color.FromRgb(28, 34, 42)));
    private static readonly Pen MissingTilePen = MapSprites.Frozen(new Pen(MapSprites.Frozen(new SolidColorBrush(Color.FromRgb(48, 56, 66))), 1d));
    private static readonly Pen MoveLinePen = MapSprites.Frozen(new Pen(Brushes.LimeGreen, 1.5) { DashStyle = DashStyles.Dash });
    private static readonly Pen TargetPen = MapSprites.Frozen(new Pen(Brushes.Yellow, 1.5));
    private static readonly Pen CharacterPen = MapSprites.Frozen(new Pen(Brushes.Black, 1.2));
    private static readonly Pen RangePen = MapSprites.Frozen(new Pen(MapSprites.Frozen(new SolidColorBrush(Color.FromArgb(85, 255, 255, 128))), 1d) { DashStyle = DashStyles.Dot });
    private static readonly Pen ThinBlackPen = MapSprites.Frozen(new Pen(Brushes.Black, 0.8));
    private static readonly Pen PickupPen = MapSprites.Frozen(new Pen(Brushes.White, 0.8) { DashStyle = DashStyles.Dot });
    private static readonly Pen RoutePen = MapSprites.Frozen(new Pen(MapSprites.Frozen(new SolidColorBrush(Color.FromRgb(79, 195, 247))), 2d) { DashStyle = DashStyles.Solid });
    private static readonly Brush ActiveFill = MapSprites.Frozen(new SolidColorBrush(Color.FromArgb(64, 60, 208, 90)));
    private static readonly Brush SelectedFill = MapSprites.Frozen(new SolidColorBrush(Color.FromArgb(48, 255, 215, 64)));
    private static readonly Brush OtherFill = MapSprites.Frozen(new SolidColorBrush(Color.FromArgb(28, 176, 176, 176)));
    private static readonly Pen ActiveSelectedPen = MapSprites.Frozen(new Pen(Brushes.LimeGreen, 2.2));
    private static readonly Pen ActivePen = MapSprites.Frozen(new Pen(Brushes.LimeGreen, 1.4));
    private static readonly Pen SelectedPen = MapSprites.Frozen(new Pen(Brushes.Gold, 2.2));
    private static readonly Pen OtherPen = MapSprites.Frozen(new Pen(Brushes.Silver, 1.4) { DashStyle = DashStyles.Dash });
    private static readonly Typeface Font = new("Segoe UI");
    private static readonly Typeface BoldFont = new(Font.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Passed to _motion.Apply with every snapshot, mapping each entity to an int.
    /// </summary>
    private static readonly Func<EntityView, int> StyleOfEntity = MapSprites.StyleOf;

    /// <summary>
    /// Routes new snapshots to OnSnapshotChanged with the new value.
    /// </summary>
    public static readonly DependencyProperty SnapshotProperty = DependencyProperty.Register(
        nameof(Snapshot), typeof(WorldSnapshot), typeof(MapView),
        new FrameworkPropertyMetadata(null, (d, e) => ((MapView)d).OnSnapshotChanged((WorldSnapshot?)e.NewValue)));

    public static readonly DependencyProperty TilesProperty = DependencyProperty.Register(
        nameof(Tiles), typeof(MinimapTiles), typeof(MapView),
        new FrameworkPropertyMetadata(null, (d, _) => ((MapView)d).OnTilesChanged()));

    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
        nameof(Zoom), typeof(double), typeof(MapView),
        new FrameworkPropertyMetadata(1d, (d, _) => ((MapView)d).OnZoomChanged()));

    /// <summary>
    /// A pending target affects only the lines layer.
    /// </summary>
    public static readonly DependencyProperty PendingTargetProperty = DependencyProperty.Register(
        nameof(PendingTarget), typeof(Point?), typeof(MapView),
        new FrameworkPropertyMetadata(null, (d, _) => ((MapView)d)._linesDirty = true));

    public static readonly DependencyProperty TrainingAreasProperty = DependencyProperty.Register(
        nameof(TrainingAreas), typeof(IEnumerable<TrainingArea>), typeof(MapView),
        new FrameworkPropertyMetadata(null, OnOverlayChanged));

    /// <summary>
    /// Defaults of -1 mean no area is active or selected.
    /// </summary>
    public static readonly DependencyProperty ActiveAreaIndexProperty = DependencyProperty.Register(
        nameof(ActiveAreaIndex), typeof(int), typeof(MapView),
        new FrameworkPropertyMetadata(-1, OnOverlayChanged));

    public static readonly DependencyProperty SelectedAreaIndexProperty = DependencyProperty.Register(
        nameof(SelectedAreaIndex), typeof(int), typeof(MapView),
        new FrameworkPropertyMetadata(-1, OnOverlayChanged));

    public static readonly DependencyProperty RouteOverlayProperty = DependencyProperty.Register(
        nameof(RouteOverlay), typeof(TrainingRoute), typeof(MapView),
        new FrameworkPropertyMetadata(null, OnOverlayChanged));

    public static readonly DependencyProperty OverlayRevisionProperty = DependencyProperty.Register(
        nameof(OverlayRevision), typeof(int), typeof(MapView),
        new FrameworkPropertyMetadata(0, OnOverlayChanged));

    /// <summary>
    /// Switches to the pen cursor in any edit mode and back to the cross for None. The HUD is
    /// marked dirty because hover text depends on the mode.
    /// </summary>
    public static readonly DependencyProperty EditModeProperty = DependencyProperty.Register(
        nameof(EditMode), typeof(MapEditMode), typeof(MapView),
        new FrameworkPropertyMetadata(MapEditMode.None, (d, e) => {
            var view = (MapView)d;
            view.Cursor = (MapEditMode)e.NewValue == MapEditMode.None ? Cursors.Cross : Cursors.Pen;
            view._hudDirty = true;
        }));

    public static readonly DependencyProperty LongWalkSupportedProperty = DependencyProperty.Register(
        nameof(LongWalkSupported), typeof(bool), typeof(MapView),
        new FrameworkPropertyMetadata(false, (d, _) => ((MapView)d)._hudDirty = true));

    /// <summary>
    /// Registered with Inherits, so a value set on an ancestor reaches each MapView below it. The
    /// callback runs OnStatsChanged only on MapView instances.
    /// </summary>
    public static readonly DependencyProperty FrameStatsProperty = DependencyProperty.RegisterAttached(
        "FrameStats", typeof(MapFrameStats), typeof(MapView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, (d, _) => (d as MapView)?.OnStatsChanged()));

    /// <summary>
    /// Shared descriptor used to add and remove value-changed listeners on a window's WindowState.
    /// </summary>
    private static readonly DependencyPropertyDescriptor WindowStateDescriptor =
        DependencyPropertyDescriptor.FromProperty(Window.WindowStateProperty, typeof(Window));
}
