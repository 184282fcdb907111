// Stand-in for the game's API: objects, items, text, information and maths (TaleWorlds.Core, TaleWorlds.ObjectSystem, TaleWorlds.Localization, TaleWorlds.Library).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public string StringId { get; set; }
        public override string ToString() { return StringId; }
    }

    /// <summary>Every object of the world, found by type and id.</summary>
    public sealed class MBObjectManager
    {
        public static MBObjectManager Instance { get; set; } = new MBObjectManager();
        private readonly List<MBObjectBase> _objects = new List<MBObjectBase>();
        public T RegisterObject<T>(T obj) where T : MBObjectBase { _objects.Add(obj); return obj; }
        public void UnregisterObject(MBObjectBase obj) { _objects.Remove(obj); }
        public T GetObject<T>(string id) where T : MBObjectBase { return _objects.OfType<T>().FirstOrDefault(o => o.StringId == id); }
        public MBReadOnlyList<T> GetObjectTypeList<T>() where T : MBObjectBase { return new MBReadOnlyList<T>(_objects.OfType<T>()); }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string _value;
        public TextObject(string value = "") { _value = value ?? ""; }
        /// <summary>
        /// ToString gives back the stored text exactly as passed, whereas the game's TextObject
        /// resolves localization ids and fills variable placeholders; this stub does neither.
        /// </summary>
        public override string ToString() { return _value; }
    }
}

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float x, y;
        public Vec2(float x, float y) { this.x = x; this.y = y; }
        public float X { get { return x; } }
        public float Y { get { return y; } }
        public float Length { get { return (float)Math.Sqrt(x * x + y * y); } }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.x - b.x, a.y - b.y); }
        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.x + b.x, a.y + b.y); }
        public static Vec2 operator *(Vec2 a, float f) { return new Vec2(a.x * f, a.y * f); }
        public override string ToString() { return x.ToString("0.#") + "," + y.ToString("0.#"); }
    }

    public class MBReadOnlyList<T> : IReadOnlyList<T>
    {
        private readonly List<T> _items;
        public MBReadOnlyList(IEnumerable<T> items) { _items = items.ToList(); }
        public T this[int index] { get { return _items[index]; } }
        public int Count { get { return _items.Count; } }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct Color
    {
        public float Red, Green, Blue, Alpha;
        public Color(float red, float green, float blue, float alpha = 1f) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
    }

    public static class Colors
    {
        public static readonly Color White = new Color(1f, 1f, 1f);
        public static readonly Color Red = new Color(1f, 0f, 0f);
    }

    public sealed class InformationMessage
    {
        public string Information { get; }
        public Color Color { get; }
        public InformationMessage(string information) : this(information, Colors.White) { }
        public InformationMessage(string information, Color color) { Information = information; Color = color; }
    }

    public sealed class InquiryData
    {
        public string TitleText, Text, AffirmativeText, NegativeText;
        public bool IsAffirmativeOptionShown, IsNegativeOptionShown;
        public Action AffirmativeAction, NegativeAction;
        public InquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action affirmativeAction, Action negativeAction, string soundEventPath = "")
        { TitleText = titleText; Text = text; IsAffirmativeOptionShown = isAffirmativeOptionShown; IsNegativeOptionShown = isNegativeOptionShown; AffirmativeText = affirmativeText; NegativeText = negativeText; AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; }
    }

    public sealed class TextInquiryData
    {
        public string TitleText, Text, AffirmativeText, NegativeText, DefaultInputText;
        public bool IsAffirmativeOptionShown, IsNegativeOptionShown;
        public Action<string> AffirmativeAction;
        public Action NegativeAction;
        public Func<string, Tuple<bool, string>> TextCondition;
        public TextInquiryData(string titleText, string text, bool isAffirmativeOptionShown, bool isNegativeOptionShown, string affirmativeText, string negativeText, Action<string> affirmativeAction, Action negativeAction, bool shouldInputBeObfuscated = false, Func<string, Tuple<bool, string>> textCondition = null, string soundEventPath = "", string defaultInputText = "")
        { TitleText = titleText; Text = text; IsAffirmativeOptionShown = isAffirmativeOptionShown; IsNegativeOptionShown = isNegativeOptionShown; AffirmativeText = affirmativeText; NegativeText = negativeText; AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; TextCondition = textCondition; DefaultInputText = defaultInputText; }
    }

    /// <summary>Messages and open inquiries, kept so the host can show and answer them.</summary>
    public static class InformationManager
    {
        public static readonly List<string> Messages = new List<string>();
        /// <summary>Open inquiries, oldest first: InquiryData, TextInquiryData or MultiSelectionInquiryData.</summary>
        public static readonly List<object> Inquiries = new List<object>();
        /// <summary>
        /// Only the message text is kept, so the color is dropped, and nothing appears on screen as
        /// in the game; the host reads Messages instead.
        /// </summary>
        public static void DisplayMessage(InformationMessage message) { Messages.Add(message.Information); }
        /// <summary>
        /// The pause and prioritize flags are ignored: the inquiry is only appended to Inquiries,
        /// whereas the game opens it as a popup.
        /// </summary>
        public static void ShowInquiry(InquiryData data, bool pauseGameActiveState = false, bool prioritize = false) { Inquiries.Add(data); }
        public static void ShowTextInquiry(TextInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) { Inquiries.Add(data); }
        public static bool IsAnyInquiryActive() { return Inquiries.Count > 0; }
    }
}

