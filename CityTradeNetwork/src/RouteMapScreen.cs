/*
 * Would show a Gauntlet route map that pauses the campaign while it is open. Open, however, only
 * posts a notice and writes to the log, and the constructor is private.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Core.ViewModelCollection;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;
using TaleWorlds.SaveSystem;
namespace CityTradeNetwork {
 public sealed class RouteMapScreen:ScreenBase {
  GauntletLayer _layer; GauntletMovieIdentifier _movie; RouteMapVM _vm; readonly Campaign _campaign; bool _failed; int _frames;
  readonly TradeBehavior _behavior; readonly Depot _depot; readonly Shipment _trip; readonly CampaignTimeControlMode _oldTime;
  public static void Open(TradeBehavior behavior,Depot depot,Shipment trip){if(behavior!=null)behavior.Notice("商路图功能暂时停用");Log.Write("ROUTE MAP disabled");}
  /// <summary>
  /// Saves the current time mode and stops time, so that OnFinalize can restore it.
  /// </summary>
  RouteMapScreen(TradeBehavior behavior,Depot depot,Shipment trip){_behavior=behavior;_depot=depot;_trip=trip;_campaign=Campaign.Current;if(_campaign!=null){_oldTime=_campaign.TimeControlMode;_campaign.TimeControlMode=CampaignTimeControlMode.Stop;}}
  /// <summary>
  /// If anything fails here, _failed is set instead of throwing, and the next frame tick closes the
  /// screen.
  /// </summary>
  protected override void OnInitialize(){base.OnInitialize();try{if(_vm==null)_vm=new RouteMapVM(_behavior,_depot,_trip);_layer=new GauntletLayer("CityTradeRoutes",350,true);_movie=_layer.LoadMovie("CityTradeRouteMap",_vm);_layer.InputRestrictions.SetInputRestrictions(true,InputUsageMask.All);_layer.IsFocusLayer=true;AddLayer(_layer);ScreenManager.TrySetFocus(_layer);Log.Write("ROUTE MAP loaded points="+_vm.Points.Count);}catch(Exception ex){Log.Write("ROUTE MAP UI FAILED: "+ex);_failed=true;}}
  /// <summary>
  /// Closes the screen on a failed setup or when Escape is pressed. Frame 60 is logged once as
  /// proof that the map rendered.
  /// </summary>
  protected override void OnFrameTick(float dt){base.OnFrameTick(dt);if(_failed){ScreenManager.PopScreen();return;}if(++_frames==60)Log.Write("ROUTE MAP rendered 60 frames");if(_layer!=null&&_layer.Input.IsKeyPressed(InputKey.Escape))ScreenManager.PopScreen();}
  /// <summary>
  /// Releases the movie before removing the layer. Time is restored only if the same campaign is
  /// still current.
  /// </summary>
  protected override void OnFinalize(){if(_layer!=null&&_movie!=null){_layer.ReleaseMovie(_movie);_movie=null;}if(_vm!=null)_vm.OnFinalize();if(_layer!=null)RemoveLayer(_layer);if(_campaign!=null&&Campaign.Current==_campaign)_campaign.TimeControlMode=_oldTime;Log.Write("ROUTE MAP closed");base.OnFinalize();}
 }
}
