/*
 * Adds trade entry buttons to Bannerlord screens through UIExtenderEx. Integration owns one
 * extender over this assembly, which also holds the mixin and prefab-patch classes below. Two
 * prefab patches inject button XML into the kingdom management window and the clan workshop income
 * panel. Each button's Command.Click names a DataSourceMethod on the matching mixin, which hands
 * the click to TradeBehavior.Instance.
 */
using System;
using System.Xml;
using Bannerlord.UIExtenderEx;
using Bannerlord.UIExtenderEx.Attributes;
using Bannerlord.UIExtenderEx.Prefabs2;
using Bannerlord.UIExtenderEx.ViewModels;
using TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement;
using TaleWorlds.Library;

namespace CityTradeNetwork.WorkshopUi
{
    public static class Integration
    {
        /// <summary>
        /// Holds the active extender, or null when not registered; Register and Unregister both
        /// test it, so repeated calls do nothing.
        /// </summary>
        private static UIExtender _extender;

        public static void Register()
        {
            if (_extender != null) return;
            var extender = new UIExtender("CityTradeNetwork");
            extender.Register(typeof(Integration).Assembly);
            extender.Enable();
            // Assigned only after Enable returns, so if construction, Register or Enable throws,
            // the field stays null and a later Register call tries again.
            _extender = extender;
        }

        public static void Unregister()
        {
            if (_extender == null) return;
            // Disable runs before Deregister, the reverse of Register then Enable; clearing the
            // field lets Register run again afterwards.
            _extender.Disable();
            _extender.Deregister();
            _extender = null;
        }
    }

    /// <summary>
    /// Attaches to KingdomManagementVM so the button added by NationalTradeButton can bind
    /// ExecuteNationalTrade.
    /// </summary>
    [ViewModelMixin(true)]
    public sealed class NationalTradeMixin : BaseViewModelMixin<KingdomManagementVM>
    {
        public NationalTradeMixin(KingdomManagementVM vm) : base(vm) { Log.Write("NATIONAL TRADE binding vm=" + vm.GetType().FullName); }

        [global::Bannerlord.UIExtenderEx.Attributes.DataSourceMethod]
        public void ExecuteNationalTrade()
        {
            try
            {
                Log.Write("NATIONAL TRADE click");
                // Instance is null until the trade behavior exists, so the player gets a message
                // to enter a campaign instead. Any exception is logged and reported on screen
                // rather than thrown out of the click handler.
                if (TradeBehavior.Instance != null)
                    TradeBehavior.Instance.OpenNationalTrade();
                else InformationManager.DisplayMessage(new InformationMessage("国家商行尚未就绪，请进入战役后再试。"));
            }
            catch (Exception exception) { Log.Write("NATIONAL TRADE ENTRY: " + exception); InformationManager.DisplayMessage(new InformationMessage("国家商行未能打开，请保留运行日志。")); }
        }
    }

