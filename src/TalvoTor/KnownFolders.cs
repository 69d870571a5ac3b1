/*
 * Builds a path under the user's profile folder, named after a KnownFolder value.
 */
using System;
using System.IO;

namespace TalvoTor {
    public static class KnownFolders {
        public static string GetPath(KnownFolder folder) {
            var name = folder.ToString();
            // These two values use folder names that differ from their enum names.
            if (folder == KnownFolder.SavedGames) name = "Saved Games";
            else if (folder == KnownFolder.SavedSearches) name = "Searches";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);
        }
    }
}
