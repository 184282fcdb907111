// Stand-in for the game's API: the Gauntlet UI layer and its movies (TaleWorlds.Engine.GauntletUI, TaleWorlds.GauntletUI).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using TaleWorlds.GauntletUI.PrefabSystem;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.GauntletUI.PrefabSystem
{
    public static class WidgetPrefab
    {
        /// <summary>Folders searched for GUI/Prefabs/&lt;movie&gt;.xml: the loaded modules, then the game's own.</summary>
        public static readonly List<string> ModuleFolders = new List<string>();

        public static string Find(string movieName)
        {
            foreach (string folder in ModuleFolders.Concat(new[] { Path.GetDirectoryName(typeof(WidgetPrefab).Assembly.Location) }))
            {
                string path = Path.Combine(folder, "GUI", "Prefabs", movieName + ".xml");
                if (File.Exists(path)) return path;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlDocument LoadFrom(string movieName, string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return document;
        }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    public sealed class GauntletMovieIdentifier
    {
        public string MovieName { get; internal set; }
        public XmlDocument Document { get; internal set; }
        public ViewModel DataSource { get; internal set; }
    }

    public class GauntletLayer : ScreenLayer
    {
        public readonly List<GauntletMovieIdentifier> Movies = new List<GauntletMovieIdentifier>();
        public GauntletLayer(string name, int localOrder, bool shouldClear = false) : base(name, localOrder) { }

        public GauntletMovieIdentifier LoadMovie(string movieName, ViewModel dataSource)
        {
            string path = WidgetPrefab.Find(movieName) ?? throw new FileNotFoundException("Movie not found: " + movieName);
            XmlDocument document = WidgetPrefab.LoadFrom(movieName, path);
            MovieBindings.Check(document, dataSource);
            var movie = new GauntletMovieIdentifier { MovieName = movieName, Document = document, DataSource = dataSource };
            Movies.Add(movie);
            return movie;
        }

        /// <summary>
        /// The game's ReleaseMovie also tears down the movie's widgets. This stub only removes the
        /// entry from Movies.
        /// </summary>
        public void ReleaseMovie(GauntletMovieIdentifier movie) { Movies.Remove(movie); }
    }
}
