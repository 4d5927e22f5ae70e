// Stand-in for the RoleplayNPCs mod: only the members that the adapter reflects into and patches, doing the mod's work as its callers show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace RoleplayNPCs
{
    [BepInPlugin("com.roleplaynpcs.valheim", "RoleplayNPCs", "0.9.32")]
    public sealed class RoleplayNPCsPlugin : BaseUnityPlugin
    {
    }

    public static class NpcSpeechGrammar
    {
        private const string Wrapper = "@rpnpcg|";

        /// <summary>
        /// "@rpnpcg|speaker|listener|payload" with models 0, 1 or ? (-1); plain text gives -1/-1, a bad wrapper "".
        /// </summary>
        public static void Unpack(ref string text, ref int speaker, ref int listener)
        {
            speaker = -1;
            listener = -1;
            if (!text.StartsWith(Wrapper, StringComparison.Ordinal)) return;
            string[] parts = text.Split('|', 4);
            if (parts.Length == 4 && Model(parts[1], out speaker) && Model(parts[2], out listener) && !parts[3].StartsWith(Wrapper, StringComparison.Ordinal)) text = parts[3];
            else
            {
                text = "";
                speaker = -1;
                listener = -1;
            }
        }

        private static bool Model(string code, out int model)
        {
            model = code == "0" ? 0 : code == "1" ? 1 : -1;
            return model >= 0 || code == "?";
        }

        // {speaker:a|b|c} and {listener:a|b|c} take a for model 0, b for 1 and c otherwise.
        public static string Resolve(string text, int speaker, int listener)
        {
            return Regex.Replace(text, @"\{(speaker|listener):([^{}|]*)\|([^{}|]*)\|([^{}|]*)\}", choice =>
            {
                int model = choice.Groups[1].Value == "speaker" ? speaker : listener;
                return choice.Groups[model == 0 ? 2 : model == 1 ? 3 : 4].Value;
            });
        }
    }

    public static class NpcDialogueCatalog
    {
        /// <summary>
        /// "@rpnpcd|" and the Base64 UTF-8 of English, Russian and name; a malformed or over-long one reads as three
        /// empty strings.
        /// </summary>
        public static bool ReadSnapshot(string text, out string en, out string ru, out string name)
        {
            en = ru = name = "";
            if (!text.StartsWith("@rpnpcd|", StringComparison.Ordinal)) return false;
            string[] parts = text.Split('|');
            if (text.Length > 8192 || parts.Length != 4) return true;
            try
            {
                UTF8Encoding utf8 = new UTF8Encoding(false, true);
                string[] values = parts.Skip(1).Select(part => utf8.GetString(Convert.FromBase64String(part))).ToArray();
                en = values[0];
                ru = values[1];
                name = values[2];
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException)
            {
            }
            return true;
        }
    }

    public static class NpcDialogue
    {
        internal static readonly Dictionary<string, string> EnglishEvents = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> RussianEvents = new Dictionary<string, string>();

        // The event rows of the default lines, keyed "@rpnpc|<id>", fill both tables in one read.
        static NpcDialogue()
        {
            using (Stream stream = typeof(NpcDialogue).Assembly.GetManifestResourceStream("RoleplayNPCs.DialogueDefaults.json"))
            using (JsonDocument defaults = JsonDocument.Parse(stream))
            {
                foreach (JsonElement line in defaults.RootElement.GetProperty("lines").EnumerateArray())
                {
                    string key = line.GetProperty("key").GetString();
                    if (!key.StartsWith("@rpnpc|", StringComparison.Ordinal)) continue;
                    EnglishEvents[key.Substring(7)] = line.GetProperty("en").GetString();
                    RussianEvents[key.Substring(7)] = line.GetProperty("ru").GetString();
                }
            }
        }

        // The line the mod shows: the grammar unwrapped, an event's or snapshot's text in the selected language, the grammar resolved.
        public static string Localize(string text)
        {
            int speaker = -1, listener = -1;
            NpcSpeechGrammar.Unpack(ref text, ref speaker, ref listener);
            if (text.StartsWith("@rpnpc|", StringComparison.Ordinal)) text = NpcDialogueContent._store.Snapshot(text);
            if (NpcDialogueCatalog.ReadSnapshot(text, out string en, out string ru, out string name)) text = (Localization.instance.GetSelectedLanguage() == "Russian" ? ru : en).Replace("{name}", name);
            return NpcSpeechGrammar.Resolve(text, speaker, listener);
        }
    }

    public static class NpcDialogueContent
    {
        internal static readonly ContentStore _store = new ContentStore();
    }

    internal sealed class ContentStore
    {
        // "@rpnpc|id|name" as its active content in the snapshot form; an unknown event gives "".
        internal string Snapshot(string eventText)
        {
            string[] parts = eventText.Substring(7).Split('|');
            if (!NpcDialogue.EnglishEvents.TryGetValue(parts[0], out string en) || !NpcDialogue.RussianEvents.TryGetValue(parts[0], out string ru)) return "";
            return "@rpnpcd|" + string.Join("|", new[] { en, ru, parts.Length > 1 ? parts[1] : "" }.Select(value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value))));
        }
    }

    public static class NpcResidentLogbook
    {
        public static string Text(string en, string ru)
        {
            return Localization.instance.GetSelectedLanguage() == "Russian" ? ru : en;
        }
    }

    public static class NpcInteractionMenu
    {
        private static readonly string[] Labels = { "Talk", "Follow", "Perform" };

        public static string ShortLabel(int action)
        {
            return Labels[action];
        }
    }

    public static class NpcWardrobeRpc
    {
        public static void ShowMessage(string message)
        {
            MessageHud.instance.ShowMessage(message);
        }
    }

    public static class NpcSkaldLocalization
    {
        public static void Register(Localization localization)
        {
            localization.AddWord("rpnpc_inspiration", "Inspiration");
            localization.AddWord("rpnpc_inspiration_tooltip", "A Skald's performance improves skill learning for 20 minutes. Its strength depends on the Skald's mood when the performance begins.");
        }
    }

    public static class NpcSummoningScroll
    {
        public static void Localize(Localization localization)
        {
            localization.AddWord("rpnpc_scroll_name", "Settlement Charter");
            localization.AddWord("rpnpc_scroll_description", "A reusable scroll for summoning residents and keeping their logbook. Use from inventory or hotbar. Server administrators only.");
        }
    }

    public class NpcWardrobe : MonoBehaviour
    {
    }
}
