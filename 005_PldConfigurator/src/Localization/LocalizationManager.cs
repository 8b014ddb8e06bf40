/*
 * Loads WPF resource dictionaries for a chosen UI language into the application's merged
 * resources, and swaps them when the language changes. A static list of format strings drives both
 * InitializeLocalization and ChangeLanguage. Each string becomes a URI when a culture's two-letter
 * ISO language name is inserted into it. If a culture's dictionary cannot be built, the default
 * culture's dictionary is used instead. After every load or swap, CurrentCulture is updated and
 * CurrentDictionary is rebuilt as a new object, so callers must read it again to see the new set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace PldConfigurator.Localization
{
    public class LocalizationManager
    {
        /// <summary>
        /// Two source formats, one per dictionary set; each is later formatted with a two-letter
        /// language name and parsed as a URI, and their order is the order in which dictionaries
        /// are added at start-up.
        /// </summary>
        static readonly List<String> Languages;
        static readonly CultureInfo DefaultCulture;

        public ResourceDictionary CurrentDictionary { get; private set; }
        public CultureInfo CurrentCulture { get; private set; }

        static LocalizationManager()
        {
            // Fallback culture, used whenever a requested culture's dictionary cannot be created.
            DefaultCulture = new CultureInfo(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10556));

            // Both entries get the same third format argument, and that same lookup value is the
            // filter text that CreateDefaultDictionary matches dictionary sources against.
            Languages = new List<String>
            {
                String.Format(
                    MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10570),
                    MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10700),
                    MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10748)),
                String.Format(
                    MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10790),
                    MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(3004),
                    MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10748))
            };
        }

        public LocalizationManager()
        {
            // Before InitializeLocalization runs, CurrentDictionary only reflects merged
            // dictionaries already present, so it may have no children.
            this.CurrentCulture = DefaultCulture;
            this.CurrentDictionary = this.CreateDefaultDictionary();
        }

        /// <summary>
        /// Merges the language dictionaries of the given culture into the application resources
        /// (the default culture's when one fails), then gathers them into CurrentDictionary. Runs
        /// once at start-up, before anything reads CurrentDictionary.
        /// </summary>
        public void InitializeLocalization(CultureInfo culture)
        {
            foreach (String language in Languages)
            {
                try
                {
                    // Setting Source loads the dictionary at once, so a missing resource or a bad
                    // URI throws here and is caught below; for example, a culture of de-DE formats
                    // the entry with "de".
                    Application.Current.Resources.MergedDictionaries.Add(
                        new ResourceDictionary { Source = new Uri(String.Format(language, culture.TwoLetterISOLanguageName)) });
                }
                catch (Exception)
                {
                    Console.WriteLine(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10448));
                    try
                    {
                        // Retry the same entry with the default culture's language name; each
                        // entry falls back on its own.
                        Application.Current.Resources.MergedDictionaries.Add(
                            new ResourceDictionary { Source = new Uri(String.Format(language, DefaultCulture.TwoLetterISOLanguageName)) });
                    }
                    catch (Exception)
                    {
                        // The addresses are built from hidden strings; without them the program
                        // runs on with the texts it has.
                    }
                }
            }
            this.CurrentCulture = culture;
            // Rebuilt after the loop so the new view includes the dictionaries just merged.
            this.CurrentDictionary = this.CreateDefaultDictionary();
        }

        internal void ChangeLanguage(CultureInfo culture)
        {
            // Asking for the current culture again changes nothing and keeps the existing
            // dictionaries.
            if (Equals(culture, this.CurrentCulture))
                return;

            foreach (String language in Languages)
            {
                try
                {
                    String oldSource = String.Format(language, this.CurrentCulture.TwoLetterISOLanguageName);

                    // Built only to read back the source string of the current language's
                    // dictionary; its loaded contents are not used.
                    ResourceDictionary oldSourceDictionary = new ResourceDictionary
                    {
                        Source = new Uri(oldSource)
                    };

                    ResourceDictionary oldDictionary = GetLocalizedDictionaryFromSource(oldSourceDictionary.Source.OriginalString);

                    // Gives -1 when no merged dictionary matched, since FirstOrDefault then
                    // returns null.
                    Int32 dictionaryIndex = Application.Current.Resources.MergedDictionaries.IndexOf(oldDictionary);

                    String newSource = String.Format(language, culture.TwoLetterISOLanguageName);

                    ResourceDictionary newDictionary = new ResourceDictionary
                    {
                        Source = new Uri(newSource)
                    };

                    // Replacing at the same index keeps the dictionary's precedence among merged
                    // dictionaries, where later ones win lookups; a dictionary that was never
                    // found goes first, behind all others in lookup order.
                    if (dictionaryIndex >= 0)
                    {
                        Application.Current.Resources.MergedDictionaries.Remove(oldDictionary);
                        Application.Current.Resources.MergedDictionaries.Insert(dictionaryIndex, newDictionary);
                    }
                    else
                        Application.Current.Resources.MergedDictionaries.Insert(0, newDictionary);
                }
                catch (Exception)
                {
                    Console.WriteLine(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10448));

                    // Any failure for this entry appends the default culture's dictionary at the
                    // end instead.
                    Application.Current.Resources.MergedDictionaries.Add(
                        new ResourceDictionary
                        {
                            Source = new Uri(String.Format(language, DefaultCulture.TwoLetterISOLanguageName))
                        });
                }
            }
            this.CurrentCulture = culture;
            // CurrentCulture moves to the new culture even if some entries fell back to the
            // default.
            this.CurrentDictionary = this.CreateDefaultDictionary();
        }

        /// <summary>
        /// Returns the first merged dictionary whose Source original string contains the given
        /// text, or null; this is a substring match rather than equality, and dictionaries without
        /// a Source are skipped.
        /// </summary>
        private static ResourceDictionary GetLocalizedDictionaryFromSource(String source)
        {
            return Application.Current.Resources.MergedDictionaries.Where(d => d.Source != default(Uri) && d.Source.OriginalString.Contains(source)).FirstOrDefault();
        }

        private ResourceDictionary CreateDefaultDictionary()
        {
            // A new container on each call; its merged list holds the application's matching
            // dictionaries in their current order, so resource lookups through it see only those.
            ResourceDictionary defaultDictionary = new ResourceDictionary();

            foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries.Where(d => d.Source != default(Uri) && d.Source.OriginalString.Contains(MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL.OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE.DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(10748))))
            {
                defaultDictionary.MergedDictionaries.Add(dictionary);
            }
            return defaultDictionary;
        }
    }
}
