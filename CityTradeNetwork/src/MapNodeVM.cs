/*
 * Holds one bindable map marker: a projected position, a label, a color string and a size.
 * ExecuteSelect runs the callback given at construction. A null callback makes the marker do
 * nothing when selected, which is how RouteMapVM builds its route-line dots.
 */
using System;
using TaleWorlds.Library;

namespace CityTradeNetwork
{
    public sealed class MapNodeVM : ViewModel
    {
        private readonly Action _click;
        [DataSourceProperty] public float X { get; set; }
        [DataSourceProperty] public float Y { get; set; }
        [DataSourceProperty] public string Label { get; set; }
        [DataSourceProperty] public string NodeColor { get; set; }
        [DataSourceProperty] public float Size { get; set; }

        public MapNodeVM(Vec2 position, string label, string color, float size, Action click)
        {
            X = position.X; Y = position.Y; Label = label; NodeColor = color; Size = size; _click = click;
        }

        public void ExecuteSelect() { if (_click != null) _click(); }
    }

}
