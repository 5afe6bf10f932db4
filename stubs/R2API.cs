// Stand-in for R2API, the game's modding API, which cannot be had here: LanguageAPI writes a text
// into the game's language table.
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language)
        {
            Language.SetString(language, key, value);
        }
    }
}
