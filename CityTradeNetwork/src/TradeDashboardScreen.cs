/*
 * Shows the trade dashboard as an overlay on whatever screen is on top. Open keeps one shared
 * instance in Current, but the Gauntlet layer is built only on the first Tick afterwards, when
 * Update calls Initialize. Each later Tick stops campaign time again, refreshes the model and
 * watches for Escape. A close request, a campaign change, an ended session or the host losing top
 * position all lead to Dispose. Dispose undoes the input restrictions, movie, layer, model, time
 * mode and focus in separate try blocks, so one failure does not skip the remaining steps.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    // The dashboard is an overlay layer on the current top screen; campaign time stays stopped while it is open.
    public sealed class TradeDashboardScreen
    {
        /// <summary>
        /// The single open overlay, or null when none is open; only Open and Dispose assign it.
        /// </summary>
        internal static TradeDashboardScreen Current;
        internal TradeDashboardVM Model;
        private GauntletLayer _layer;
        private GauntletMovieIdentifier _movie;
        private ScreenBase _host;
        private ScreenLayer _previousFocus;
        private readonly TradeBehavior _behavior;
        private readonly Campaign _campaign;
        /// <summary>
        /// Captured at construction; Dispose restores it only if the same campaign is still
        /// current.
        /// </summary>
        private readonly CampaignTimeControlMode _previousTime;
        private bool _closeRequested, _legacyRequested, _attached;
        private int _frames;

        private TradeDashboardScreen(TradeBehavior behavior, Depot depot, string tab)
        {
            _behavior = behavior;
            _campaign = Campaign.Current;
            if (_campaign != null) _previousTime = _campaign.TimeControlMode;
            Model = new TradeDashboardVM(behavior, depot, tab, RequestClose);
        }

        public static bool Open(TradeBehavior behavior, Depot depot, string tab = "商队")
        {
            if (behavior == null || !behavior.SessionReady || depot == null) return false;
            // A second Open reuses the live overlay and just switches its depot and tab.
            if (Current != null) { Current.Model.SelectDepot(depot, tab); return true; }
            // Construction builds only the model; the layer is attached later from Tick.
            try { Current = new TradeDashboardScreen(behavior, depot, tab); return true; }
            catch (Exception e) { Log.Write("DASHBOARD OPEN FAILED: " + e); behavior.Notice("贸易面板未能打开，请查看日志。"); return false; }
        }

        internal static void Tick()
        {
            TradeDashboardScreen screen = Current;
            if (screen == null) return;
            // Any exception from an update closes the overlay instead of failing again on every
            // tick.
            try { screen.Update(); }
            catch (Exception e)
            {
                Log.Write("DASHBOARD OVERLAY FAILED: " + e);
                screen.Dispose();
                screen._behavior.Notice("贸易面板已关闭，请保留日志；可使用旧版管理入口。");
            }
        }

        private void Initialize()
        {
            _host = ScreenManager.TopScreen;
            // Tick catches this throw, disposes the overlay and shows a notice.
            if (_host == null || _host.IsFinalized || !_host.IsActive) throw new InvalidOperationException("当前页面尚未就绪。");
            // Remembered so Dispose can hand focus back to it.
            _previousFocus = ScreenManager.FocusedLayer;
            // The model is refreshed before LoadMovie so the bindings start with current data.
            Model.RefreshAfterAction();
            _layer = new GauntletLayer("CityTradeDashboard", 900, false);
            _movie = _layer.LoadMovie("CityTradeDashboard", Model);
            // The layer claims all input, so keys and clicks do not reach the screen underneath.
            _layer.InputRestrictions.SetInputRestrictions(true, TaleWorlds.Library.InputUsageMask.All);
            _layer.IsFocusLayer = true;
            // Set before AddLayer; Dispose relies on this flag to decide whether to remove the
            // layer from the host.
            _attached = true;
            _host.AddLayer(_layer);
            ScreenManager.TrySetFocus(_layer);
            if (_campaign != null) _campaign.TimeControlMode = CampaignTimeControlMode.Stop;
            Log.Write("DASHBOARD overlay loaded host=" + _host.GetType().FullName + " tab=" + Model.ActiveTab);
        }

        private void Update()
        {
            // Because && binds tighter than ||, the host test applies only after Initialize has
            // stored _host; before that a null host is not treated as closed.
            if (_closeRequested || Campaign.Current != _campaign || !_behavior.SessionReady || _host != null && (_host.IsFinalized || ScreenManager.TopScreen != _host))
            {
                bool legacy = _legacyRequested;
                // The town is read before Dispose finalizes the model. The legacy town screen
                // opens only after the overlay is fully removed.
                Settlement town = _legacyRequested ? Model.SelectedTown : null;
                Dispose();
                if (legacy && town != null) _behavior.OpenTown(town, true);
                return;
            }
            // The first tick after Open only attaches the layer; refresh and input handling begin
            // on the next tick.
            if (!_attached) { Initialize(); return; }
            // Applied again on every tick so time stays stopped even if another caller changes the
            // mode.
            if (_campaign != null) _campaign.TimeControlMode = CampaignTimeControlMode.Stop;
            Model.RefreshAfterAction();
            // Logged exactly once, on the 60th tick.
            if (++_frames == 60) Log.Write("DASHBOARD overlay alive 60 ticks host=" + _host.GetType().FullName);
            if (_layer.Input.IsKeyPressed(InputKey.Escape))
            {
                // Escape first closes an open report; only a second press closes the dashboard.
                if (Model.IsReportVisible) { Model.ExecuteCloseReport(); return; }
                _closeRequested = true;
            }
        }

        /// <summary>
        /// Both requests only set flags, and the next Update performs the teardown from Tick.
        /// </summary>
        internal void RequestClose() { _closeRequested = true; }
        internal void RequestLegacy() { _legacyRequested = true; _closeRequested = true; }
        internal static void Shutdown() { if (Current != null) Current.Dispose(); }

        private void Dispose()
        {
            try
            {
                if (_layer != null && !_layer.IsFinalized)
                {
                    _layer.IsFocusLayer = false;
                    _layer.InputRestrictions.ResetInputRestrictions();
                    ScreenManager.TryLoseFocus(_layer);
                }
            }
            catch (Exception e) { Log.Write("DASHBOARD INPUT CLEANUP: " + e); }
            try { if (_layer != null && !_layer.IsFinalized && _movie != null) _layer.ReleaseMovie(_movie); }
            catch (Exception e) { Log.Write("DASHBOARD MOVIE CLEANUP: " + e); }
            try { if (_attached && _layer != null && !_layer.IsFinalized && _host != null && !_host.IsFinalized) _host.RemoveLayer(_layer); }
            catch (Exception e) { Log.Write("DASHBOARD LAYER CLEANUP: " + e); }
            try { if (Model != null) Model.OnFinalize(); }
            catch (Exception e) { Log.Write("DASHBOARD MODEL CLEANUP: " + e); }
            // Time is restored only if the paused campaign is still the current one.
            if (_campaign != null && Campaign.Current == _campaign) _campaign.TimeControlMode = _previousTime;
            try { if (_previousFocus != null && !_previousFocus.IsFinalized && _previousFocus.IsActive) ScreenManager.TrySetFocus(_previousFocus); }
            catch (Exception e) { Log.Write("DASHBOARD FOCUS CLEANUP: " + e); }
            _movie = null;
            _layer = null;
            _attached = false;
            // Current is cleared only while it still points at this instance.
            if (Current == this) Current = null;
            Log.Write("DASHBOARD overlay closed");
        }
    }
}