namespace TaleWorlds.Core
{
    public enum BattleSideEnum { None = -1, Defender = 0, Attacker = 1 }
    public enum Occupation { NotAssigned, Soldier, Bandit, Lord, Merchant, Wanderer, Caravan }

    public sealed class ItemCategory : MBObjectBase
    {
        public enum Property { None, BonusToProsperity, BonusToFoodStores, BonusToProduction, BonusToLoyalty, BonusToSecurity, BonusToMilitia }
        public bool IsAnimal { get; set; }
        public bool IsTradeGood { get; set; }
        public Property Properties { get; set; }
        /// <summary>Units a town of 1,000 prosperity wants each day.</summary>
        public float BaseDemand { get; set; } = 1f;
    }

    public sealed class ItemModifier : MBObjectBase { }

    public sealed class HorseComponent
    {
        public bool IsPackAnimal { get; set; }
    }

    public sealed class ItemObject : MBObjectBase
    {
        public TextObject Name { get; set; }
        public ItemCategory ItemCategory { get; set; }
        public int Value { get; set; }
        public float Weight { get; set; }
        public bool IsFood { get; set; }
        public bool IsTradeGood { get { return ItemCategory != null && ItemCategory.IsTradeGood; } }
        public bool IsAnimal { get { return ItemCategory != null && ItemCategory.IsAnimal; } }
        public bool HasArmorComponent { get; set; }
        public HorseComponent HorseComponent { get; set; }
        public bool HasHorseComponent { get { return HorseComponent != null; } }
        public bool HasWeaponComponent { get; set; }
        public bool IsCraftedByPlayer { get; set; }
        public bool IsUniqueItem { get; set; }
        public bool NotMerchandise { get; set; }
    }

    public struct EquipmentElement
    {
        public ItemObject Item { get; }
        public ItemModifier ItemModifier { get; }
        public EquipmentElement(ItemObject item, ItemModifier itemModifier = null) { Item = item; ItemModifier = itemModifier; }
        public bool IsEqualTo(EquipmentElement other) { return Item == other.Item && ItemModifier == other.ItemModifier; }
    }

    public sealed class ImageIdentifier { }

    public sealed class InquiryElement
    {
        public object Identifier { get; }
        public string Title { get; }
        public string Hint { get; }
        public bool IsEnabled { get; }
        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier, bool isEnabled, string hint) { Identifier = identifier; Title = title; IsEnabled = isEnabled; Hint = hint; }
    }

    public sealed class MultiSelectionInquiryData
    {
        public string TitleText, DescriptionText, AffirmativeText, NegativeText;
        public List<InquiryElement> InquiryElements;
        public int MinSelectableOptionCount, MaxSelectableOptionCount;
        public Action<List<InquiryElement>> AffirmativeAction, NegativeAction;
        /// <summary>
        /// isExitShown, soundEventPath and isSeachAvailable are accepted but not stored here,
        /// unlike the game's class, which keeps them.
        /// </summary>
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements, bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText, string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction, string soundEventPath = "", bool isSeachAvailable = false)
        { TitleText = titleText; DescriptionText = descriptionText; InquiryElements = inquiryElements; MinSelectableOptionCount = minSelectableOptionCount; MaxSelectableOptionCount = maxSelectableOptionCount; AffirmativeText = affirmativeText; NegativeText = negativeText; AffirmativeAction = affirmativeAction; NegativeAction = negativeAction; }
    }

    public static class MBInformationManager
    {
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false) { InformationManager.Inquiries.Add(data); }
    }

    public static class MBRandom
    {
        public static Random Random = new Random(1);
        /// <summary>A number from min up to, not including, max.</summary>
        public static int RandomInt(int min, int max) { return max <= min ? min : Random.Next(min, max); }
    }

    public class GameState { }

    public static class SoundEvent
    {
        /// <summary>
        /// Empty body, so no sound plays, where the game plays the named sound event.
        /// </summary>
        public static void PlaySound2D(string soundEventPath) { }
    }

    public sealed class GameStateManager
    {
        public GameState ActiveState { get; set; }
    }

    public sealed partial class Game
    {
        public static Game Current { get; set; }
        public GameStateManager GameStateManager { get; } = new GameStateManager();
    }
}
