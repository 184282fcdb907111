/*
 * Builds the marker list for a sketch map of one depot's trade route. It resolves the route's
 * settlements, drops back-to-back repeats, pads their bounding box and projects it onto a fixed
 * canvas. It then adds markers in drawing order: nearby towns, dotted segments, numbered stops,
 * then eligible caravans. With no behavior or depot, or no resolvable sites, only Title and
 * Description are set and Points stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.ScreenSystem;

namespace CityTradeNetwork
{
    public sealed class RouteMapVM : ViewModel
    {
        [DataSourceProperty] public string Title { get; set; }
        [DataSourceProperty] public string Description { get; set; }
        [DataSourceProperty] public MBBindingList<MapNodeVM> Points { get; set; }

        public RouteMapVM(TradeBehavior behavior, Depot depot, Shipment trip)
        {
            Points = new MBBindingList<MapNodeVM>();
            if (behavior == null || depot == null)
            {
                Title = "城市商路地图";
                Description = "当前没有可显示的商路。";
                return;
            }
            Title = behavior.PlaceName(depot.TownId) + " · 商路地图";

            // The home town is placed at both ends so the drawn loop starts and ends there. An
            // active shipment's route takes priority over the depot's default route.
            List<string> ids = new List<string> { depot.TownId };
            ids.AddRange((trip == null ? depot.Route : trip.Route) ?? new List<string>());
            ids.Add(depot.TownId);
            List<Settlement> sites = ids.Select(behavior.Place).Where(s => s != null).ToList();
            List<Settlement> cleaned = new List<Settlement>();
            // Only consecutive repeats are dropped, compared by reference, so A,A,B,A becomes
            // A,B,A and a later return to a town is kept.
            foreach (Settlement s in sites) if (cleaned.Count == 0 || (object)cleaned[cleaned.Count-1] != (object)s) cleaned.Add(s);
            sites = cleaned;
            if (sites.Count == 0) { Description = "当前没有可显示的商路地点。"; return; }

            float minX=sites.Min(s=>s.GetPosition2D.X), maxX=sites.Max(s=>s.GetPosition2D.X), minY=sites.Min(s=>s.GetPosition2D.Y), maxY=sites.Max(s=>s.GetPosition2D.Y);
            // The 25-unit padding also keeps both spans positive when every site shares a
            // coordinate, for example a single site, so the projection never divides by zero.
            minX-=25f; maxX+=25f; minY-=25f; maxY+=25f;
            // Maps X onto 30..980 and Y onto 30..540, flipping Y so that larger map Y is drawn
            // higher. For example, minX lands at 30 and maxX at 980.
            Func<Vec2, Vec2> project = p => new Vec2(30f + (p.X-minX)/(maxX-minX)*950f, 30f + (maxY-p.Y)/(maxY-minY)*510f);

            foreach (Settlement city in Settlement.All.Where(s => s.IsTown && s.GetPosition2D.X >= minX && s.GetPosition2D.X <= maxX && s.GetPosition2D.Y >= minY && s.GetPosition2D.Y <= maxY))
            {
                Points.Add(new MapNodeVM(project(city.GetPosition2D), city.Name.ToString(), "#9a9a9aff", 5f, () => behavior.Notice(city.Name.ToString())));
            }
            for (int i = 1; i < sites.Count; i++)
            {
                Vec2 a = project(sites[i-1].GetPosition2D), b = project(sites[i].GetPosition2D);
                // Places about one dot per 10 canvas units, clamped to 1..200. A 95-unit segment
                // gives 9 steps, which is 10 dots counting both ends.
                int steps = Math.Min(200, Math.Max(1, (int)((b-a).Length / 10f)));
                for (int step = 0; step <= steps; step++) Points.Add(new MapNodeVM(a + (b-a)*(step/(float)steps), "", "#d4a94dff", 3f, null));
            }
            // The last site is the returning home town, so it is skipped to avoid a second start
            // marker. Math.Max still draws the start marker when only one site remains.
            for (int i = 0; i < Math.Max(1, sites.Count - 1); i++)
            {
                Settlement location = sites[i];
                Points.Add(new MapNodeVM(project(location.GetPosition2D), (i==0?"起终点 ":i+". ") + location.Name, i==0?"#72d890ff":"#f1ce70ff", 12f, () => { Campaign.Current.VisualTrackerManager.RegisterObject(location); behavior.Notice("地图已标记 " + location.Name); }));
            }
            foreach (Shipment running in behavior.State.Shipments.Where(s => !s.Closed && s.DepotId == depot.Id))
            {
                MobileParty party = behavior.Party(running);
                // Caravans not owned by the player are shown only while their party is visible.
                if (party == null || !(running.PlayerOwned || party.IsVisible)) continue;
                Points.Add(new MapNodeVM(project(party.GetPosition2D), "商队 · " + running.LeaderName, "#6dc7ffff", 10f, () => behavior.Notice(running.Status)));
            }
            // The text uses the raw ids, so consecutive duplicates removed from the drawing still
            // appear in the listed path.
            Description = string.Join(" → ", ids.Select(behavior.PlaceName).ToArray()) + "\n绿：出发城镇  金：停靠点与登记路线  蓝：可见或自有商队  灰：周边城市\n依据游戏地图坐标绘制的商路示意图；线段不表示实际道路。点击地点可添加原版地图标记。";
        }

        public void ExecuteClose() { ScreenManager.PopScreen(); }
    }
}
