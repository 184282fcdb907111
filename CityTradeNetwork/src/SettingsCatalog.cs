/*
 * Each adjustable setting is described as a SettingOption that maps a Settings field, found by
 * reflection, to an integer slider value. SettingsCatalog lists all options, and SettingsStore
 * persists Settings as JSON. The store loads the bundled defaults, lets the user file replace
 * them, and normalizes the result. TrySave writes a temporary file, swaps it in, then raises
 * Changed. ModConfiguration creates the single store on first access and sets PendingApply after
 * each successful save.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace CityTradeNetwork
{
    public sealed class SettingOption
    {
        public string Id, Group, Name, Hint, Unit;
        public bool Toggle;
        public int Min, Max;
        private readonly FieldInfo _field;
        /// <summary>
        /// For non-bool fields, reading multiplies the stored value by _scale. Writing divides by
        /// it only when the field is not an int.
        /// </summary>
        private readonly int _scale;

        public SettingOption(string id, string group, string name, string hint, int min, int max, string unit, int scale)
        {
            Id = id; Group = group; Name = name; Hint = hint; Min = min; Max = max; Unit = unit; _scale = scale;
            // The id must exactly match a public field of Settings, or the constructor throws.
            // Because Options is a static array, that surfaces as a type initialization failure of
            // SettingsCatalog.
            _field = typeof(Settings).GetField(id);
            if (_field == null) throw new ArgumentException(id);
            Toggle = _field.FieldType == typeof(bool);
        }

        public int Read(Settings settings)
        {
            if (!Toggle) return (int)Math.Round(Convert.ToDouble(_field.GetValue(settings)) * _scale);
            return (bool)_field.GetValue(settings) ? 1 : 0;
        }

        public void Write(Settings settings, int value)
        {
            // The value is clamped to Min..Max before the escort tolerance receives its extra
            // NationalEscortRules normalization.
            value = Math.Max(Min, Math.Min(Max, value));
            if (Id == "NationalEscortTolerancePercent") value = NationalEscortRules.NormalizeTolerance(value);
            // Toggles store any nonzero value as true. Int fields take the clamped value directly,
            // and other numeric fields get value/_scale, so 35 with scale 100 stores 0.35.
            if (Toggle) _field.SetValue(settings, value != 0);
            else if (_field.FieldType == typeof(int)) _field.SetValue(settings, value);
            else _field.SetValue(settings, value / (double)_scale);
        }

        public string Display(Settings settings)
        {
            // A "%" unit shows the slider number itself (35%), while other units show the value
            // divided back by _scale. Toggles show an on or off word.
            if (!Toggle) return (Unit == "%" ? Read(settings) : Read(settings) / (double)_scale).ToString("0.##") + Unit;
            return Read(settings) == 0 ? "关闭" : "开启";
        }
    }

    public static class SettingsCatalog
    {
        /// <summary>
        /// Unit defaults to empty and scale to 1, so most options store exactly the slider value.
        /// </summary>
        private static SettingOption O(string id, string group, string name, string hint, int min, int max, string unit = "", int scale = 1)
        { return new SettingOption(id, group, name, hint, min, max, unit, scale); }

        /// <summary>
        /// Min and Max bound the slider integer, not the stored value. For example,
        /// MaxBuyValueRatio 50..500 with scale 100 stores 0.5..5 when its field is not an int.
        /// </summary>
        public static readonly SettingOption[] Options = new[]
        {
            O("Enabled","系统","启用城市贸易","关闭后停止收货、补贴与新发车；自动商队返城清算，玩家订单可手动交付。",0,1),
            O("AiEconomyEnabled","系统","其他城市自主贸易","关闭后公共商栈停止收货和自动发车，已有自动商队返城。玩家仍可承接已有城市订单。",0,1),
            O("CollectWorkshopOutput","系统","收取工坊新产出","控制所有商栈是否买入工坊新产出；已经装货的订单继续运行。",0,1),
            O("PlayerNotifications","系统","商队消息提示","控制返城、到站和货损提示；任务日志和错误提示继续显示。",0,1),
            O("NationalEscortTolerancePercent","国家护送","允许运输队战损","30%、40%、50%、60%、70%、80%；默认60%。仅新合同生效。超出后减少基础护送费，全灭仍无报酬。",30,80,"%",1),
            O("CityConsumptionEnabled","城市生活供给","补充生活消费","下一次每日消费生效；原版消费始终保留。遇到未适配模型或消费补丁时自动仅观察，不额外扣货。",0,1),
            O("CityConsumptionStrength","城市生活供给","补充消费档位","0观察、1轻量、2均衡、3加强。仅增加已适配非食物购买力，首次14日逐步生效；不追补缺货历史。",0,3),
            O("CityConsumptionProsperity","城市生活供给","生活供给繁荣补差","按7日实际满足率补差，最高+0.50/日；扣除原版同类市场奖励。围城、缺粮或未知繁荣模型时停止额外加成。",0,1),
            O("MaxAiCaravansPerCity","商队","每城自动商队上限","0–2 支；降低上限时，多出的自动商队返城，闲置队伍交还原版管理。",0,2," 支"),
            O("CargoUnits","商队","每单货物数量基准","10–250件乘以新商队贸易规模，最多1000件；仍受实际运力、库存限制；只影响新订单，在途保留原上限。",10,250," 件"),
            O("TradeVolumeMultiplier","商队","新商队贸易规模","货物基准和贸易周转金乘以此倍率，默认3倍；最多1000件，仍受真实库存、资金、运力及运营预留限制；在途订单不扩容。",1,5," 倍"),
            O("DispatchGold","商队","每单周转金基准","此金额乘以新商队贸易规模，从现有资金实际拨付；受托订单另加运营预算上限，现金不足不凭空补款。仅新订单生效。",100,20000," 第纳尔"),
            O("MaxStops","商队","自动规划城市数","3–8 座目的城市；沿途村庄另计。可通行城市不足3座时采用实际数量；手动及在途路线保留。",3,8," 城"),
            O("AutoRouteRadius","商队","自动商路经营半径","40–200地图路程，默认120；目的城距家乡、相邻路段均不超过此值，含返城总路程不超过3倍半径。附近不足3城时减少站点；手动及在途路线保留。",40,200," 路程"),
            O("WaitHours","商队","无成交时最长停留","1–72 小时，超过后前往下一站。",1,72," 小时"),
            O("ExportFraction","货物与价格","工坊产出收货比例","0–100%，只有商栈资金足够且本地库存达到保留量时才收货。",0,100,"%",100),
            O("MarketReserve","货物与价格","新商栈市场保留量","新建商栈的默认值；已建商栈可在经营规则中单独调整。",0,500," 件"),
            O("InputTarget","货物与价格","每份工坊原料目标","按生产配方用量计算，0–500 件；需求刷新后用于新订单。",0,500," 件"),
            O("FoodTarget","货物与价格","城市每种保供粮食目标","公共商栈对谷物和鱼的采购目标，0–1,000 件；新订单生效。",0,1000," 件"),
            O("ProsperityDemandPercent","货物与价格","繁荣度每日需求比例","全城工坊成品共享每日参考总量；新配置默认5%，最高30%。仅影响新需求和新订单。",0,3000,"%/日",100),
            O("MaxBuyValueRatio","货物与价格","采购最高价／基础价值","50–500%；超过商品基础价值的此比例时暂停采购。",50,500,"%",100),
            O("MinSellCostRatio","货物与价格","销售最低价／货物成本","10–300%；低于成本的此比例时暂不销售。",10,300,"%",100),
            O("CitySeed","城市预算与账本","城市投入与补资额度","0–10,000 第纳尔，从城镇金库实际转入；不会重复发放初始化资金。",0,10000," 第纳尔"),
            O("PrivateDepotPurchaseCost","私人商栈","私人商栈购置费","每城一次，1,000–1,000,000 第纳尔，支付给城镇；经营资金另行投入。调整仅影响之后的购买，旧存档已有商栈保留使用权。",1000,1000000," 第纳尔"),
            O("MinCityTreasury","城市预算与账本","城市金库最低保留额","0–1,000,000 第纳尔；城市出资后须保留此余额。",0,1000000," 第纳尔"),
            O("AiRecruitCost","城市预算与账本","城市商队招募费","1,000–50,000 第纳尔，从城镇支付给当地商人；仅新建城市商队生效。",1000,50000," 第纳尔"),
            O("AiOperatingGold","城市预算与账本","城市新商队运营金","1,000–20,000 第纳尔，从城镇拨给新商队；已有商队保留资金。",1000,20000," 第纳尔"),
            O("MaxLedgerEntries","城市预算与账本","账本保留笔数阈值","5,000–200,000 笔；超过时每日将最早完整季度导出 CSV，再移除已导出的明细。",5000,200000," 笔")
        };
    }

    public sealed class SettingsStore
    {
        private Settings _current;
        /// <summary>
        /// Callers receive the result of Copy() rather than the stored instance. Changes reach the
        /// store only through TrySave.
        /// </summary>
        public Settings Current { get { return _current.Copy(); } }
        public string UserPath { get; private set; }
        public string LastError { get; private set; }
        public event Action Changed;

        public SettingsStore(string defaultsPath, string userPath)
        {
            // Load order is new Settings(), then the defaults file, then the user file. Each
            // successful read replaces the whole object rather than merging fields. A failed read
            // keeps the previous result and records LastError without touching the file.
            UserPath = userPath; _current = new Settings();
            try { if (File.Exists(defaultsPath)) _current = Read(defaultsPath); } catch (Exception ex) { LastError = "默认设置读取失败：" + ex.Message; }
            try { if (File.Exists(userPath)) _current = Read(userPath); } catch (Exception ex) { LastError = "个人设置读取失败，已保留文件并采用默认值：" + ex.Message; }
            // Normalize runs again here to cover the plain new Settings() fallback when neither
            // file loads.
            _current.Normalize();
        }

        private static Settings Read(string path)
        {
            Settings value = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            // A file holding JSON null deserializes to null and is rejected here, so _current
            // never becomes null.
            if (value == null) throw new InvalidDataException("设置内容为空");
            value.Normalize(); return value;
        }

        public bool TrySave(Settings proposed, out string error)
        {
            string temp = null;
            try
            {
                if (proposed == null) throw new InvalidDataException("设置内容为空");
                // Normalization happens on a copy. _current is reassigned only after the file is
                // in place, so any failure before that leaves it unchanged.
                Settings candidate = proposed.Copy(); candidate.Normalize();
                Directory.CreateDirectory(Path.GetDirectoryName(UserPath));
                // A GUID-named temporary file beside the target avoids clashing with leftovers
                // from earlier failed saves and keeps the final move in the same directory.
                temp = UserPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(temp, JsonConvert.SerializeObject(candidate, Formatting.Indented), new System.Text.UTF8Encoding(false));
                if (File.Exists(UserPath))
                {
                    // File.Replace may fail or be unsupported on some file systems.
                    // The temp file was completely written first; backup both ends so a partially completed
                    // fallback Move can be recovered before the exception reaches the UI.
                    try { File.Replace(temp, UserPath, UserPath + ".bak"); }
                    catch (PlatformNotSupportedException) { ReplaceWithBackup(temp, UserPath, UserPath + ".bak"); }
                    catch (IOException) { ReplaceWithBackup(temp, UserPath, UserPath + ".bak"); }
                    catch (UnauthorizedAccessException) { ReplaceWithBackup(temp, UserPath, UserPath + ".bak"); }
                }
                else File.Move(temp, UserPath);
                _current = candidate;
            }
            catch (Exception ex)
            {
                error = LastError = "设置未保存，仍使用原值：" + ex.Message;
                // Cleanup errors are swallowed so the caller sees the original failure message.
                if (temp != null) { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                return false;
            }
            // Each Changed handler runs inside its own try block, so one throwing subscriber
            // cannot skip the others or turn a completed save into a failure.
            LastError = error = null; var h = Changed; if (h != null) foreach (Action a in h.GetInvocationList()) { try { a(); } catch (Exception) { } } return true;
        }

        /// <summary>
        /// Any previous backup is deleted, then the target is copied to the backup rather than
        /// moved. If deleting the target or moving the temporary file fails while the target is
        /// gone, the backup is copied back before the exception is rethrown to TrySave.
        /// </summary>
        private static void ReplaceWithBackup(string temp, string target, string backup)
        {
            if (File.Exists(backup)) File.Delete(backup);
            if (File.Exists(target)) File.Copy(target, backup, true);
            try { if (File.Exists(target)) File.Delete(target); File.Move(temp, target); }
            catch { if (!File.Exists(target) && File.Exists(backup)) File.Copy(backup, target, true); throw; }
        }
    }

    public static class ModConfiguration
    {
        private static SettingsStore _store;
        /// <summary>
        /// Defaults come from settings.json two directories above the assembly's folder. User
        /// settings live under the Personal special folder in the game's Configs path. The Changed
        /// subscription is attached once, when the store is first created.
        /// </summary>
        public static SettingsStore Store { get { if (_store == null) { string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ModConfiguration).Assembly.Location), "..", "..")); string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "Configs", "CityTradeNetwork", "settings.json"); _store = new SettingsStore(Path.Combine(root, "settings.json"), user); _store.Changed += () => PendingApply = true; } return _store; } }
        /// <summary>
        /// Set to true by the Changed handler after each successful save, and it stays true until
        /// other code resets it.
        /// </summary>
        public static bool PendingApply;
    }
}
