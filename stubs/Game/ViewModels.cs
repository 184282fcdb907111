// Stand-in for the game's API: the game's own view models that the screen-button adapter extends.
using System;
using TaleWorlds.CampaignSystem.Settlements.Workshops;
using TaleWorlds.Library;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement
{
    public class KingdomManagementVM : ViewModel
    {
        private readonly Action _onClose;
        public KingdomManagementVM(Action onClose) { _onClose = onClose; }
        public void ExecuteClose() { _onClose?.Invoke(); }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.ClanManagement.ClanFinance
{
    public class ClanFinanceWorkshopItemVM : ViewModel
    {
        public Workshop Workshop { get; }
        public ClanFinanceWorkshopItemVM(Workshop workshop) { Workshop = workshop; }
    }
}
