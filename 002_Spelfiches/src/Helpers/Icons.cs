/*
 * Maps the Dutch labels for age group, terrain and game type to icon image file names. Each
 * dictionary turns a label into a short stem, and the Get*Icon methods wrap that stem as
 * "prefix_stem.png" or "prefix_stem_large.png". The GetAll* methods build lists of the small-icon
 * names on their first call and then return that same list. A private cache keeps one ImageSource
 * per resource name.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace Spelfiches.Helpers
{
    public static partial class Icons
    {
        /// <summary>
        /// Entries are only ever added, never removed, so each resource name is loaded at most once
        /// for the life of the process.
        /// </summary>
        static Dictionary<string, ImageSource> imageCache = 
            new Dictionary<string, ImageSource>();
 
        static ImageSource ImageFromCache(string filename)
        {
            ImageSource img;
                    
            // On a hit, the stored source is returned. On a miss, a source is created from the
            // embedded resource with that name, stored, and then read back.
            if (imageCache.TryGetValue(filename, out img))
                return img;
        
            imageCache[filename] = ImageSource.FromResource(filename);
                    
            return imageCache[filename];
        }

        /// <summary>
        /// Keys are the label text exactly as it appears, compared case-sensitively by the default
        /// comparer. A label that differs by even one character gets no icon.
        /// </summary>
        public static readonly Dictionary<string, string> leeftijdIcons = new Dictionary<string, string>
        {
            { "Voor kinderen", "kinderen" },
            { "Voor tieners", "tieners"},
            { "Voor jongeren", "jongeren"},
            { "Voor kinderen en tieners", "kintie"},
            { "Voor iedereen", "iedereen"},
            { "Elke leeftijd", "tot_alle"},
            { "Voor tieners en jongeren", "tiejong"},
            { "Vanaf 4 jaar", "vanaf4"},
            { "Voor volwassenen", "volwassenen"},
            { "Voor tien en twaalfjarigen", "10_12"},
            { "Vanaf acht jaar", "vanaf_acht"},
            { "Passend dussel bij tiener en jongere", "passend_dussel_bij_tiener_en_jongere"},
        };

        public static readonly Dictionary<string, string> terreinIcons = new Dictionary<string, string> 
        { 
            { "Buiten", "buiten"},
            { "Buiten en binnen", "buiten_en_binnen"}, 
            { "Gymzaal/binnen", "gymzaal"},
            { "Op kabouterveld", "kabouterveld"},
            { "Op straat", "straat"},
            { "Maakt niet uit", "maakt_niet_uit"},
            { "Multi-functionele ruimte", "multifunctioneel"}
        };

        public static readonly Dictionary<string, string> typeIcons = new Dictionary<string, string> 
        { 
            { "Actief spel", "actief"},
            { "Behendigheidsspel", "behendigheid"},
            { "Bewegingsspel", "beweging"},
            { "Denkspel", "denk"},
            { "Kaartspel", "kaart"},
            { "Knutselspel", "knutsel"},
            { "Tafelspel", "tafel"},
        };

        public static string GetLeeftijdIcon(string leeftijd)
        {
            string result;
            // For example, "Voor tieners" finds "tieners" and gives "leeftijd_tieners.png". A null
            // label makes TryGetValue throw ArgumentNullException.
            if (leeftijdIcons.TryGetValue(leeftijd, out result))
            {
                return string.Format("leeftijd_{0}.png", result);
            }
            else
            {
                // This branch runs only when the label is unknown, and TryGetValue has then set
                // result to null. Callers must be ready for null instead of a file name.
                return result;
            }
        }

        public static string GetLeeftijdIconLarge(string leeftijd)
        {
            string result;
            if (leeftijdIcons.TryGetValue(leeftijd, out result))
            {
                // Same lookup as the small icon, with "_large" before the extension. For example,
                // "Voor kinderen" gives "leeftijd_kinderen_large.png".
                return string.Format("leeftijd_{0}_large.png", result);
            }
            else
            {
                return result;
            }
        }

        public static string GetTerreinIcon(string terrein)
        {
            string result;
            if (terreinIcons.TryGetValue(terrein, out result))
            {
                return string.Format("terrein_{0}.png", result);
            }
            else
            {
                // An unknown terrain label returns null, just as in the age lookup.
                return result;
            }
        }

        public static string GetTerreinIconLarge(string terrein)
        {
            string result;
            if (terreinIcons.TryGetValue(terrein, out result))
            {
                return string.Format("terrein_{0}_large.png", result);
            }
            else
            {
                return result;
            }
        }

        public static string GetTypeIcon(string type)
        {
            string result;
            if (typeIcons.TryGetValue(type, out result))
            {
                return string.Format("type_{0}.png", result);
            }
            else
            {
                // An unknown game type returns null.
                return result;
            }
        }

        public static string GetTypeIconLarge(string type)
        {
            string result;
            if (typeIcons.TryGetValue(type, out result))
            {
                return string.Format("type_{0}_large.png", result);
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// The list is filled once and cached for later calls. Returning the List itself means that
        /// any caller who casts and changes it alters what every later caller sees.
        /// </summary>
        static List<string> _icons;
        public static IEnumerable<string> GetAllIcons()
        {
            if (_icons != null)
            {
                return _icons;
            }

            // The list holds only the small names, 12 age, 7 terrain and 7 type, for 26 in total.
            // The "_large" variants are never added.
            _icons = new List<string>();

            foreach (string leeftijd in leeftijdIcons.Values)
            {
                _icons.Add(string.Format ("leeftijd_{0}.png", leeftijd));
            }

            foreach (string terrein in terreinIcons.Values)
            {
                _icons.Add(string.Format ("terrein_{0}.png", terrein));
            }

            foreach (string type in typeIcons.Values)
            {
                _icons.Add(string.Format ("type_{0}.png", type));
            }

            return _icons;
        }

        /// <summary>
        /// This list is separate from _icons but uses the same lazy pattern. It is returned as a
        /// mutable List, so changes made by one caller persist for all.
        /// </summary>
        static List<string> _leeftijdIcons;
        public static List<string> GetAllLeeftijdIcons()
        {
            if (_leeftijdIcons != null)
            {
                return _leeftijdIcons;
            }
            _leeftijdIcons = new List<string>();
            foreach (string leeftijd in leeftijdIcons.Values)
            {
                _leeftijdIcons.Add(string.Format ("leeftijd_{0}.png", leeftijd));
            }
            return _leeftijdIcons;
        }

        static List<string> _terreinIcons;
        public static List<string> GetAllTerreinIcons()
        {
            if (_terreinIcons != null)
            {
                return _terreinIcons;
            }

            // The list is built from the 7 terrain stems, giving names such as
            // "terrain_buiten.png", with no large variants.
            _terreinIcons = new List<string>();
            foreach (string terrein in terreinIcons.Values)
            {
                _terreinIcons.Add(string.Format ("terrein_{0}.png", terrein));
            }

            return _terreinIcons;

        }

        static List<string> _typeIcons;
        public static List<string> GetAllTypeIcons()
        {
            if (_typeIcons != null)
            {
                return _typeIcons;
            }

            // The list is built from the 7 type stems, giving names such as "type_denk.png". It is
            // cached in the same way as the other lists.
            _typeIcons = new List<string>();
            foreach (string type in typeIcons.Values)
            {
                _typeIcons.Add(string.Format ("type_{0}.png", type));
            }

            return _typeIcons;

        }

    }
}