    /// <summary>
    /// Append places the new button as a sibling after the matched dialog close buttons element,
    /// positioned from the top-left by its margins.
    /// </summary>
    [PrefabExtension("KingdomManagement", "descendant::Window/Widget/Children/Standard.DialogCloseButtons")]
    public sealed class NationalTradeButton : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Append; } }

        [PrefabExtensionXmlDocument(false)]
        public XmlDocument Content()
        {
            var document = new XmlDocument();
            // The Command.Click value must stay identical to the mixin method name, or the click
            // binds to nothing.
            document.LoadXml(@"<ButtonWidget Id='CityTradeNationalEntry' WidthSizePolicy='Fixed' HeightSizePolicy='Fixed' SuggestedWidth='210' SuggestedHeight='46' HorizontalAlignment='Left' VerticalAlignment='Top' MarginLeft='220' MarginTop='26' Brush='ButtonBrush1' Command.Click='ExecuteNationalTrade' DoNotPassEventsToChildren='true' UpdateChildrenStates='true'><Children><TextWidget WidthSizePolicy='StretchToParent' HeightSizePolicy='StretchToParent' Brush='Generic.Button.Text' Text='国家商行'/></Children></ButtonWidget>");
            return document;
        }
    }

    [ViewModelMixin]
    public sealed class WorkshopTradeMixin : BaseViewModelMixin<ClanFinanceWorkshopItemVM>
    {
        public WorkshopTradeMixin(ClanFinanceWorkshopItemVM vm) : base(vm) { }

        [global::Bannerlord.UIExtenderEx.Attributes.DataSourceMethod]
        public void ExecuteCityTrade() { Open("商队"); }
        [global::Bannerlord.UIExtenderEx.Attributes.DataSourceMethod]
        public void ExecuteCityStock() { Open("库存采购"); }
        [global::Bannerlord.UIExtenderEx.Attributes.DataSourceMethod]
        public void ExecuteCityLedger() { Open("季度账本"); }

        private void Open(string tab)
        {
            // Skips silently when the behavior or the view model is missing. Exceptions are only
            // logged here, with no on-screen message, unlike the national entry.
            try { if (TradeBehavior.Instance != null && ViewModel != null) TradeBehavior.Instance.OpenWorkshopTrade(ViewModel.Workshop, tab); }
            catch (Exception exception) { Log.Write("WORKSHOP TRADE ENTRY: " + exception); }
        }
    }

    /// <summary>
    /// Child with Index 1 inserts the row as the second child of the first vertical top-to-bottom
    /// ListPanel in the workshop prefab.
    /// </summary>
    [PrefabExtension("ClanIncomeWorkshop", "descendant::ListPanel[@StackLayout.LayoutMethod='VerticalTopToBottom'][1]/Children")]
    public sealed class WorkshopTradeButtons : PrefabExtensionInsertPatch
    {
        public override InsertType Type { get { return InsertType.Child; } }
        public override int Index { get { return 1; } }

        [PrefabExtensionXmlDocument(false)]
        public XmlDocument Content()
        {
            var document = new XmlDocument();
            // The three buttons map one-to-one to ExecuteCityTrade, ExecuteCityStock and
            // ExecuteCityLedger through their Command.Click values.
            document.LoadXml("<ListPanel WidthSizePolicy='StretchToParent' HeightSizePolicy='Fixed' SuggestedHeight='48' HorizontalAlignment='Center' MarginBottom='12'><Children>\n" +
                "                <ButtonWidget WidthSizePolicy='Fixed' HeightSizePolicy='Fixed' SuggestedWidth='205' SuggestedHeight='44' Brush='ButtonBrush1' Command.Click='ExecuteCityTrade' DoNotPassEventsToChildren='true' UpdateChildrenStates='true'><Children><TextWidget WidthSizePolicy='StretchToParent' HeightSizePolicy='StretchToParent' Brush='Generic.Button.Text' Text='商队与贸易'/></Children></ButtonWidget>\n" +
                "                <ButtonWidget WidthSizePolicy='Fixed' HeightSizePolicy='Fixed' SuggestedWidth='205' SuggestedHeight='44' Brush='ButtonBrush1' Command.Click='ExecuteCityStock' DoNotPassEventsToChildren='true' UpdateChildrenStates='true'><Children><TextWidget WidthSizePolicy='StretchToParent' HeightSizePolicy='StretchToParent' Brush='Generic.Button.Text' Text='库存与采购'/></Children></ButtonWidget>\n" +
                "                <ButtonWidget WidthSizePolicy='Fixed' HeightSizePolicy='Fixed' SuggestedWidth='205' SuggestedHeight='44' Brush='ButtonBrush1' Command.Click='ExecuteCityLedger' DoNotPassEventsToChildren='true' UpdateChildrenStates='true'><Children><TextWidget WidthSizePolicy='StretchToParent' HeightSizePolicy='StretchToParent' Brush='Generic.Button.Text' Text='季度账本'/></Children></ButtonWidget>\n" +
                "                </Children></ListPanel>");
            return document;
        }
    }
}
