/*
 * Gauntlet view-model rows and command buttons for the trade dashboard. Each one holds display
 * strings that the UI reads through DataSourceProperty bindings, plus zero or more callbacks
 * supplied by whoever builds it. Its Execute methods run a callback only when that callback exists
 * and the matching Enabled or Can flag allows it. The constructor sets every value once, and
 * nothing here changes it afterwards, so a changed state means building a new instance.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    // Gauntlet-bound rows and simple command buttons.
    public sealed class TradeDashboardButtonVM : ViewModel
    {
        /// <summary>
        /// Callback run by Execute. It may be null, and then the button does nothing even when it
        /// is enabled.
        /// </summary>
        private readonly Action _action;
        [DataSourceProperty] public string Label { get; private set; }
        [DataSourceProperty] public bool Enabled { get; private set; }
        [DataSourceProperty] public bool Selected { get; private set; }
        /// <summary>
        /// Inverse of Selected, so the markup can bind visibility to either state.
        /// </summary>
        [DataSourceProperty] public bool IsNotSelected { get { return !Selected; } }
        [DataSourceProperty] public string Reason { get; private set; }
        /// <summary>
        /// Any non-empty Reason shows; null and an empty string both hide it.
        /// </summary>
        [DataSourceProperty] public bool HasReason { get { return !string.IsNullOrEmpty(Reason); } }
        public TradeDashboardButtonVM(string label, Action action, bool enabled = true, bool selected = false, string reason = null)
        { Label = label; _action = action; Enabled = enabled; Selected = selected; Reason = reason; }
        /// <summary>
        /// A disabled button ignores clicks even when it has a callback.
        /// </summary>
        public void Execute() { if(Enabled && _action != null) _action(); }
    }

    public sealed class TradeDashboardRowVM : ViewModel
    {
        /// <summary>
        /// Plain fields with no binding: the owner compares Key with its current selection, and
        /// Detail travels with the row without a bound property.
        /// </summary>
        public string Key;
        private readonly Action _select, _primary, _secondary, _third;
        public string Detail;
        [DataSourceProperty] public string Name { get; private set; }
        [DataSourceProperty] public string Summary { get; private set; }
        [DataSourceProperty] public string Value { get; private set; }
        [DataSourceProperty] public string Primary { get; private set; }
        [DataSourceProperty] public string Secondary { get; private set; }
        [DataSourceProperty] public string Third { get; private set; }
        [DataSourceProperty] public bool CanPrimary { get; private set; }
        [DataSourceProperty] public bool CanSecondary { get; private set; }
        [DataSourceProperty] public bool CanThird { get; private set; }
        [DataSourceProperty] public bool HasPrimary { get { return !string.IsNullOrEmpty(Primary); } }
        [DataSourceProperty] public bool HasSecondary { get { return !string.IsNullOrEmpty(Secondary); } }
        [DataSourceProperty] public bool HasThird { get { return !string.IsNullOrEmpty(Third); } }
        [DataSourceProperty] public bool Selected { get; private set; }
        /// <summary>
        /// Each action button is optional. A label with no action gives Has true but Can false, so
        /// a button can show its text yet stay inactive.
        /// </summary>
        public TradeDashboardRowVM(string key, string name, string summary, string value, string detail, Action select,
            string primary = "", Action first=null, string secondary = "", Action second=null, string third = "", Action thirdAction=null, bool selected = false)
        { Key = key; Name = name; Summary = summary; Value = value; Detail = detail; _select = select; Selected = selected;
          Primary = primary; Secondary = secondary; Third = third;
          _primary = first; _secondary = second; _third = thirdAction;
          // The Can flags depend only on whether an action was passed, never on the labels.
          CanPrimary = first != null; CanSecondary = second != null; CanThird = thirdAction != null; }
        public void ExecuteSelect() { if(_select != null) _select(); }
        /// <summary>
        /// The Can flag and its delegate are set together in the constructor, so a true flag means
        /// the delegate is non-null.
        /// </summary>
        public void ExecutePrimary() { if(CanPrimary) _primary(); }
        public void ExecuteSecondary() { if(CanSecondary) _secondary(); }
        public void ExecuteThird() { if(CanThird) _third(); }
    }


    // One city row in the contract mixer.
    public sealed class MixedCityVM : ViewModel
    {
        private readonly Action _select;
        [DataSourceProperty] public string Name { get; private set; }
        [DataSourceProperty] public string Status { get; private set; }
        [DataSourceProperty] public string Summary { get; private set; }
        [DataSourceProperty] public bool Selected { get; private set; }
        /// <summary>
        /// Always true, so every city row can be clicked.
        /// </summary>
        [DataSourceProperty] public bool Enabled { get { return true; } }
        public MixedCityVM(string name, string status, string summary, bool selected, Action select)
        { Name=name; Status=status; Summary=summary; Selected=selected; _select=select; }
        public void ExecuteSelect() { if(_select!=null) _select(); }
    }

    // A deliberately compact row for the main mixing list: names, state and one toggle.
    public sealed class MixedLineVM : ViewModel
    {
        private readonly Action _toggle;
        /// <summary>
        /// These two have no binding; they let the owner tell which order line a toggled row stands
        /// for.
        /// </summary>
        public string Key { get; private set; }
        public string OrderId { get; private set; }
        [DataSourceProperty] public string Item { get; private set; }
        [DataSourceProperty] public string Source { get; private set; }
        [DataSourceProperty] public string Ready { get; private set; }
        [DataSourceProperty] public string Load { get; private set; }
        [DataSourceProperty] public string State { get; private set; }
        [DataSourceProperty] public string StateColor { get; private set; }
        /// <summary>
        /// Mark is a check glyph when the row is selected and empty otherwise. It is fixed at
        /// construction from selected.
        /// </summary>
        [DataSourceProperty] public string Mark { get; private set; }
        [DataSourceProperty] public bool Checked { get; private set; }
        [DataSourceProperty] public bool CanToggle { get; private set; }
        public MixedLineVM(string orderId,string key,string item,string source,string ready,string load,string state,string color,bool selected,bool enabled,Action toggle)
        { OrderId=orderId;Key=key;Item=item;Source=source;Ready=ready;Load=load;State=state;StateColor=color;Checked=selected;CanToggle=enabled;Mark=selected?"√":"";_toggle=toggle; }
        /// <summary>
        /// Needs both CanToggle and a non-null callback.
        /// </summary>
        public void ExecuteToggle() { if(CanToggle && _toggle != null) _toggle(); }
    }

    /// <summary>
    /// A display-only line with no callbacks; quantity and weight arrive already formatted as
    /// strings.
    /// </summary>
    public sealed class WritLineVM : ViewModel
    {
        [DataSourceProperty] public string Name { get; private set; }
        [DataSourceProperty] public string Source { get; private set; }
        [DataSourceProperty] public string Qty { get; private set; }
        [DataSourceProperty] public string Weight { get; private set; }
        public WritLineVM(string name, string source, string qty, string weight) { Name=name; Source=source; Qty=qty; Weight=weight; }
    }
}
