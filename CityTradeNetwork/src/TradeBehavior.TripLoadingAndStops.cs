/*
 * Dispatches a depot's caravan on a trading trip and then handles each settlement the trip
 * reaches. LoadTrip checks the party and route, builds a Shipment, funds it, loads the most
 * value-dense depot stock, and registers it. TryAttachAi picks or creates an idle AI caravan
 * before calling LoadTrip. ProcessStop reconciles recorded cargo and cash against the party's real
 * roster and gold, then trades and advances or waits. For AI and charter trips, trip cash also
 * sits in the party's PartyTradeGold, and PrivateCash holds the part of that gold that belongs to
 * the party rather than the trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Issues;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.CampaignSystem.Overlay;
using TaleWorlds.CampaignSystem.Party.PartyComponents;
using TaleWorlds.CampaignSystem.Quests;
using TaleWorlds.CampaignSystem.Settlements.Locations;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using static CityTradeNetwork.Ui;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Each failed check throws InvalidOperationException with a message for the player.
        /// RefreshNeeds and DeliverDepotInputs run before some of the later checks, so a throw can
        /// still leave their effects in place.
        /// </summary>
        public Shipment LoadTrip(Depot depot, MobileParty party, bool player, bool owned, bool charter = false, bool newCharter = false) {
            string reason; if(!CanDispatch(depot,party,out reason)) throw new InvalidOperationException(reason);
            // Player-led trips that are not charters also need a free escort task. AI routes get
            // village visits added. The route then drops duplicates, the home town and any place
            // IsAllowed rejects.
            if(player&&!charter&&!CanStartTaskEscort(depot,out reason)) throw new InvalidOperationException(reason); RefreshNeeds(depot);DeliverDepotInputs(depot); var route=DepartureRoute(depot);if(!player) route=WithVillageVisits(depot,route);route=route.Distinct().Where(id=>id!=depot.TownId&&IsAllowed(Place(id),party,Place(depot.TownId))).ToList();
            // For player trips the planned stops replace the route. Needs are rebuilt by summing
            // planned purchases per item: two stops each buying 10 of one item become a single
            // need with Target 20.
            if(route.Count==0) throw new InvalidOperationException("没有可用目的地，请先设置路线。"); var needs=OrderNeeds(depot); if(!player&&!HasExecutableWork(depot,party,route)) throw new InvalidOperationException("当前路线没有资金及库存可执行的贸易机会，请等待需求或货源变化。"); var playerPlan=player?PlanPlayerStops(depot,party,route,needs):new List<PlayerStopPlan>(); if(player){route=playerPlan.Select(p=>p.TownId).ToList(); if(route.Count==0) throw new InvalidOperationException("当前商路各城没有预算内、库存和运力足够的交货或采购机会，请稍后刷新或调整城市商路。"); needs=playerPlan.SelectMany(p=>p.Purchases).GroupBy(l=>l.ItemId).Select(g=>new Need{ItemId=g.Key,Target=g.Sum(l=>l.Target),Purpose="城市委托采购"}).ToList();}
            // A managed escort starts only for a player charter on a depot the player cannot
            // manage. The quote must succeed, and current gold plus the quoted purchase and
            // operating amounts must fit in an int, which is checked in long arithmetic.
            CityOffer offer=null; bool newManaged=player&&charter&&!CanManage(depot); if(newManaged&&!QuoteCityEscort(depot,party,playerPlan,_cityContractKind,out offer,out reason)) throw new InvalidOperationException(reason); if(newManaged&&(long)party.PartyTradeGold+offer.Purchases+offer.Operating>int.MaxValue) throw new InvalidOperationException("商队随队资金容量不足，未签约或预留保障费。");
            // OneShot trips cover player trips and depots in the one-off order mode.
            // ActivityVersion is 0 for player trips and 1 for AI trips.
            var s=new Shipment{Id="ctn_"+Guid.NewGuid().ToString("N"),DepotId=depot.Id,PartyId=party.StringId,PlayerLed=player,PlayerOwned=owned,LeaderId=party.LeaderHero==null?null:party.LeaderHero.StringId,LeaderName=party.LeaderHero==null?party.Name.ToString():party.LeaderHero.Name.ToString(),Route=route,Purchases=needs,PlayerStops=playerPlan,ActivityVersion=player?0:1,StartHour=Hour,LastArrival=Hour,LastSeen=Hour,LastSeenAt=depot.TownId,Transport=depot.Transport,OneShot=player||depot.Mode=="临时订单"};
            if(charter) s.Charter=new CharterContract{Version=2,Deposit=0,InitialPeople=party.MemberRoster.TotalManCount,ObservedPeople=party.MemberRoster.TotalManCount,LastWageDay=(int)(Hour/24)};
            // Guards against overflow when the funding step adds the capped budget to party gold.
            // A new charter also counts the operating gold it is about to add to depot cash.
            if(charter) { if(party.PartyTradeGold<0||party.PartyTradeGold+Math.Min((long)depot.Cash+(newCharter?Config.AiOperatingGold:0),PlayerTaskRules.DispatchBudget(Config,true))>int.MaxValue) throw new InvalidOperationException("商队随队资金余额超出容量。"); }
            if(!player&&(party.PartyTradeGold<0||(long)party.PartyTradeGold+Math.Min(depot.Cash,PlayerTaskRules.DispatchBudget(Config,false))>int.MaxValue)) throw new InvalidOperationException("商队随队资金余额超出容量。");
            // The home town pays the operating gold plus a seed of 200. The seed goes to the
            // owner's hero gold and the operating gold goes to depot cash. If the operating gold
            // is 1000, the town must hold its treasury floor plus 1200 and loses 1200.
            if(newCharter){var home=Place(depot.TownId);const int seed=200;int initial=Config.AiOperatingGold;if(home.Town.Gold<(long)CityModel.TreasuryFloor(Config.MinCityTreasury,home.Town.Gold)+initial+seed||(long)depot.Cash+initial>int.MaxValue||(long)party.Owner.Gold+seed>int.MaxValue)throw new InvalidOperationException("城市组队资金或收款容量不足。");home.Town.ChangeGold(-initial-seed);party.Owner.ChangeHeroGold(seed);depot.Cash+=initial;Record(depot,s,home,null,"受托商队组建",party.MemberRoster.TotalManCount,0,seed,seed,-seed,"实际守军调配，留50守城；城市另拨运营金"+initial);}
            if(newManaged) StartCityEscort(s,depot,party,offer);
            // Managed escorts take the quoted total straight from depot cash with no player share.
            // Other trips spend min(depot cash, budget) through CityModel.Spend, and its return
            // becomes the trip's PlayerFunds. PrivateCash stores the party's gold before funding,
            // so ReconcileCash finds a delta of zero right after dispatch.
            int funded=newManaged?checked(offer.Purchases+offer.Operating):Math.Min(depot.Cash,PlayerTaskRules.DispatchBudget(Config,charter));if(newManaged)depot.Cash-=funded;else s.PlayerFunds=CityModel.Spend(ref depot.Cash,ref depot.PlayerFunds,funded);s.Cash=funded;if(newManaged)s.PlayerFunds=0;s.InitialCash=funded;if(!player||charter){s.PrivateCash=party.PartyTradeGold;checked{party.PartyTradeGold+=funded;}}
            // AI and charter trips reserve weight for planned food, so cargo cannot fill the space
            // the food needs.
            var capacity=PlayerTaskRules.CargoCapacity(Config);var food=!player||charter?PlannedFoodWeight(party,Place(depot.TownId),route):0d;
            // Lots are ranked by value per unit weight, with weight floored at 0.1. Value 100 and
            // weight 2 give 50, and unknown items rank 0.
            foreach(var lot in depot.Stock.OrderByDescending(st=>{var i=Item(st.ItemId);return i==null?0:i.Value/Math.Max(.1f,i.Weight);}).ToList()) {
                // Managed escorts never load stock that has a player share.
                if(newManaged&&lot.PlayerShare>0) continue;var item=Item(lot.ItemId);if(item==null)continue;int available=ExportableUnits(depot,item.StringId);if(available<1)continue;
                // An AI lot needs a route town with a positive gap, a price at least 12% above the
                // lot's average cost, and gold for one unit. The highest price wins. A basis of
                // 500 over 10 units needs a price of at least 56.
                var destination=player?null:route.Select(Place).Where(town=>town!=null&&town.IsTown&&DestinationGap(town,item)>0&&Price(town,item,party,false)>=(double)lot.Basis/Math.Max(1,lot.Quantity)*1.12&&town.Town.Gold>=Price(town,item,party,false)).OrderByDescending(town=>Price(town,item,party,false)).FirstOrDefault();
                // Units are limited by the lot, exportable stock, remaining unit capacity and
                // weight room. With a destination, they are also limited by its gap minus cargo
                // already bound there and by how many units its gold can buy.
                if(!player&&destination==null)continue;int roomForWeight=(int)((party.InventoryCapacity-CargoWeight(party)-food)/Math.Max(.1f,item.Weight));int amount=Math.Min(Math.Min(lot.Quantity,available),Math.Min(capacity,Math.Max(0,roomForWeight)));if(destination!=null)amount=Math.Min(amount,Math.Min(Math.Max(0,DestinationGap(destination,item)-s.Cargo.Where(c=>c.ItemId==item.StringId&&c.DestinationId==destination.StringId).Sum(c=>c.Quantity)),destination.Town.Gold/Price(destination,item,party,false)));
                // Player trips load no more than their planned deliveries of this item minus what
                // is already aboard.
                if(player) amount=Math.Min(amount,Math.Max(0,playerPlan.Sum(p=>p.Deliveries.Where(l=>l.ItemId==item.StringId).Sum(l=>l.Target))-Inventory.Count(s.Cargo,item.StringId)));
                // AI trips with purchase needs keep total loaded units at three quarters of
                // capacity or less: capacity 400 allows 300, leaving room for purchases.
                if(needs.Any()&&!player)amount=Math.Min(amount,Math.Max(0,PlayerTaskRules.CargoCapacity(Config)*3/4-Inventory.Units(s.Cargo)));
                // The units go into both trip cargo and the party roster, so ReconcileCargo starts
                // with matching counts. Empty lots are removed from depot stock.
                if(amount>0){var load=lot.Take(amount);if(lot.Quantity==0)depot.Stock.Remove(lot);load.DestinationId=destination==null?null:destination.StringId;Inventory.Put(s.Cargo,load);party.ItemRoster.AddToCounts(item,amount);capacity-=amount;Record(depot,s,Place(depot.TownId),item.StringId,"装货",amount,0,0,0,0,"库存调拨，成本随货结转");}
            }
            s.CityTask=player&&!CanManage(depot);
            if(!charter) StartTaskEscort(s);
            // LastDispatch feeds TryAttachAi's 24-hour spacing. Rewards are set up only over route
            // stops that resolve to towns.
            TaskRewards.Initialize(s,s.Route.Where(id=>Place(id)!=null&&Place(id).IsTown),(min,max)=>MBRandom.RandomInt(min,max));State.Shipments.Add(s);depot.LastDispatch=Hour;if(!player||charter)BuyTravelFood(s,Place(depot.TownId));
            // Recurring AI trips bind the party to the depot's caravans. Player trips get a quest,
            // and AI parties are locked by PrepareParty.
            ApplyCityCaravanName(party);if(!player&&!s.OneShot&&!depot.Caravans.Contains(party.StringId))depot.Caravans.Add(party.StringId);s.CargoLimit=PlayerTaskRules.CargoCapacity(Config);if(!player)s.NeedsDispatch=true;if(player)CreateQuest(s);else PrepareParty(s);
            Record(depot,s,Place(depot.TownId),null,"拨付周转金",0,0,funded,0,0,"内部资金划拨"); Log.Write("DISPATCH "+s.Id+" party="+party.StringId+" cargo="+Inventory.Units(s.Cargo)); return s;
        }

        /// <summary>
        /// A bound idle caravan waiting at home is restarted first. Otherwise the method reuses an
        /// unowned home caravan carrying no trade goods, and failing that creates one. It returns
        /// quietly when nothing can run.
        /// </summary>
        private void TryAttachAi(Depot depot) {
            int running=State.Shipments.Count(s=>!s.Closed&&!s.PlayerLed&&s.DepotId==depot.Id);
            if(!TradeCycle.CanAutoDispatch(depot,Config,running))return;
            var home=Place(depot.TownId);var p=_parties.Values.FirstOrDefault(v=>v!=MobileParty.MainParty&&v.IsActive&&depot.Caravans.Contains(v.StringId)&&State.FindParty(v.StringId)==null&&v.CurrentSettlement==home&&v.Party.MapEvent==null);
            if(p!=null){TryRestartCaravan(depot,p);return;}
            // Restarting a bound caravan skips this gate. New attachments wait 24 hours and need
            // stock at the threshold or open needs.
            if(Hour-depot.LastDispatch<24||(Inventory.Units(depot.Stock)<depot.DispatchThreshold&&!OrderNeeds(depot).Any()))return;
            // 复用与本城绑定、且不属于账城的空闲商队；没有时才组建新商队。
            if(p==null&&depot.IsPublic&&depot.Caravans.Count<Config.MaxAiCaravansPerCity)p=MobileParty.AllCaravanParties.FirstOrDefault(v=>v.IsActive&&v.HomeSettlement==home&&v.Owner!=Hero.MainHero&&!OwnsParty(v)&&v.CurrentSettlement==home&&v.Party.MapEvent==null&&v.ItemRoster.All(r=>r.EquipmentElement.Item==null||!r.EquipmentElement.Item.IsTradeGood));
            if(p==null&&depot.IsPublic&&depot.Caravans.Count<Config.MaxAiCaravansPerCity)p=CreateCityCaravan(depot);
            // Unlike LoadTrip, these checks return instead of throwing, so an automatic tick never
            // raises on a bad candidate.
            if(p==null||!HasWork(depot)||!HasExecutableWork(depot,p,DepartureRoute(depot))||p.PartyTradeGold<0||(long)p.PartyTradeGold+Math.Min(depot.Cash,PlayerTaskRules.DispatchBudget(Config,false))>int.MaxValue)return;string reason;if(!CanDispatch(depot,p,out reason))return;
            if(depot.Mode!="临时订单"&&!depot.Caravans.Contains(p.StringId)) depot.Caravans.Add(p.StringId);
            LoadTrip(depot,p,false,depot.IsPurchased||p.Owner==Hero.MainHero);
        }
        /// <summary>
        /// Blocks new AI decisions and marks the party as used by a quest, so its movement stays
        /// under this trip's control.
        /// </summary>
        public void PrepareParty(Shipment trip)
        {
            var p = Party(trip);
            if (p == null) return;
            p.Ai.SetDoNotMakeNewDecisions(true);
            p.SetPartyUsedByQuest(true);
        }
        /// <summary>
        /// Compares recorded cargo per item against the party roster and handles only shortfalls;
        /// surplus is ignored. The missing units leave the cargo with their cost basis booked as a
        /// loss. For reward version 1 or later, RewardLostValue grows by that basis but never
        /// exceeds RewardCargoValue.
        /// </summary>
        public void ReconcileCargo(Shipment trip, MobileParty party)
        {
            var depot = State.FindDepot(trip.DepotId);
            foreach (var id in trip.Cargo.Select(c => c.ItemId).Distinct().ToList()) {
                var item = Item(id);
                int expected = Inventory.Count(trip.Cargo, id), actual = item == null ? 0 : party.ItemRoster.GetItemNumber(item);
                if (actual < expected) {
                    var missing = Inventory.Take(trip.Cargo, id, expected - actual);
                    Record(depot, trip, party.CurrentSettlement, id, "货物损失", missing.Quantity, 0, 0, missing.Basis, -missing.Basis, trip.PlayerLed ? "订单货物不足：消耗、售出或移出，按成本记损" : "战斗、消耗或外部系统造成的数量减少");
                    if(trip.RewardVersion>=1)trip.RewardLostValue=Math.Min(trip.RewardCargoValue,checked(trip.RewardLostValue+missing.Basis));
                    UpdateQuest(trip, "订单货物减少：" + ItemName(id) + " ×" + missing.Quantity);
                }
            }
        }

        /// <summary>
        /// The delta is party gold minus PrivateCash minus trip Cash. With PrivateCash 100, Cash
        /// 500 and gold 550, the delta is -50, so 50 is spent and Cash drops to 450. Gains count as
        /// subsidy added to trip cash.
        /// </summary>
        private void ReconcileCash(Shipment trip, MobileParty party) {
            if(trip.PlayerLed&&trip.Charter==null)return; // 玩家队伍 PartyTradeGold 不是订单现金
            int delta=party.PartyTradeGold-trip.PrivateCash-trip.Cash;if(delta==0)return;var depot=State.FindDepot(trip.DepotId);
            if(delta<0){int spent=Math.Min(trip.Cash,-delta);CityModel.Spend(ref trip.Cash,ref trip.PlayerFunds,spent);trip.PrivateCash=Math.Max(0,party.PartyTradeGold-trip.Cash);if(spent>0)Record(depot,trip,party.CurrentSettlement,null,"运输开支",0,0,spent,spent,-spent,"原版工资及队伍资金实扣；不重复扣费");}
            else{trip.Cash+=delta;Record(depot,trip,party.CurrentSettlement,null,"随队补贴",0,0,delta,0,0,"原版首领或家族实际补充队伍资金；不计经营利润");}
        }
        /// <summary>
        /// Checks that both trip cash and any mirrored party gold stay within 0..int.MaxValue
        /// before changing anything. It returns the fraction of a spend drawn from player funds, or
        /// the given share for a receipt.
        /// </summary>
        private double ChangeTripCash(Shipment trip,int amount,double share=0){
            long next=(long)trip.Cash+amount;MobileParty party=trip.PlayerLed&&trip.Charter==null?null:Party(trip);if(next<0||next>int.MaxValue||(party!=null&&((long)party.PartyTradeGold+amount<0||(long)party.PartyTradeGold+amount>int.MaxValue)))throw new InvalidOperationException("订单资金不足或超过容量");if(party!=null)party.PartyTradeGold+=amount;
            if(amount<0){int s=CityModel.Spend(ref trip.Cash,ref trip.PlayerFunds,-amount);return s/(double)-amount;}CityModel.Receive(ref trip.Cash,ref trip.PlayerFunds,amount,share);return share;
        }

        /// <summary>
        /// Returns Closed, Continue or Waiting. Cargo and cash are reconciled before any trading,
        /// so sales and purchases use the party's actual goods and gold.
        /// </summary>
        public TradeStopResult ProcessStop(Shipment trip, Settlement location)
        {
            var depot = State.FindDepot(trip.DepotId);
            var home = Place(depot.TownId);
            var party = Party(trip);
            // City escorts close on an accident. Both the player and the party must be inside the
            // settlement, and reaching the next stop while returning completes the escort.
            if(trip.CityEscort!=null){if(IsCityAccident(trip)){ReportCityAccident(trip);return TradeStopResult.Closed;}if(Settlement.CurrentSettlement!=location||party==null||party.CurrentSettlement!=location)throw new InvalidOperationException("玩家与受托商队需实际进入本站后交易。");if(trip.Returning&&location!=null&&location.StringId==NextStop(trip)){CompleteCityEscort(trip);return TradeStopResult.Closed;}}
            if (party == null || trip.Closed) return TradeStopResult.Closed;
            // Player trips trade wherever the party stands, while AI trips trade at the stop
            // ResolveTradingStop picks.
            if (location == null || location != (trip.PlayerLed ? party.CurrentSettlement : ResolveTradingStop(trip, party))) throw new InvalidOperationException("商队尚未抵达交易站点。");
            TradeItemRules.RetireExcludedTargets(trip,IsTradeItemId);
            ReconcileCargo(trip, party);
            ReconcileCash(trip, party);
            if(!trip.PlayerLed||trip.Charter!=null)BuyTravelFood(trip,location);
            TradeCycle.NormalizeProgress(trip,depot.TownId);
            if (location == home && trip.Returning) { CompleteTrip(trip); return TradeStopResult.Closed; }
            if (location == home) { trip.Status = "装货完成，准备出发"; return TradeStopResult.Continue; }
            if (trip.Returning) { trip.Status = "返城清算，跳过沿途交易"; return TradeStopResult.Continue; }
            // Player trips must visit stops in route order.
            if(trip.PlayerLed&&NextStop(trip)!=location.StringId)throw new InvalidOperationException("请按任务顺序前往下一站："+PlaceName(NextStop(trip))+"。");
            if (!IsAllowed(location, party, home)) { trip.Status = "跳过受阻地点"; Advance(trip, location); return TradeStopResult.Continue; }
            if (!trip.Route.Contains(location.StringId) || trip.Visited.Contains(location.StringId)) { trip.Status = "本站不在订单内或已经交易"; return TradeStopResult.Continue; }
            // State.Sequence is saved so ShouldWait can tell whether trading at this stop recorded
            // anything.
            long before=State.Sequence; var plan=PlayerPlan(trip,location.StringId); if(plan!=null) plan.Attempted=true;
            // An unfinished player plan waits with a retry hint. AI stops wait when ShouldWait
            // holds, based partly on whether trade cargo or unmet purchases remain.
            SellCargo(trip, location); BuySupplies(trip, location); BuyRelayCargo(trip, location);var planNow=PlayerPlan(trip,location.StringId);if(planNow!=null&&!PlayerTaskRules.Complete(planNow)){trip.Status="本站尚未完成：库存、市场资金、价格或运力变化；可补足后重试，或确认按实际完成量离站";UpdateQuest(trip,trip.Status+"\n"+PlayerStopText(trip));return TradeStopResult.Waiting;}if(planNow!=null)planNow.Completed=true;if(trip.CityEscort!=null&&planNow!=null)CityEscortRules.ServeStop(trip.CityEscort,location.StringId,Settlement.CurrentSettlement==location&&party.CurrentSettlement==location,planNow.Attempted,planNow.Completed);if(planNow==null&&TradeCycle.ShouldWait(trip,location.StringId,depot.TownId,Hour,Config.WaitHours,before!=State.Sequence,trip.Cargo.Any(c=>IsTradeItemId(c.ItemId))||trip.Purchases.Any(n=>Inventory.Count(trip.Cargo,n.ItemId)<n.Target))) { trip.Status = "等待价格或货源"; return TradeStopResult.Waiting; }
            // 完整交易或无需交易后驻扎吃饱，再离开。
            BuyTravelFood(trip,location);
            // The stop is marked visited only after trading succeeds or is skipped for good, so a
            // waiting stop can be retried.
            trip.LastSeen = Hour; trip.LastSeenAt = location.StringId; if (!trip.Visited.Contains(location.StringId)) trip.Visited.Add(location.StringId);
            Advance(trip, location);
            UpdateQuest(trip, "完成 " + location.Name + " 的订单交易。下一站：" + PlaceName(NextStop(trip)));
            Log.Write("STOP DONE " + trip.Id + " at=" + location.StringId + " stop=" + trip.Stop + "/" + trip.Route.Count + " returning=" + trip.Returning);
            return TradeStopResult.Continue;
        }
    }
}
