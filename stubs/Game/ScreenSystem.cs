// Stand-in for the game's API: the screen stack, layers and keyboard input (TaleWorlds.ScreenSystem, TaleWorlds.InputSystem).
using System.Collections.Generic;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;

namespace TaleWorlds.Library
{
    public enum InputUsageMask { Invalid = 0, Mouse = 1, Keyboard = 2, All = 3 }
}

namespace TaleWorlds.InputSystem
{
    public enum InputKey { Invalid, Escape, Enter, Tab }

    /// <summary>Keys the host presses; each press is seen once by the next IsKeyPressed.</summary>
    public sealed class InputContext
    {
        private readonly HashSet<InputKey> _pressed = new HashSet<InputKey>();
        public void Press(InputKey key) { _pressed.Add(key); }
        public bool IsKeyPressed(InputKey key) { return _pressed.Remove(key); }
    }
}

namespace TaleWorlds.ScreenSystem
{
    public sealed class InputRestrictions
    {
        public InputUsageMask InputUsageMask { get; private set; }
        /// <summary>
        /// The isMouseVisible argument is ignored in this stub and only the mask is stored; the
        /// game's InputRestrictions also sets whether the mouse cursor is shown.
        /// </summary>
        public void SetInputRestrictions(bool isMouseVisible = true, InputUsageMask mask = InputUsageMask.All) { InputUsageMask = mask; }
        public void ResetInputRestrictions() { InputUsageMask = InputUsageMask.Invalid; }
    }

    public class ScreenLayer
    {
        public string Name { get; }
        public bool IsFocusLayer { get; set; }
        public bool IsActive { get; internal set; }
        public bool IsFinalized { get; internal set; }
        public InputRestrictions InputRestrictions { get; } = new InputRestrictions();
        public InputContext Input { get; } = new InputContext();
        /// <summary>
        /// The localOrder argument is dropped in this stub, so layers have no order; in the game,
        /// localOrder decides which layer is drawn on top and takes input first.
        /// </summary>
        public ScreenLayer(string name, int localOrder) { Name = name; }
    }

    public class ScreenBase
    {
        public readonly List<ScreenLayer> Layers = new List<ScreenLayer>();
        public bool IsActive { get; internal set; }
        public bool IsFinalized { get; private set; }
        internal bool Initialized;
        public void AddLayer(ScreenLayer layer) { if (!Layers.Contains(layer)) { Layers.Add(layer); layer.IsActive = true; } }
        public void RemoveLayer(ScreenLayer layer) { if (Layers.Remove(layer)) { layer.IsActive = false; layer.IsFinalized = true; } }
        protected virtual void OnInitialize() { }
        protected virtual void OnFrameTick(float dt) { }
        protected virtual void OnFinalize() { }
        internal void Initialize() { Initialized = true; OnInitialize(); }
        internal void FrameTick(float dt) { OnFrameTick(dt); }
        internal void FinalizeScreen() { IsActive = false; OnFinalize(); foreach (ScreenLayer layer in Layers.ToArray()) RemoveLayer(layer); IsFinalized = true; }
    }

    public static class ScreenManager
    {
        private static readonly List<ScreenBase> Stack = new List<ScreenBase>();
        public static ScreenBase TopScreen { get { return Stack.Count == 0 ? null : Stack[Stack.Count - 1]; } }
        public static ScreenLayer FocusedLayer { get; private set; }
        public static IReadOnlyList<ScreenBase> Screens { get { return Stack; } }

        public static void PushScreen(ScreenBase screen)
        {
            if (TopScreen != null) TopScreen.IsActive = false;
            Stack.Add(screen); screen.IsActive = true; screen.Initialize();
        }

        public static void PopScreen()
        {
            ScreenBase top = TopScreen; if (top == null) return;
            if (FocusedLayer != null && top.Layers.Contains(FocusedLayer)) FocusedLayer = null;
            Stack.RemoveAt(Stack.Count - 1); top.FinalizeScreen();
            if (TopScreen != null) TopScreen.IsActive = true;
        }

        public static void TrySetFocus(ScreenLayer layer) { if (layer != null && !layer.IsFinalized) FocusedLayer = layer; }
        public static void TryLoseFocus(ScreenLayer layer) { if (FocusedLayer == layer) FocusedLayer = null; }

        /// <summary>One frame: every screen on the stack gets its frame tick, the top one last.</summary>
        public static void Tick(float dt) { foreach (ScreenBase screen in Stack.ToArray()) if (!screen.IsFinalized) screen.FrameTick(dt); }

        public static void Clear() { while (TopScreen != null) PopScreen(); FocusedLayer = null; }
    }
}
