/*
 * Provides the trade network's in-game screens and actions for three jobs: a paged, filterable
 * quarterly ledger per depot; handing a shipment's cargo, cash and leadership between the player,
 * companions and same-town caravans; and managing a depot's registered caravan fleet, including a
 * hold flag and a paid one-time mounted conversion. The ledger and handoff screens work as loops
 * of Choose callbacks that reopen the ledger or OpenTrip after each pick. UpgradeMountedCaravan
 * first asks MountedUpgradeReason, which returns null only when every check passes. Fleet profiles
 * live in each depot's Fleet list, keyed by party StringId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.BarterSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.SaveSystem;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    public sealed partial class TradeBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Shows one quarter of a depot's ledger, 30 rows per zero-based page. With 65 visible
        /// rows, page 1 shows rows 30–59 and gets both prev and next, since (1+1)*30=60&lt;65; page
        /// 2 shows rows 60–64 and gets no next.
        /// </summary>
        private void OpenLedger(Depot depot, int quarter, string filter, int page)
        {
            // Ownership is checked again inside the callback, because the town can change hands
            // while the inquiry is open.
            if (!CanViewQuarterLedger(depot)) { Alert("季度账本未开放", "本城不再属于玩家家族，账本已关闭。", null, "关闭"); return; }
            var all = VisibleLedger(depot).Where(e => e.Quarter == quarter).ToList();
            // "全部" matches everything. Any other value is compared against shipment, item,
            // location and kind alike, so one value can match several fields. Newest entries come
            // first by Sequence.
            var filtered = all.Where(e => filter == "全部" || e.ShipmentId == filter || e.ItemId == filter || e.LocationId == filter || e.Kind == filter).OrderByDescending(e => e.Sequence).ToList();
            // The page count and row total use these visible rows. The header totals use `all`,
            // and export uses `filtered`, so neither is limited by TradeLedgerEntryVisible.
            var rows = filtered.Where(TradeLedgerEntryVisible).ToList();
            // The day is Hour/24, truncated, so Hour 50 shows as day 2. The item and quantity part
            // is left out when ItemId is empty.
            var elements = rows.Skip(page * 30).Take(30).Select(e => Row(e, "第 " + (int)(e.Hour/24d) + " 日 " + e.Kind + (string.IsNullOrEmpty(e.ItemId)?"":" · "+ItemName(e.ItemId)+" ×"+e.Quantity)+" · "+e.Amount, PlaceName(e.LocationId), true)).ToList();
            elements.Add(Row("filter", "筛选商品 / 城市 / 交易类型", "", true)); elements.Add(Row("export", "导出当前筛选清单 CSV", "", true));
            if (page>0) elements.Add(Row("prev","上一页","",true)); if ((page+1)*30<rows.Count) elements.Add(Row("next","下一页","",true));
            // Sales sum three kinds and purchases sum two, over the whole quarter and regardless
            // of the filter. Stock and in-transit values are read live from open shipments, not as
            // of quarter end.
            var body="记录 "+rows.Count+" 笔 · 第 "+(page+1)+" 页\n销售 "+all.Where(e=>e.Kind=="销售"||e.Kind=="本地供货"||e.Kind=="本地销售").Sum(e=>e.Amount)+" · 采购 "+all.Where(e=>e.Kind=="采购"||e.Kind=="工坊收货").Sum(e=>e.Amount)+" · 已实现损益 "+Accounting.Realized(all)+"\n当前库存成本 "+Inventory.Value(depot.Stock)+" · 在途货物 "+State.Shipments.Where(s=>!s.Closed&&s.DepotId==depot.Id).Sum(s=>Inventory.Value(s.Cargo))+"（当前快照）";
            // The last snapshot stored for this depot and quarter is appended, if there is one.
            var snap=State.Snapshots.LastOrDefault(s=>s.DepotId==depot.Id&&s.Quarter==quarter); if(snap!=null) body+="\n季末快照：资金 "+snap.Cash+" · 库存 "+snap.Stock+" · 在途货物 "+snap.TransitStock+" · 在途资金 "+snap.TransitCash;
            Choose("季度交易清单", body, elements, delegate(object value){
 if(!CanViewQuarterLedger(depot)){Alert("季度账本未开放","本城不再属于玩家家族，账本已关闭。",null,"关闭");return;}
 // The callback receives either a LedgerEntry, when a row is picked, or one of the string ids
 // added above.
 var entry=value as LedgerEntry;
 // Closing the detail alert reopens the same quarter, filter and page.
 if(entry!=null){Alert("交易明细",entry.Kind+" · "+ItemName(entry.ItemId)+"\n数量 "+entry.Quantity+"；金额 "+entry.Amount+" 第纳尔\n成本 "+entry.Cost+"；损益 "+entry.Profit+"\n地点 "+PlaceName(entry.LocationId),()=>OpenLedger(depot,quarter,filter,page),"关闭");return;}
 string id=value as string;
 // Choosing a new filter always restarts at page 0. The filter list offers the quarter's distinct
 // item ids (nulls skipped), locations and kinds.
 if(id=="prev") OpenLedger(depot,quarter,filter,page-1);
 else if(id=="next") OpenLedger(depot,quarter,filter,page+1);
 else if(id=="export"){ExportCityLedger(depot,filtered,"ledger-"+depot.TownId+"-"+quarter+".csv");Notice("CSV 已保存到文档目录的 Logs/CityTradeNetwork。");}
 else if(id=="filter"){var f=new List<InquiryElement>{Row("全部","全部",string.Empty,true)};f.AddRange(all.Where(e=>e.ItemId!=null).Select(e=>e.ItemId).Distinct().Select(v=>Row(v,"商品："+ItemName(v),string.Empty,true)));f.AddRange(all.Select(e=>e.LocationId).Distinct().Select(v=>Row(v,"地点："+PlaceName(v),string.Empty,true)));f.AddRange(all.Select(e=>e.Kind).Distinct().Select(v=>Row(v,"类型："+v,string.Empty,true)));Choose("筛选","选择筛选值；清单可搜索。",f,(object t)=>OpenLedger(depot,quarter,t as string,0));}
}, ()=>OpenQuarters(depot));
        }

        /// <summary>
        /// An entry is listed only if it is one of the five sale or purchase kinds, or if it
        /// carries a nonzero profit.
        /// </summary>
        private static bool TradeLedgerEntryVisible(LedgerEntry entry)
        {
            return entry.Kind == "销售" || entry.Kind == "本地供货" || entry.Kind == "本地销售" || entry.Kind == "采购" || entry.Kind == "工坊收货" || entry.Profit != 0L;
        }
        /// <summary>
        /// A player-led trip is handed to a caravan in the same town. Otherwise the caravan's
        /// leader is swapped for a companion, or the player takes the order over.
        /// </summary>
        private void Handoff(Shipment trip)
        {
            if (trip.Charter != null) { Alert("受托商队", "城市资产需实际返城交接，不能转入个人队伍。", null, "关闭"); return; }
            if (trip.CityTask && !CanManage(State.FindDepot(trip.DepotId))) { Alert("城市交易委托", "本委托需由玩家亲自完成；委派商队需要取得本城经营权。", null, "关闭"); return; }
            var party = Party(trip);
            var at = Settlement.CurrentSettlement;
            // Both the trip's party and the player must currently be in the same settlement.
            if (party == null || at == null || party.CurrentSettlement != at) { Alert("不能交接", "玩家与商队必须在同一城镇。", null, "关闭"); return; }
            if (trip.PlayerLed)
            {
                // Candidates are the player's caravans in this settlement for which OwnsParty is
                // false.
                var options = MobileParty.AllCaravanParties.Where(p => p.Owner == Hero.MainHero && p.CurrentSettlement == at && !OwnsParty(p)).Select(p => Row(p, p.Name.ToString(), string.Empty, true)).ToList();
                Choose("交接给商队", "订单货物移交到同城空闲商队；托管资金与任务一并交接。", options, delegate(object id){
     var target = (MobileParty)id;
     // Every item is resolved before anything is changed, so the weight sum below never
     // dereferences a missing item.
     if (trip.Cargo.Any(s => (object)Item(s.ItemId) == null)) { Alert("货物记录无效", "订单中包含当前版本不存在的物品，已停止交接以保护存档。", null, "关闭"); return; }
     // Free space is capacity minus current cargo weight. With capacity 1000 and 700 carried, 10
     // items of weight 40 (400) are refused.
     if (target.InventoryCapacity - CargoWeight(target) < trip.Cargo.Sum(s => Item(s.ItemId).Weight * s.Quantity)) { Alert("运力不足","目标商队装不下订单货物。",null,"关闭"); return; }
     // The cargo is reconciled before the goods move, and the player's quest is finished because
     // the trip stops being player-led.
     ReconcileCargo(trip, party); FinishQuest(trip, true);
     foreach (var load in trip.Cargo){party.ItemRoster.AddToCounts(Item(load.ItemId), -load.Quantity);target.ItemRoster.AddToCounts(Item(load.ItemId), load.Quantity);}
     // PrivateCash keeps the target's gold from before the trip's cash is added. The trip then
     // becomes a dispatched caravan order.
     trip.PrivateCash = target.PartyTradeGold; target.PartyTradeGold += trip.Cash; trip.CityTask=false; trip.PlayerLed = false; trip.PartyId = target.StringId; trip.LeaderId = target.LeaderHero == null ? null : target.LeaderHero.StringId; trip.LeaderName = target.LeaderHero == null ? target.Name.ToString() : target.LeaderHero.Name.ToString(); trip.NeedsDispatch=true; PrepareParty(trip);
     Record(State.FindDepot(trip.DepotId), trip, at,null,"首领交接",0,0,0,0,0,"玩家交给同城商队"); OpenTrip(trip);
 });
                return;
            }
            // Only living, free companions travelling in the main party are offered.
            var heroes = Clan.PlayerClan.Companions.Where(h => h.IsAlive && !h.IsPrisoner && h.PartyBelongedTo == MobileParty.MainParty).Select(h => Row(h, "改由同伴：" + h.Name, string.Empty, true)).ToList();
            // Taking over is offered only while the player has no other active trip.
            if (ActivePlayerTrip() == null) heroes.Add(Row("player", "由我亲自接手订单", string.Empty, true));
            Choose("更换首领", "在同城完成货物、资金和人员交接。", heroes, delegate(object id){
 var hero = id as Hero;
 // The old leader moves into the main party. The companion then leaves the main party and becomes
 // leader. This branch moves people only; cargo and cash stay put.
 if (hero != null) { var oldLeader = party.LeaderHero; if (oldLeader != null) { party.MemberRoster.AddToCounts(oldLeader.CharacterObject,-1,false,0,0,true,-1); MobileParty.MainParty.MemberRoster.AddToCounts(oldLeader.CharacterObject,1,false,0,0,true,-1); }
   MobileParty.MainParty.MemberRoster.AddToCounts(hero.CharacterObject,-1,false,0,0,true,-1); party.ChangePartyLeader(hero); party.MemberRoster.AddToCounts(hero.CharacterObject,1,false,0,0,true,-1); trip.LeaderId = hero.StringId; trip.LeaderName = hero.Name.ToString(); }
 else
 {
     MobileParty mine=MobileParty.MainParty;
     // The same validation and capacity test as the caravan handoff, run against the player's own
     // party.
     if (trip.Cargo.Any(s => (object)Item(s.ItemId) == null)) { Alert("货物记录无效", "订单中包含当前版本不存在的物品，已停止交接以保护存档。", null, "关闭"); return; }
     if (mine.InventoryCapacity - CargoWeight(mine) < trip.Cargo.Sum(s => Item(s.ItemId).Weight * s.Quantity)) { Alert("运力不足","玩家队伍装不下订单货物。",null,"关闭"); return; }
     // The trip's cash leaves the caravan's gold and PrivateCash is cleared, since the player now
     // carries the order.
     ReconcileCargo(trip,party); ReconcileCash(trip,party); party.PartyTradeGold -= trip.Cash; trip.PrivateCash=0;
     foreach(var load in trip.Cargo){party.ItemRoster.AddToCounts(Item(load.ItemId),-load.Quantity);mine.ItemRoster.AddToCounts(Item(load.ItemId),load.Quantity);}
     // These calls clear the caravan's no-new-decisions and quest-use flags.
     party.Ai.SetDoNotMakeNewDecisions(false); party.SetPartyUsedByQuest(false);
     // The caravan is removed from the depot's registered list, and the order becomes a player
     // quest.
     State.FindDepot(trip.DepotId).Caravans.Remove(party.StringId); trip.PlayerLed=true; trip.PartyId=mine.StringId; trip.LeaderId=Hero.MainHero.StringId; trip.LeaderName=Hero.MainHero.Name.ToString(); CreateQuest(trip);
 }
 // Both branches share this record and then reopen the trip screen.
 Record(State.FindDepot(trip.DepotId),trip,at,null,"首领交接",0,0,0,0,0,"同城交接"); OpenTrip(trip); });
        }
        private void ShowRouteMap(Depot depot, Shipment trip)
        {
            RouteMapScreen.Open(this, depot, trip);
        }
        internal MountedCaravan FleetProfile(MobileParty party)
        {
            // Searches every depot's fleet. It returns null for a null party or the main party.
            return party == null || party == MobileParty.MainParty ? null : State.Depots.SelectMany(d => d.Fleet).FirstOrDefault(f => f.PartyId == party.StringId);
        }

        private MountedCaravan FleetProfile(Depot d, MobileParty p, bool create)
        {
            var f = d.Fleet.FirstOrDefault(x => x.PartyId == p.StringId);
            // With create set, a missing profile is made and added to this depot's fleet.
            if (f == null && create) { f = new MountedCaravan { PartyId = p.StringId }; d.Fleet.Add(f); }
            return f;
        }
        internal void SetFleetHold(Depot d, MobileParty p, bool hold)
        {
            // Any failed condition throws instead of returning a reason.
            if (!SessionReady || _faulted || !CanManage(d) || Settlement.CurrentSettlement != Place(d.TownId) || p == null || !p.IsActive || !d.Caravans.Contains(p.StringId)) throw new InvalidOperationException("需本城经营权，并亲自到城管理登记商队。");
            var f = FleetProfile(d, p, true); f.Hold = hold; f.Status = hold ? "返城结算后留城整备" : "已恢复自动经营";
            // The party is stopped in place only when it has no active order and is in the town;
            // otherwise only the flag is stored.
            if (hold && State.FindParty(p.StringId) == null && p.CurrentSettlement == Place(d.TownId)) p.SetMoveModeHold();
        }

        /// <summary>
        /// Walks the home culture's upgrade tree breadth-first from its basic troop, following only
        /// targets of tier 4 or below, and takes the first mounted non-hero of tier 3–4. If none is
        /// found, it scans every character of that culture for a mounted tier 3–4 soldier.
        /// </summary>
        private CharacterObject MountedTrainingTroop(Settlement home)
        {
            if (home == null || home.Culture == null) return null;
            var queue = new Queue<CharacterObject>(); var seen = new HashSet<CharacterObject>();
            if (home.Culture.BasicTroop != null) queue.Enqueue(home.Culture.BasicTroop);
            while (queue.Count > 0)
            {
                var t = queue.Dequeue();
                // This set stops any troop from being visited twice when upgrade paths merge.
                if (!seen.Add(t)) continue;
                if (!t.IsHero && t.IsMounted && t.Tier >= 3 && t.Tier <= 4) return t;
                foreach (var next in t.UpgradeTargets ?? new CharacterObject[0]) if (next != null && next.Tier <= 4) queue.Enqueue(next);
            }
            return CharacterObject.All.FirstOrDefault(t => !t.IsHero && t.Culture == home.Culture && t.IsMounted && t.Tier >= 3 && t.Tier <= 4 && t.Occupation == Occupation.Soldier);
        }
        /// <summary>
        /// Checks run in order and return the first failing message; null means the upgrade may
        /// proceed.
        /// </summary>
        internal string MountedUpgradeReason(Depot d, MobileParty p)
        {
            var home=Place(d.TownId); var f=FleetProfile(p);
            if (!SessionReady || _faulted || !Config.Enabled || !d.Enabled) return "模组或商栈未运行。";
            if (!CanManage(d) || Settlement.CurrentSettlement != home) return "需本城经营权，并亲自到城。";
            if (p == null || p == MobileParty.MainParty || !p.IsActive || !d.Caravans.Contains(p.StringId)) return "仅可整编本城登记商队。";
            if (f != null && f.Upgraded) return "已完成骑乘升级，无需再次付款。";
            if (p.CurrentSettlement != home || p.IsCurrentlyAtSea || p.Party.MapEvent != null || home.IsUnderSiege) return "商队须在本城空闲，且未交战或被围城。";
            if (State.FindParty(p.StringId) != null || State.Logistics.Any(t => !t.Closed && t.PartyId == p.StringId)) return "请先完成订单与押金结算；可设置返城后整备。";
            if (State.Shipments.Any(t => t.PartyId == p.StringId && t.Charter != null && !t.Charter.Settled)) return "受托押金尚未实际结清，账户有空间后会自动重试。";
            // Only current members are converted, and the party must hold between 1 and 60 of
            // them.
            if (p.MemberRoster.TotalManCount < 1 || p.MemberRoster.TotalManCount > 60) return "现有编制须为1至60人，不会免费补满。";
            if (p.MemberRoster.GetTroopRoster().Any(r => r.Number > 0 && r.Character.IsHero && !r.Character.IsMounted)) return "首领尚未骑乘，请先为该首领装备坐骑。";
            if (MountedTrainingTroop(home) == null) return "本城文化没有可用的中阶骑乘兵种。";
            if (d.Cash < MountedRules.UpgradeCost) return "商栈运营金不足20,000第纳尔。";
            // The town's gold is an int, so the fee is refused if adding it would exceed
            // int.MaxValue.
            if (home.Town.Gold + (long)MountedRules.UpgradeCost > int.MaxValue) return "城镇无法收取整编费用，请稍后重试。";
            return null;
        }
        internal void UpgradeMountedCaravan(Depot d, MobileParty p)
        {
            // Every check runs again here, so this action cannot skip the validation shown in the
            // menu.
            var reason=MountedUpgradeReason(d,p); if(reason!=null) throw new InvalidOperationException(reason);
            var home=Place(d.TownId); var troop=MountedTrainingTroop(home);
            // The returned count is recorded as the ledger quantity.
            var converted=ApplyMountedTraining(p.MemberRoster,troop);
            // The cost leaves the depot's funds and is paid into the town's gold.
            CityModel.Spend(ref d.Cash,ref d.PlayerFunds,MountedRules.UpgradeCost); home.Town.ChangeGold(MountedRules.UpgradeCost);
            // The target size is set to the current headcount, and the caravan is held in town.
            var f=FleetProfile(d,p,true); f.Upgraded=true; f.Target=p.MemberRoster.TotalManCount; f.Hold=true; f.Status="升级完成；现有"+f.Target+"人，已留城整备";
            Record(d,null,home,null,"骑乘整编",converted,0,MountedRules.UpgradeCost,MountedRules.UpgradeCost,-MountedRules.UpgradeCost,"现役护卫等量骑乘训练为"+troop.Name+"；保留人数、伤员和经验；不使用任务坐骑；目标编制"+f.Target);
            p.SetMoveModeHold(); p.Party.SetVisualAsDirty();
            Log.Write("MOUNTED UPGRADE party="+p.StringId+" target="+f.Target+" troop="+troop.StringId);
        }
    }
}
