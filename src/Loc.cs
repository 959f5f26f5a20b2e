using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Waterline
{
    // Translation layer. Callers still hand in plain English strings; translation
    // happens where the strings are made.
    //
    // English is the source of truth: a line with no translation comes back as
    // English, never as an error, so a missing entry costs a sentence and not a
    // feature.
    public static class Loc
    {
        public enum Lang { En, Ru, Uk }

        const string PrefKey = "wl_language";

        static Lang current = Lang.En;
        static bool ready;
        /// <summary>
        /// English line to translation, for the current language only.
        /// </summary>
        static readonly Dictionary<string, string> table = new Dictionary<string, string>();
        // Composed sentences, so the hot path is one dictionary hit.
        static readonly Dictionary<string, string> found = new Dictionary<string, string>();

        /// Parameterised lines. The templates are themselves translated and the
        /// values are filled in after.
        ///
        /// A hole is {N} or {N|form|form...}: with two forms the first is for "one"
        /// and the second for everything else; with three forms they are for
        /// 1 / 2-4 / 5-0, with 11-14 counting as five.
        class Template
        {
            public Regex re;
            public int[] holes;    // hole index of each group, in order
            /// <summary>
            /// The untranslated key; F looks up its translation when filling.
            /// </summary>
            public string key;
        }

        /// <summary>
        /// Sorted longest key first after each Load.
        /// </summary>
        static readonly List<Template> templates = new List<Template>();
        static readonly HashSet<string> missed = new HashSet<string>();

        public static event Action Changed;

        public static Lang Current => current;

        /// Settled on first use: the saved choice, else the system language.
        static void Init()
        {
            if (ready) return;
            ready = true;
            string saved = PlayerPrefs.GetString(PrefKey, "");
            // A saved code wins. An unrecognised one falls back to the system language, then to
            // English.
            current = saved == "ru" ? Lang.Ru
                    : saved == "uk" ? Lang.Uk
                    : saved == "en" ? Lang.En
                    : Application.systemLanguage == SystemLanguage.Russian ? Lang.Ru
                    : Application.systemLanguage == SystemLanguage.Ukrainian ? Lang.Uk
                    : Lang.En;
            Load();
        }

        public static string Code(Lang l)
        {
            return l == Lang.Ru ? "ru" : l == Lang.Uk ? "uk" : "en";
        }

        public static void Set(Lang l, bool save = true)
        {
            // Marks the language as settled, so a later Init cannot replace this choice with the
            // saved or system one.
            ready = true;
            current = l;
            Load();
            if (save) { PlayerPrefs.SetString(PrefKey, Code(l)); PlayerPrefs.Save(); }
            if (Changed != null) Changed();
        }

        public static void Next()
        {
            Init();
            // Cycles En, Ru, Uk and back, so the 3 must match the number of languages in Lang.
            Set((Lang)(((int)current + 1) % 3));
        }

        /// The language line of the menu, in its own language.
        public static string MenuLabel
        {
            get
            {
                Init();
                return current == Lang.Ru ? "ЯЗЫК: РУССКИЙ"
                     : current == Lang.Uk ? "МОВА: УКРАЇНСЬКА"
                     : "LANGUAGE: ENGLISH";
            }
        }

        public static bool IsMenuLabel(string s)
        {
            // Must list exactly the strings MenuLabel returns.
            return s == "ЯЗЫК: РУССКИЙ" || s == "МОВА: УКРАЇНСЬКА" || s == "LANGUAGE: ENGLISH";
        }

        [Serializable]
        class Table
        {
            /// <summary>
            /// Parallel arrays, because JsonUtility does not read dictionaries. Pairs past the
            /// shorter array and pairs with an empty side are dropped, and a repeated key keeps its
            /// last value.
            /// </summary>
            public string[] k;
            public string[] v;
        }

        static void Load()
        {
            table.Clear();
            found.Clear();
            templates.Clear();
            // Tables are cleared first, so switching to English leaves nothing behind.
            if (current == Lang.En) return;
            TextAsset f = Resources.Load<TextAsset>("Lang/" + Code(current));
            if (f == null) { Debug.LogWarning("[Loc] no table for " + Code(current)); return; }
            Table t = JsonUtility.FromJson<Table>(f.text);
            // A malformed table leaves everything empty, and every line comes back in English.
            if (t == null || t.k == null || t.v == null) return;
            for (int i = 0; i < t.k.Length && i < t.v.Length; i++)
                if (!string.IsNullOrEmpty(t.k[i]) && !string.IsNullOrEmpty(t.v[i]))
                    table[t.k[i]] = t.v[i];
            Resources.UnloadAsset(f);                 // the copy in the dictionary is enough

            foreach (string k in table.Keys)
            {
                Template tpl = Compile(k);
                if (tpl != null) templates.Add(tpl);
            }
            // The longest keys first, so "Silence is 6" is tried before "Silence is".
            templates.Sort((a, b) => b.key.Length.CompareTo(a.key.Length));
        }

        /// "Chance to evade {0} dust." -> ^Chance\ to\ evade\ (.*?)\ dust\.$
        static Template Compile(string key)
        {
            var p = new StringBuilder("^");
            var seen = new List<int>();
            bool hasHole = false;
            int letters = 0;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '{' && i + 1 < key.Length && char.IsDigit(key[i + 1]))
                {
                    int j = i + 1, idx = 0;
                    while (j < key.Length && char.IsDigit(key[j])) { idx = idx * 10 + (key[j] - '0'); j++; }
                    int end = key.IndexOf('}', j);
                    // A brace with digits but no closing } or | is copied as literal text.
                    if (j < key.Length && end > 0 && (key[j] == '}' || key[j] == '|'))
                    {
                        hasHole = true;
                        if (key[j] == '}')
                        {
                            // The value has to agree with itself: only the first
                            // use of a hole captures.
                            p.Append(seen.Contains(idx) ? "(?:.*?)" : "(.*?)");
                            if (!seen.Contains(idx)) seen.Add(idx);
                        }
                        else
                        {
                            // Longest form first, or "eight|eig" would stop at
                            // "eig" and the rest of the sentence could not match.
                            var forms = new List<string>(key.Substring(j + 1, end - j - 1).Split('|'));
                            forms.Sort((a, b) => b.Length.CompareTo(a.Length));
                            // A plural hole matches any of its forms but captures nothing. Its
                            // value comes from a plain hole with the same index; without one, the
                            // form is picked as for 0.
                            p.Append("(?:");
                            for (int q = 0; q < forms.Count; q++)
                            {
                                if (q > 0) p.Append('|');
                                p.Append(Regex.Escape(forms[q]));
                            }
                            p.Append(")");
                        }
                        i = end;
                        continue;
                    }
                }
                p.Append(Regex.Escape(c.ToString()));
                // Only literal letters count; text inside plural forms does not.
                if (char.IsLetter(c)) letters++;
            }
            // A template with no holes, or with almost no words in it, would
            // match too eagerly and rename things it was never meant to.
            if (!hasHole || letters < 3) return null;
            p.Append("$");
            return new Template
            {
                re = new Regex(p.ToString(), RegexOptions.Singleline),
                holes = seen.ToArray(),
                key = key,
            };
        }

        /// A composed sentence matched against the translated templates. Captured
        /// values that read as whole numbers are passed on as numbers, the rest as
        /// text.
        static bool FromTemplate(string en, out string tr)
        {
            tr = null;
            // The first match wins, and templates are ordered longest key first.
            foreach (Template tpl in templates)
            {
                Match m = tpl.re.Match(en);
                if (!m.Success) continue;
                int max = 0;
                foreach (int h in tpl.holes) max = Mathf.Max(max, h + 1);
                // Sized by the highest hole index; indices with no plain hole stay null and fill
                // as empty text.
                object[] args = new object[max];
                for (int g = 0; g < tpl.holes.Length; g++)
                {
                    string raw = m.Groups[g + 1].Value;
                    long n;
                    // "007" goes on as 7 and "-3" as -3, so Pick can choose a plural form. Other
                    // text is translated in turn when F fills it in.
                    args[tpl.holes[g]] = long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? (object)n : raw;
                }
                tr = F(tpl.key, args);
                return true;
            }
            return false;
        }

        /// The whole API: one English line in, the current language out.
        public static string T(string en)
        {
            // Null and empty come back before any setup.
            if (string.IsNullOrEmpty(en)) return en;
            Init();
            if (current == Lang.En) return en;
            string tr;
            if (table.TryGetValue(en, out tr)) return tr;
            // Composed sentences seen before.
            if (found.TryGetValue(en, out tr)) return tr;
            // The cache is dropped whole once it passes 4096 entries.
            if (FromTemplate(en, out tr)) { if (found.Count > 4096) found.Clear(); found[en] = tr; return tr; }
            // Misses are cached too, so the template scan and the log run once per line until the
            // cache is cleared.
            Missing(en);
            tr = en;
            if (found.Count > 4096) found.Clear();
            found[en] = tr;
            return tr;
        }

        /// Composed strings: translate the template first, then slot the (already
        /// translated or deliberately raw) parts in. Parts arrive in English.
        public static string F(string template, params object[] args)
        {
            Init();
            // English only fills the holes; parts are not looked up.
            if (current == Lang.En) return Fill(template, args, false);
            // Whole-sentence lines are stored with their numbers already in place,
            // so "Tutorial {0} / {1}" is one key and no longer has to be cut apart.
            string whole;
            // "Tutorial {0} / {1}" with 2 and 5 is looked up as "Tutorial 2 / 5".
            if (table.TryGetValue(Fill(template, args, false), out whole)) return whole;
            return Fill(T(template), args, true);
        }

        /// Fills the holes of a template with its values, optionally sending text
        /// values through the table as well.
        static string Fill(string t, object[] args, bool translateParts)
        {
            var sb = new StringBuilder(t.Length + 16);
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '{' && i + 1 < t.Length && char.IsDigit(t[i + 1]))
                {
                    int j = i + 1, idx = 0;
                    while (j < t.Length && char.IsDigit(t[j])) idx = idx * 10 + (t[j++] - '0');
                    if (j < t.Length && (t[j] == '}' || t[j] == '|'))
                    {
                        int end = t.IndexOf('}', j);
                        if (end > 0)
                        {
                            // A hole past the end of args fills as empty text, or as the 0 form
                            // for a plural hole.
                            object a = idx < args.Length ? args[idx] : null;
                            if (t[j] == '}') sb.Append(translateParts ? Part(a) : Plain(a));
                            else sb.Append(Pick(t.Substring(j + 1, end - j - 1).Split('|'), a));
                            i = end;
                            continue;
                        }
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        static string Plain(object a)
        {
            switch (a)
            {
                // Floats use the invariant culture, so 1.5 never prints as "1,5".
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case null: return "";
                default: return a.ToString();
            }
        }

        /// String arguments are themselves English sentences and get the same
        /// treatment: "Upgrade" inside "Medication: 3 LEFT (Upgrade)".
        static string Part(object a)
        {
            if (a is string s) return T(s);
            return Plain(a);
        }

        static string Pick(string[] forms, object a)
        {
            long n = 0;
            // Values that do not convert count as 0.
            try { n = Convert.ToInt64(a, CultureInfo.InvariantCulture); } catch { }
            n = Math.Abs(n);
            // Three forms: 1 / 2-4 / 5-0, with 11-14 counting as five.
            if (forms.Length >= 3)
            {
                // 1, 21 and 101 take forms[0]; 2-4 and 22-24 take forms[1]; 0, 5-20, 25 and
                // 111-114 take forms[2].
                long m10 = n % 10, m100 = n % 100;
                if (m10 == 1 && m100 != 11) return forms[0];
                if (m10 >= 2 && m10 <= 4 && !(m100 >= 12 && m100 <= 14)) return forms[1];
                return forms[2];
            }
            // With two forms, only exactly 1 takes the first; a single form is always used.
            return forms.Length == 2 && n != 1 ? forms[1] : forms[0];
        }

        static void Missing(string en)
        {
            // Editor only, and each line is logged once per session; missed is not reset when the
            // language changes.
            if (!Application.isEditor || missed.Contains(en)) return;
            // Anything in Cyrillic is already translated. Lines without Latin
            // letters have no missing words.
            foreach (char c in en) if (c >= 0x0400 && c <= 0x04FF) return;
            bool hasWords = false;
            foreach (char c in en) if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) hasWords = true;
            if (!hasWords) return;
            missed.Add(en);
            try
            {
                string dir = System.IO.Path.Combine(Application.dataPath, "..", "Automation", "Logs");
                System.IO.Directory.CreateDirectory(dir);
                // Backslashes are escaped before newlines, so each line of the log is one entry
                // and reads back unambiguously.
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "loc_missing_" + Code(current) + ".txt"),
                    en.Replace("\\", "\\\\").Replace("\n", "\\n") + "\n");
            }
            catch { }
        }

        /// <summary>
        /// Unknown arguments change nothing and only report the state; a recognised code is saved
        /// like a menu choice.
        /// </summary>
        public static string Debug_(string arg)
        {
            arg = (arg ?? "").Trim();
            if (arg == "ru") Set(Lang.Ru);
            else if (arg == "uk") Set(Lang.Uk);
            else if (arg == "en") Set(Lang.En);
            Init();
            return "lang " + Code(current) + " lines " + table.Count + " missed " + missed.Count;
        }
    }
}
