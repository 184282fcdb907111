/*
 * Loads the optional MCM menu and workshop UI companion assemblies through reflection, and only
 * when the mod they build on is already loaded. The main mod therefore runs without them. Register
 * and Unregister only log their failures.
 */
using System;
using System.Linq;
using System.Reflection;
namespace CityTradeNetwork { internal static class OptionalMcm {
 /// <summary>
 /// Non-null only after Register has succeeded, so Available reports whether the menu is active.
 /// </summary>
 private static Type _adapter; public static bool Available { get { return _adapter!=null; } }
 /// <summary>
 /// Does nothing if the menu is already registered or MCMv5 is not loaded. The DLL is looked for
 /// next to this assembly, and _adapter is set only after its Register call has returned.
 /// </summary>
 public static void Register(){ if(_adapter!=null || !AppDomain.CurrentDomain.GetAssemblies().Any(a=>a.GetName().Name=="MCMv5"))return; try{ string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(OptionalMcm).Assembly.Location),"CityTradeNetwork.Mcm.dll"); Type m=Assembly.LoadFrom(path).GetType("CityTradeNetwork.Mcm.Menu",true); m.GetMethod("Register").Invoke(null,null); _adapter=m; Log.Write("MCM management menu registered"); } catch(Exception ex){ Log.Write("Optional MCM integration unavailable: "+ex); } }
 /// <summary>
 /// _adapter is cleared even when the adapter's Unregister throws, so a later Register can try
 /// again.
 /// </summary>
 public static void Unregister(){ if(_adapter==null)return; try{_adapter.GetMethod("Unregister").Invoke(null,null);}catch(Exception ex){Log.Write("MCM unregister: "+ex);} _adapter=null; }
} internal static class OptionalWorkshopUi {
 private static Type _adapter;
 /// <summary>
 /// Follows the same pattern as the MCM loader, but depends on UIExtenderEx.
 /// </summary>
 public static void Register(){ if(_adapter!=null || !AppDomain.CurrentDomain.GetAssemblies().Any(a=>a.GetName().Name=="Bannerlord.UIExtenderEx"))return; try{ string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(OptionalWorkshopUi).Assembly.Location),"CityTradeNetwork.WorkshopUi.dll"); Type t=Assembly.LoadFrom(path).GetType("CityTradeNetwork.WorkshopUi.Integration",true); t.GetMethod("Register").Invoke(null,null); _adapter=t; Log.Write("WORKSHOP UI integration registered"); }catch(Exception ex){Log.Write("WORKSHOP UI integration unavailable: "+ex);} }
 public static void Unregister(){ if(_adapter==null)return; try{_adapter.GetMethod("Unregister").Invoke(null,null);}catch(Exception ex){Log.Write("WORKSHOP UI unregister: "+ex);} _adapter=null; } } }
