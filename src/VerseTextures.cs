/*
 * Textures the mod's gizmos use, loaded once at startup after the game has read its content.
 */
using UnityEngine;
using Verse;

namespace StorageNetwork
{
    [StaticConstructorOnStartup]
    public static class VerseTextures
    {
        public static readonly Texture2D UI_RefreshStorage = ContentFinder<Texture2D>.Get("UI/Icons/RefreshStorage", true);
    }
}
