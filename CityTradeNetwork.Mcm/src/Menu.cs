/*
 * Builds and registers the in-game settings menu from a catalog of options, grouped and ordered as
 * the catalog lists them. Every control reads and writes one shared draft settings object through
 * proxy getters and setters. When the menu reports a save, the draft is handed to the
 * configuration store; a successful save shows a confirmation, and a rejected one reloads the
 * draft from the store and shows the error. The store's change event keeps the draft in step with
 * the store's current value until Unregister detaches it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MCM.Abstractions.FluentBuilder;
using MCM.Abstractions.FluentBuilder.Models;
using MCM.Common;
using TaleWorlds.Library;

namespace CityTradeNetwork.Mcm
{
    public static class Menu
    {
        /// <summary>
        /// Non-null once Register has built the menu; Register returns early while it is set, and
        /// Unregister clears it.
        /// </summary>
        static MCM.Abstractions.Base.Global.FluentGlobalSettings _menu;
        /// <summary>
        /// Target of every control's proxy; because the proxies read this field on each access,
        /// replacing it switches all controls to the new object.
        /// </summary>
        static Settings _draft;

        public static void Register()
        {
            // Calling Register twice does nothing the second time.
            if (_menu != null) return;
            _draft = ModConfiguration.Store.Current;
            ISettingsBuilder builder = BaseSettingsBuilder.Create("CityTradeNetwork.Management.v1", "城市商路与工坊贸易");
            if (builder == null) throw new InvalidOperationException("MCM settings builder unavailable");
            builder.SetFolderName("CityTradeNetwork").SetFormat("json2").SetUIVersion(2).WithoutDefaultPreset();
            builder.SetOnPropertyChanged(OnMenuChanged);
            int groupOrder = 0;
            foreach (var grouping in SettingsCatalog.Options.GroupBy(o => o.Group))
            {
                var options = grouping.ToArray();
                // Copied into a local so the group callback keeps this group's number, not the
                // shared counter.
                int localGroup = groupOrder++;
                builder.CreateGroup(grouping.Key, g =>
                {
                    g.SetGroupOrder(localGroup);
                    for (int index = 0; index < options.Length; index++)
                    {
                        var option = options[index];
                        int localOrder = index;
                        // Toggles treat any nonzero value as on and write back 1 or 0. The escort
                        // tolerance control works in tenths: a stored 50 shows as 5, and choosing
                        // 7 writes 70.
                        if (option.Toggle)
                            g.AddBool(option.Id, option.Name,
                                new ProxyRef<bool>(() => option.Read(_draft) != 0, value => option.Write(_draft, value ? 1 : 0)),
                                settings => settings.SetOrder(localOrder).SetRequireRestart(false).SetHintText(option.Hint));
                        else if (option.Id == "NationalEscortTolerancePercent")
                            g.AddInteger(option.Id, "战损档位（3=30%…8=80%）", 3, 8,
                                new ProxyRef<int>(() => option.Read(_draft) / 10, value => option.Write(_draft, value * 10)),
                                settings => settings.SetOrder(localOrder).SetRequireRestart(false).SetHintText(option.Hint));
                        else if (option.Id == "ProsperityDemandPercent")
                            g.AddInteger(option.Id, "城市每日需求档位（%）", 0, 30,
                                new ProxyRef<int>(() => (int)_draft.ProsperityDemandPercent, value => option.Write(_draft, value * 100)),
                                settings => settings.SetOrder(localOrder).SetRequireRestart(false).SetHintText("0、1、3、5、10、15、20、30%；全城成品共享参考总量。保存后新需求与新订单生效。"));
                        else
                            g.AddInteger(option.Id, option.Name + (option.Unit == "%" ? "（%）" : ""), option.Min, option.Max,
                                new ProxyRef<int>(() => option.Read(_draft), value => option.Write(_draft, value)),
                                settings => settings.SetOrder(localOrder).SetRequireRestart(false).SetHintText(option.Hint));
                    }
                });
            }
            _menu = builder.BuildAsGlobal();
            _menu.Register();
            // Reads the store's current value again once building and registration are done.
            _draft = ModConfiguration.Store.Current;
            ModConfiguration.Store.Changed += RefreshDraft;
        }

        static void RefreshDraft()
        {
            _draft = ModConfiguration.Store.Current;
        }

        static void OnMenuChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only the save trigger writes anything; other property changes only update the draft.
            if (args.PropertyName != "SAVE_TRIGGERED") return;
            if (ModConfiguration.Store.TrySave(_draft, out string error))
                InformationManager.DisplayMessage(new InformationMessage("城市商路设置已保存。"));
            else
            {
                // A rejected draft is dropped in favour of the store's current value.
                RefreshDraft();
                Log.Write(error);
                InformationManager.DisplayMessage(new InformationMessage(error, Colors.Red));
            }
        }

        /// <summary>
        /// Detaches from the store's change event before releasing the menu, so Register can run
        /// again afterwards.
        /// </summary>
        public static void Unregister()
        {
            ModConfiguration.Store.Changed -= RefreshDraft;
            _menu?.Unregister();
            _menu = null;
        }
    }
}
