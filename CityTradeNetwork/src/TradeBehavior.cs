/*
 * Declares the state of a sealed partial campaign behavior: one static Instance reference plus
 * private fields holding settlements, parties, a map event, shipments, a logistics trip, item
 * lists, string IDs, flags and long values, with no logic of its own.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Public and static, so one reference is shared by every caller rather than kept per
        /// object; it stays null until something assigns it.
        /// </summary>
        public static TradeBehavior Instance;
        private bool _faulted;
        private string _loadedState;
        private MapEvent _charterDefenseBattle;
        private Shipment _charterDefensePending;
        private long _defenseNextPoll;
        private bool _escortDeparturePending;
        private string _escortArrivedAt;
        private bool _escortFollowingIssued;
        private Settlement _escortEntryTarget;
        private Shipment _escortResumePending;
        private long _escortNextPoll;
        /// <summary>
        /// Like the other reference fields here, these lists start null, so any read before
        /// assignment must handle null.
        /// </summary>
        private List<ItemObject> _items;
        private MobileParty _nationalEscortMarker;
        private Settlement _nationalEscortStop;
        private long _nationalEscortPoll;
        private long _nationalInvitePoll;
        private bool _nationalFollowRequested;
        private long _nationalErrorLog;
        private LogisticsTrip _nationalDefensePending;
        private long _nationalBattlePoll;
        private bool _receiptInquiry;
        private long _nationalNoticeNextPoll;
        /// <summary>
        /// Typed as object, so any use of it needs a cast to a concrete type first.
        /// </summary>
        private object _distanceModel;
        private bool _batchNeeds;
        private List<ItemObject> _products;
        private List<string> _safeConsumptionIds;
        private bool _changingTaskGuards;
        private bool _playerStopExecuting;
        private Settlement _playerTaskMarker;
        private MobileParty _charterTaskMarker;
    }
}
