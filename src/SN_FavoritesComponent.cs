/*
 * Game component that keeps favourite defs in a set, so duplicates cannot occur. Instance looks it
 * up on the current game and is null when no game is loaded.
 */
using System.Collections.Generic;
using Verse;

namespace StorageNetwork
{
    // Game-level holder избранных def'ов и режима отображения (сетка/список);
    // сохраняется вместе с игрой через ExposeData.

    public class SN_FavoritesComponent : GameComponent
    {
        public static SN_FavoritesComponent Instance => Current.Game?.GetComponent<SN_FavoritesComponent>();

        private HashSet<ThingDef> _favorites = new HashSet<ThingDef>();

        public bool GridView = true;

        public SN_FavoritesComponent(Game game) { }

        public int Count => _favorites.Count;

        public bool IsFavorite(ThingDef def) => def != null && _favorites.Contains(def);

        /// <summary>
        /// Returns the new state: false after removing an existing favourite or for null, true
        /// after adding.
        /// </summary>
        public bool Toggle(ThingDef def)
        {
            if (def == null) return false;
            if (_favorites.Remove(def)) return false;
            _favorites.Add(def);
            return true;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref _favorites, "favorites", LookMode.Def);
            // A save without this node loads GridView as true.
            Scribe_Values.Look(ref GridView, "gridView", true);
            // A save lacking the favorites node can leave the set null after loading. Replacing it
            // at PostLoadInit keeps IsFavorite, Toggle and Count from dereferencing null.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && _favorites == null)
                _favorites = new HashSet<ThingDef>();
        }
    }
}
