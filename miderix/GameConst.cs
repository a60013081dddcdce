/*
 * Describes each supported game by short code, mod name and stash file mask. Its install path is
 * read from application settings under a key built from the code.
 */
using System.Collections.Generic;

namespace miderix
{
    public class GameContent
    {
        public string Game;
        public string ModName;
        public string StashFileMask;
        /// <summary>
        /// For Game "D2", the settings key is "Path2D2Game".
        /// </summary>
        public string EnableModInstallPath => (string)Properties.Settings.Default["Path2" + Game + "Game"];
    }

    public static class GameConst
    {
        public static Dictionary<string, GameContent> gameContents = new Dictionary<string, GameContent>
        {
            ["D2"] = new GameContent { Game = "D2", ModName = "Diablo II", StashFileMask = "*.d2x" },
        };
    }
}
