/*
 * Adds a supplementary daily consumption budget to towns and records how much of each good the
 * town actually used. BeginConsumption snapshots market stock and adds supplement value to the
 * category demand, returning an observation. EndConsumption measures stock drops against that
 * snapshot, so it must follow BeginConsumption for the same town. The resulting per-town samples
 * feed the prosperity bonus, the rows from ConsumptionRows and the refill needs.
 * ConsumptionCompatibility chooses between supplementing and observing only, based on config, the
 * active models and other Harmony owners.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using System;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.ComponentInterfaces;

namespace CityTradeNetwork
{
 public sealed partial class TradeBehavior : CampaignBehaviorBase
 {
  /// <summary>
  /// Returns null for non-towns, a null demand or a town already handled today (LastDay &gt;= day),
  /// so each town gets at most one observation per day. The demand dictionary is changed in place.
  /// </summary>
  internal ConsumptionObservation BeginConsumption(Town town, Dictionary<ItemCategory,float> demand)
  {
   if(town==null||!town.Settlement.IsTown||demand==null)return null;
   // Whole days since the campaign start; for example, Hour 50 gives day 2.
   int day=(int)Math.Floor(Hour/24);
   var st=ConsumptionState(town.Settlement.StringId); if(st.LastDay>=day)return null;
   var o=new ConsumptionObservation{State=st,Day=day};var model=Campaign.Current.Models.SettlementEconomyModel;
   // Model type names are stored on the state so they can be inspected later.
   st.EconomyModel=model.GetType().FullName;st.FoodModel=Campaign.Current.Models.SettlementFoodModel.GetType().FullName;st.ProsperityModel=Campaign.Current.Models.SettlementProsperityModel.GetType().FullName;
   string mode=ConsumptionCompatibility();
   // Supplementing runs only when the mode begins with 兼容补充. Shortage means siege, empty food, or
   // falling food below 20; for example, stocks of 15 with FoodChange -1 count as shortage.
   bool supplement=mode.StartsWith("兼容补充");bool shortage=town.Settlement.IsUnderSiege||town.FoodStocks<=0f||(town.FoodChange<0f&&town.FoodStocks<20f);double all=0;
   // The total sums only finite, positive category budgets and skips animal and BonusToProduction
   // categories.
   foreach(var d in demand)if(d.Key!=null&&!d.Key.IsAnimal&&d.Key.Properties!=ItemCategory.Property.BonusToProduction){double budget=model.CalculateDailySettlementBudgetForItemCategory(town,d.Value,d.Key);if(CityConsumptionRules.Finite(budget)&&budget>0)all+=budget;}
   // householdFood is prosperity over the eat rate clamped to 20..160; for example, 4000
   // prosperity with a rate of 40 gives 100. The garrison rate is clamped to 10..80. Grain price
   // falls back to 10 and is at least 1. Both daily budgets stay 0 unless supplementing without
   // shortage, and they ramp from the first supplement hour, or from now if none is set.
   var food=Campaign.Current.Models.SettlementFoodModel;double householdFood=town.Prosperity/Math.Max(20,Math.Min(160,food.NumberOfProsperityToEatOneFood));double garrisonFood=town.GarrisonParty==null?0:town.GarrisonParty.MemberRoster.TotalManCount/(double)Math.Max(10,Math.Min(80,food.NumberOfMenOnGarrisonToEatOneFood));ItemObject grain=Item("grain");double grainPrice=grain==null?10:Math.Max(1,grain.Value);double start=State.ConsumptionStartedHour<0?Hour:State.ConsumptionStartedHour;double budgetToday=supplement&&!shortage?CityConsumptionRules.Budget(Config.CityConsumptionStrength,all,householdFood,garrisonFood,grainPrice,CityConsumptionRules.Ramp(start,Hour)):0;double demandToday=supplement&&!shortage&&Config.ProsperityDemandPercent>0?CityConsumptionRules.DemandBudget(Config.CityConsumptionStrength,all,householdFood,garrisonFood,grainPrice,CityConsumptionRules.Ramp(start,Hour)):0;
   var rows=new List<ConsumptionItem>();
   foreach(string id in SafeConsumptionIds())
   {
    // Only non-food-excluded trade goods whose category appears in demand are kept; armour,
    // horses, weapons and animals are dropped.
    var item=Item(id);if(!IsTradeItem(item)||item.ItemCategory==null||item.IsAnimal||item.HasArmorComponent||item.HasHorseComponent||item.HasWeaponComponent||!item.IsTradeGood||!demand.ContainsKey(item.ItemCategory))continue;
    // The base target is the game's own category budget; negative or non-finite values drop the
    // item.
    double t=model.CalculateDailySettlementBudgetForItemCategory(town,demand[item.ItemCategory],item.ItemCategory);if(!CityConsumptionRules.Finite(t)||t<0)continue;
    rows.Add(new ConsumptionItem{Item=item,Before=town.Settlement.ItemRoster.GetItemNumber(item),Price=Math.Max(1,town.GetItemPrice(item,null,false)),Target=t});
   }
   // Only the cheapest item of each category is kept, so any supplement for a category goes to one
   // item.
   var representatives=rows.GroupBy(c=>c.Item.ItemCategory).Select(g=>g.OrderBy(c=>c.Item.Value).First()).ToList();var priceGroups=new Dictionary<ItemCategory,float>();
   // The base share splits the group's budget evenly over the non-food representatives in that
   // group. Food gets nothing, and groups 2 and above get nothing during shortage. When
   // demandToday is positive, the share can rise to the smaller of the depot's daily product value
   // above target and the demand share. No supplement applies if the market holds another item of
   // the category or a modified copy.
   foreach(var entry in representatives){int group=ConsumptionGroup(entry.Item.StringId);int count=representatives.Count(c=>ConsumptionGroup(c.Item.StringId)==group&&!c.Item.IsFood);double addition=count==0||entry.Item.IsFood||(shortage&&group>=2)?0:budgetToday*CityConsumptionRules.Share(group,householdFood,garrisonFood)/count;if(count>0&&!entry.Item.IsFood&&demandToday>0){double perItem=CityConsumptionRules.Share(group,householdFood,garrisonFood)/count;var found=State.Depots.FirstOrDefault(d=>d.TownId==town.Settlement.StringId);double daily=found==null?0:ProductDaily(found,entry.Item)*entry.Price;addition=Math.Max(addition,Math.Min(Math.Max(0,daily-entry.Target),demandToday*perItem));}bool add=!town.Settlement.ItemRoster.Any(e=>e.EquipmentElement.Item!=null&&e.EquipmentElement.Item.ItemCategory==entry.Item.ItemCategory&&(e.EquipmentElement.Item!=entry.Item||e.EquipmentElement.ItemModifier!=null));
    // The reserve is the largest of MarketReserve, the depot reserve and any 工坊原料 need target. The
    // supplement is capped at the stock value above reserve minus the target; for example, 30
    // units, reserve 10, price 20 and target 100 give a cap of 300. The price index is damped by
    // the power 0.3 with a floor of 0.0001.
    int reserve=Config.MarketReserve;var depot=State.Depots.FirstOrDefault(d=>d.TownId==town.Settlement.StringId);if(depot!=null){reserve=Math.Max(reserve,depot.Reserve);var workshopNeed=depot.Needs.FirstOrDefault(n=>n.ItemId==entry.Item.StringId&&n.Purpose=="工坊原料");if(workshopNeed!=null)reserve=Math.Max(reserve,workshopNeed.Target);}addition=add?Math.Min(addition,Math.Max(0,(double)(entry.Before-reserve)*entry.Price-entry.Target)):0;double priceIndexFactor=Math.Pow(Math.Max(0.0001,town.GetItemCategoryPriceIndex(entry.Item.ItemCategory)),0.3);if(!CityConsumptionRules.Finite(addition)||!CityConsumptionRules.Finite(priceIndexFactor))addition=0;
    // Demand receives the extra divided by the price-index factor, and only when the extra is
    // positive.
    entry.Extra=Math.Max(0,addition);entry.Target+=entry.Extra;if(entry.Extra>0)priceGroups[entry.Item.ItemCategory]=(float)(entry.Extra/priceIndexFactor);o.Items.Add(entry);
   }
   // The first supplementing day stamps ConsumptionStartedHour, which the ramp and the sample
   // windows later count from.
   foreach(var g in priceGroups)demand[g.Key]=demand[g.Key]+g.Value;if(supplement&&!shortage&&State.ConsumptionStartedHour<0)State.ConsumptionStartedHour=Hour;
   // Setting LastDay here blocks a second call on the same day. The prosperity bonus is cleared
   // until ConsumptionProsperity recomputes it.
   st.Mode=mode;st.LastDay=day;st.Budget=o.Items.Sum(i=>i.Extra);st.ProsperityBonus=0;return o;
  }
  internal void EndConsumption(Town town,ConsumptionObservation observation)
  {
   // Samples are trimmed to a seven-day window (Day >= observed day - 6).
   var state=observation.State;state.Samples.RemoveAll(s=>s.Day<observation.Day-6);
   // Quantity is the stock drop, clamped at 0 so that stock gained during consumption never counts
   // as negative use.
   foreach(var entry in observation.Items){int quantity=Math.Max(0,entry.Before-town.Settlement.ItemRoster.GetItemNumber(entry.Item));state.Samples.Add(new CityConsumptionSample{Day=observation.Day,ItemId=entry.Item.StringId,Group=CityConsumptionRules.Groups[ConsumptionGroup(entry.Item.StringId)],Food=entry.Item.IsFood,Quantity=quantity,TargetValue=entry.Target,SupplementBudget=entry.Extra,ConsumedValue=quantity*(double)entry.Price,UnitPrice=entry.Price});}
   // Each call adds one observed day to the current quarter's totals. Only quarters from Quarter -
   // 7 onward are kept, which is eight at most.
   if(state.Quarters==null)state.Quarters=new List<CityConsumptionQuarter>();var quarter=state.Quarters.FirstOrDefault(q=>q.Quarter==Quarter);if(quarter==null){quarter=new CityConsumptionQuarter{Quarter=Quarter};state.Quarters.Add(quarter);}quarter.ObservedDays++;quarter.Quantity+=state.Samples.Where(s=>s.Day==observation.Day).Sum(s=>s.Quantity);quarter.ConsumedValue+=state.Samples.Where(s=>s.Day==observation.Day).Sum(s=>s.ConsumedValue);quarter.SupplementBudget+=observation.Items.Sum(i=>i.Extra);state.Quarters.RemoveAll(q=>q.Quarter<Quarter-7);
   Log.Write("CONSUMPTION town="+town.Settlement.StringId+" day="+observation.Day+" units="+observation.Items.Sum(e=>Math.Max(0,e.Before-town.Settlement.ItemRoster.GetItemNumber(e.Item)))+" extraBudget="+state.Budget.ToString("0.##")+" mode="+state.Mode);
  }
  internal float ConsumptionProsperity(Town town)
  {
   // The bonus is reset before any early return so a stale value is never reported.
   var state=State.CityConsumption.FirstOrDefault(s=>s.TownId==town.Settlement.StringId);if(state==null)return 0;state.ProsperityBonus=0;
   // Zero unless every switch is on, the default prosperity model is active and the mode is not an
   // observation (观察) mode.
   if(!Config.Enabled||!Config.CityConsumptionEnabled||!Config.CityConsumptionProsperity||Config.CityConsumptionStrength==0||Campaign.Current.Models.SettlementProsperityModel.GetType()!=typeof(DefaultSettlementProsperityModel)||ConsumptionCompatibility().StartsWith("观察"))return 0;
   // Also zero when other owners patch the prosperity methods, during shortage, or when the last
   // observation is more than one day old.
   if(OtherConsumptionPatch(AccessTools.Method(typeof(DefaultSettlementProsperityModel),"CalculateProsperityChange"))||OtherConsumptionPatch(AccessTools.Method(typeof(DefaultSettlementProsperityModel),"CalculateProsperityChangeInternal")))return 0;if(town.Settlement.IsUnderSiege||town.FoodStocks<=0||(town.FoodChange<0&&town.FoodStocks<20)||(int)Math.Floor(Hour/24)-state.LastDay>1)return 0;
   // Each unit sold from a BonusToProsperity category adds 0.1.
   double export=town.SoldItems.Where(s=>s.Category!=null&&s.Category.Properties==ItemCategory.Property.BonusToProsperity).Sum(s=>s.Number)*0.1;
   state.ProsperityBonus=CityConsumptionRules.Prosperity(CityConsumptionRules.Fulfilment(state,state.LastDay),export);return (float)state.ProsperityBonus;
  }
  public List<CityConsumptionRow> ConsumptionRows(Depot depot)
  {
   // An unknown town yields no rows; an unobserved town yields only product rows.
   var result=new List<CityConsumptionRow>();var state=State.CityConsumption.FirstOrDefault(s=>s.TownId==depot.TownId);var town=Place(depot.TownId);if(town==null)return result;if(state==null)
   {AddUnobservedProductRows(depot,result);return result;}
   // Samples, like the observed days, count from the start of consumption.
   int day=(int)Math.Floor(Hour/24),start=(int)Math.Floor(Math.Max(0,State.ConsumptionStartedHour)/24);var samples=state.Samples.Where(s=>s.Day>=day-6&&s.Day<=day&&s.Day>=start).ToList();
   // The divisor is clamped to 1..7; for example, consumption started on day 10 and today is day
   // 12 gives 3.
   int observedDays=Math.Max(1,Math.Min(7,day-start+1));
   // Expected units are the summed target values divided by unit price (or item value) over the
   // days. Non-food goods are raised to at least the depot's daily product. Available counts the
   // market plus depot stock.
   foreach(var g in samples.GroupBy(s=>s.ItemId)){var item=Item(g.Key);if(!IsTradeItem(item))continue;double expected=g.Sum(s=>s.TargetValue/Math.Max(1,s.UnitPrice>0?s.UnitPrice:item.Value))/observedDays;int group=ConsumptionGroup(g.Key);if(!item.IsFood)expected=Math.Max(expected,ProductDaily(depot,item));result.Add(new CityConsumptionRow{ItemId=g.Key,Group=g.First().Group,Mode=state.Mode,ExpectedDaily=expected,ObservedDaily=(double)g.Sum(s=>s.Quantity)/observedDays,SupplementBudget=g.Sum(s=>s.SupplementBudget)/observedDays,Target=CityConsumptionRules.RefillTarget(expected,ConsumptionGroup(g.Key)),InTransit=CityIncomingUnits(depot,g.Key),Available=town.ItemRoster.GetItemNumber(item)+Inventory.Count(depot.Stock,g.Key)});}
   AddUnobservedProductRows(depot,result);return result;
  }
  void AddConsumptionNeeds(Depot depot,Dictionary<string,Need> needs)
  {
   if(!Config.Enabled||!Config.CityConsumptionEnabled)return;
   // Every non-food trade good gets a base refill target from the depot's daily product. An
   // existing need keeps the larger target, and a new need is added only when its target is
   // positive.
   var town=Place(depot.TownId);if(town!=null&&town.Town!=null)foreach(string id in SafeConsumptionIds()){var item=Item(id);if(!IsTradeItem(item)||item.IsFood||!item.IsTradeGood)continue;int group=ConsumptionGroup(id);int target=CityConsumptionRules.RefillTarget(ProductDaily(depot,item),group);Need existing;if(needs.TryGetValue(id,out existing))existing.Target=Math.Max(existing.Target,target);else if(target>0)needs[id]=new Need{ItemId=id,Target=target,Purpose="生活消费补货"};}
   // The same window and day count as ConsumptionRows keep the targets consistent with the rows
   // shown.
   var state=State.CityConsumption.FirstOrDefault(s=>s.TownId==depot.TownId);if(state==null)return;int day=(int)Math.Floor(Hour/24),start=(int)Math.Floor(Math.Max(0,State.ConsumptionStartedHour)/24);int observedDays=Math.Max(1,Math.Min(7,day-start+1));
   var samples=state.Samples.Where(s=>s.Day>=day-6&&s.Day<=day&&s.Day>=start);
   // Only goods that were actually consumed in the window, since consumption started, raise
   // refill targets.
   foreach(var g in samples.GroupBy(s=>s.ItemId)){var item=Item(g.Key);if(!IsTradeItem(item)||item.IsFood||g.Sum(s=>s.Quantity)<=0)continue;double expected=g.Sum(s=>s.TargetValue/Math.Max(1,s.UnitPrice>0?s.UnitPrice:item.Value))/observedDays;int target=CityConsumptionRules.RefillTarget(Math.Max(expected,ProductDaily(depot,item)),ConsumptionGroup(item.StringId));Need existing;if(needs.TryGetValue(item.StringId,out existing))existing.Target=Math.Max(existing.Target,target);else if(target>0)needs[item.StringId]=new Need{ItemId=item.StringId,Target=target,Purpose="生活消费补货"};}
  }
  /// <summary>
  /// True only when a patch owner other than CityTradeNetwork.v1 is present; a null method counts
  /// as unpatched.
  /// </summary>
  static bool OtherConsumptionPatch(MethodBase method){var info=method==null?null:Harmony.GetPatchInfo(method);return info!=null&&info.Owners.Any(owner=>owner!="CityTradeNetwork.v1");}
   /// <summary>
   /// Creates and appends a state for a town seen for the first time, so later lookups find it.
   /// </summary>
   CityConsumptionState ConsumptionState(string town){var state=State.CityConsumption.FirstOrDefault(s=>s.TownId==town);if(state==null){state=new CityConsumptionState{TownId=town};State.CityConsumption.Add(state);}return state;}
   /// <summary>
   /// A fault, disabled settings or zero strength force observation mode.
   /// </summary>
   string ConsumptionCompatibility(){if(_faulted||!Config.Enabled||!Config.CityConsumptionEnabled||Config.CityConsumptionStrength==0)return "观察：补充消费已关闭或系统暂停";
    // Non-default economy or food models also force observation mode.
    if(Campaign.Current.Models.SettlementEconomyModel.GetType()!=typeof(DefaultSettlementEconomyModel)||Campaign.Current.Models.SettlementFoodModel.GetType()!=typeof(DefaultSettlementFoodModel))return "观察：当前经济或粮食模型尚未适配";
    // Methods that cannot be resolved come back null and are skipped by the check below.
    var methods=new[]{ConsumptionMethod,AccessTools.Method(typeof(ItemConsumptionBehavior),"MakeConsumptionInTown"),AccessTools.Method(typeof(ItemConsumptionBehavior),"DailyTickTown"),AccessTools.Method(typeof(ItemConsumptionBehavior),"UpdateDemandShift"),AccessTools.Method(typeof(ItemConsumptionBehavior),"UpdateSupplyAndDemand"),AccessTools.Method(typeof(DefaultSettlementFoodModel),"CalculateTownFoodStocksChange"),AccessTools.Method(typeof(ItemConsumptionBehavior),"UpdateSellLog"),AccessTools.PropertyGetter(typeof(DefaultSettlementFoodModel),"NumberOfProsperityToEatOneFood"),AccessTools.PropertyGetter(typeof(DefaultSettlementFoodModel),"NumberOfMenOnGarrisonToEatOneFood"),AccessTools.Method(typeof(DefaultSettlementEconomyModel),"CalculateDailySettlementBudgetForItemCategory"),AccessTools.Method(typeof(DefaultSettlementEconomyModel),"GetDailyDemandForCategory")};
    // A foreign patch on any listed method switches to observation; otherwise the mode is 兼容补充.
    if(methods.Any(m=>m!=null&&OtherConsumptionPatch(m)))return "观察：其他 Mod 正在调整消费或预算";return "兼容补充：沿用原版一次消费结算";
   }
 }
}
