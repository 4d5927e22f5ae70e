/*
 * Uses Harmony to hook methods of the RoleplayNPCs assembly and the inventory GUI, so that
 * selected English UI strings are replaced with output from a TranslationBridge. Install must run
 * first: it stores the bridge and warning sink, reloads the accepted text pairs and wardrobe
 * message keys from embedded JSON, and then applies every patch. Each step runs inside Guard, so a
 * route that throws is skipped from then on and is reported once. Button labels changed on
 * wardrobe containers are recorded so they can be reverted later. Clear reverts them, nulls the
 * bridge so every hook returns early, and re-runs the two word registrations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using LandeRen.Core;
using LandeRen.TranslationLoader;
using UnityEngine;

namespace LandeRen.RoleplayNPCsAdapter
{
    public static class RoleplayUiPatches
    {
        /// <summary>
        /// Routes that have thrown once. Guard skips them until Install clears the set.
        /// </summary>
        private static readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// Keys built by CatalogTranslationIndex.Pair from the en and ru columns. TextPostfix acts
        /// only when its two arguments form one of these keys.
        /// </summary>
        private static readonly HashSet<string> textPairs = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Exact message strings that MessagePrefix translates. Any other message passes through
        /// unchanged.
        /// </summary>
        private static readonly HashSet<string> wardrobeMessages = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each relabelled button text widget to its original and translated text, so
        /// RestoreButtons can revert only labels that still show the translation.
        /// </summary>
        private static readonly Dictionary<Component, Tuple<string, string>> buttonText = new Dictionary<Component, Tuple<string, string>>();
        private static TranslationBridge bridge;
        /// <summary>
        /// Set together with current and title in the wardrobe-header guard. ContainerPostfix is
        /// patched only after all three resolve.
        /// </summary>
        private static Type wardrobe;
        private static FieldInfo current;
        private static FieldInfo title;
        /// <summary>
        /// Kept so Clear can re-run the registrations. They stay null if the initial-words guard
        /// failed.
        /// </summary>
        private static MethodInfo registerSkald;
        private static MethodInfo registerScroll;
        private static Action<string> warning;

        /// <summary>
        /// Null while Localization.instance does not exist, so every "Hungarian" comparison fails
        /// and no header is changed.
        /// </summary>
        private static string Language
        {
            get
            {
                Localization localization = Localization.instance;
                return localization == null ? null : localization.GetSelectedLanguage();
            }
        }

        /// <summary>
        /// Replaces only the exact default title. For example, Header(true, "Hungarian", "NPC
        /// wardrobe", X) returns X, while a container titled "Chest" keeps "Chest".
        /// </summary>
        public static string Header(bool isWardrobe, string language, string existing, string translated)
        {
            return isWardrobe && language == "Hungarian" && existing == "NPC wardrobe" ? translated : existing;
        }

        /// <summary>
        /// A failing route logs only the exception type name, once, because later calls with the
        /// same route return before running the action.
        /// </summary>
        private static void Guard(string route, Action action)
        {
            if (failed.Contains(route)) return;
            try { action(); }
            catch (Exception error)
            {
                failed.Add(route);
                if (warning != null) warning("RoleplayNPCsAdapter UI fallback (" + route + "): " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Throwing here when the return type differs or the target has no method body makes Guard
        /// disable the route "type.name" instead of patching a changed signature. The hook is a
        /// private static method of this class looked up by name, and prefix selects the Harmony
        /// slot.
        /// </summary>
        private static void Patch(Harmony harmony, Assembly assembly, string type, string name, string patch, bool prefix, Type result, params Type[] args)
        {
            Guard(type + "." + name, delegate
            {
                MethodInfo target = TranslationBridge.Method(assembly, type, name, args);
                if (target.ReturnType != result || target.GetMethodBody() == null) throw new MissingMethodException(name);
                HarmonyMethod hook = new HarmonyMethod(typeof(RoleplayUiPatches).GetMethod(patch, BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(target, prefix ? hook : null, prefix ? null : hook);
            });
        }

        /// <summary>
        /// The bridge and warning are set before patching because the hooks read them. The sets are
        /// cleared so a repeated Install reloads them. The two JSON reads sit outside Guard, so an
        /// exception there leaves Install before any patch is applied.
        /// </summary>
        public static void Install(Harmony harmony, Assembly assembly, TranslationBridge translator, Action<string> warn)
        {
            bridge = translator;
            warning = warn;
            failed.Clear();
            textPairs.Clear();
            wardrobeMessages.Clear();
            foreach (JToken line in CatalogTranslationIndex.Read(typeof(RoleplayUiPatches).Assembly, "LandeRen.ui-pairs.json")["lines"]) textPairs.Add(CatalogTranslationIndex.Pair((string)line["en"], (string)line["ru"]));
            foreach (JToken key in CatalogTranslationIndex.Read(typeof(RoleplayUiPatches).Assembly, "LandeRen.wardrobe-messages.json")["keys"]) wardrobeMessages.Add((string)key);
            Patch(harmony, assembly, "RoleplayNPCs.NpcResidentLogbook", "Text", nameof(TextPostfix), false, typeof(string), typeof(string), typeof(string));
            Patch(harmony, assembly, "RoleplayNPCs.NpcInteractionMenu", "ShortLabel", nameof(LabelPostfix), false, typeof(string), typeof(int));
            Patch(harmony, assembly, "RoleplayNPCs.NpcWardrobeRpc", "ShowMessage", nameof(MessagePrefix), true, typeof(void), typeof(string));
            Patch(harmony, assembly, "RoleplayNPCs.NpcSkaldLocalization", "Register", nameof(SkaldPostfix), false, typeof(void), typeof(Localization));
            Patch(harmony, assembly, "RoleplayNPCs.NpcSummoningScroll", "Localize", nameof(ScrollPostfix), false, typeof(void), typeof(Localization));
            // Validates the shapes of the InventoryGui members before patching: the current
            // container must be a Component, and the title object must expose a string "text"
            // property.
            Guard("wardrobe-header-install", delegate
            {
                wardrobe = assembly.GetType("RoleplayNPCs.NpcWardrobe", true);
                if (!typeof(Component).IsAssignableFrom(wardrobe)) throw new InvalidOperationException("Wardrobe component changed.");
                Type gui = AccessTools.TypeByName("InventoryGui");
                Type player = AccessTools.TypeByName("Player");
                current = AccessTools.Field(gui, "m_currentContainer");
                title = AccessTools.Field(gui, "m_containerName");
                MethodInfo update = AccessTools.Method(gui, "UpdateContainer", new[] { player });
                if (current == null || title == null || update == null || update.ReturnType != typeof(void) || !typeof(Component).IsAssignableFrom(current.FieldType) || title.FieldType.GetProperty("text") == null || title.FieldType.GetProperty("text").PropertyType != typeof(string)) throw new MissingMemberException("Container presentation contract changed.");
                harmony.Patch(update, null, new HarmonyMethod(typeof(RoleplayUiPatches).GetMethod(nameof(ContainerPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
            });
            // Register and Localize may have run before their postfixes existed. Invoking them
            // statically now lets SkaldPostfix and ScrollPostfix add words to the existing
            // Localization.
            Guard("initial-words", delegate
            {
                registerSkald = TranslationBridge.Method(assembly, "RoleplayNPCs.NpcSkaldLocalization", "Register", typeof(Localization));
                registerScroll = TranslationBridge.Method(assembly, "RoleplayNPCs.NpcSummoningScroll", "Localize", typeof(Localization));
                if (Localization.instance != null) { registerSkald.Invoke(null, new object[] { Localization.instance }); registerScroll.Invoke(null, new object[] { Localization.instance }); }
            });
        }

        /// <summary>
        /// The two string arguments are matched as a pair. The Close pair uses a dedicated
        /// translation key, and other pairs use their English text as the key. If Translate throws,
        /// the result stays original because translated starts as original.
        /// </summary>
        private static void TextPostfix(string __0, string __1, ref string __result)
        {
            if (bridge == null || __0 == null || __1 == null || !textPairs.Contains(CatalogTranslationIndex.Pair(__0, __1))) return;
            string original = __result;
            string translated = original;
            Guard("logbook", delegate { translated = bridge.Translate(__0 == "Close" && __1 == "Закрыть" ? "#ui:logbook:close-button" : __0, Language, original); });
            __result = translated;
        }

        /// <summary>
        /// Only the exact label "Perform" is translated. Labels for every other index are left
        /// untouched.
        /// </summary>
        private static void LabelPostfix(ref string __result)
        {
            if (__result != "Perform" || bridge == null) return;
            string value = __result;
            Guard("perform", delegate { value = bridge.Translate("Perform", Language, value); });
            __result = value;
        }

        /// <summary>
        /// As a prefix, this rewrites the argument before ShowMessage runs, so the original method
        /// displays the translated text. The message serves as both the key and the fallback.
        /// </summary>
        private static void MessagePrefix(ref string __0)
        {
            if (bridge == null || __0 == null || !wardrobeMessages.Contains(__0)) return;
            string value = __0;
            Guard("wardrobe-message", delegate { value = bridge.Translate(value, Language, value); });
            __0 = value;
        }

        /// <summary>
        /// Runs after each UpdateContainer. Restoring first means labels changed for a wardrobe
        /// revert when another container or language is shown. The header is written only when it
        /// differs from the current text.
        /// </summary>
        private static void ContainerPostfix(object __instance)
        {
            if (bridge == null) return;
            Guard("wardrobe-header", delegate
            {
                RestoreButtons();
                if (Language != "Hungarian") return;
                Component active = current.GetValue(__instance) as Component;
                if (active == null || active.GetComponent(wardrobe) == null) return;
                object ui = title.GetValue(__instance);
                if (ui == null) return;
                PropertyInfo text = ui.GetType().GetProperty("text");
                string existing = (string)text.GetValue(ui, null);
                string translated = Header(true, Language, existing, bridge.Translate("NPC wardrobe", Language, "NPC wardrobe"));
                if (translated != existing) text.SetValue(ui, translated, null);
                SetButton(__instance, "m_takeAllButton", "#ui:wardrobe:take-all");
                SetButton(__instance, "m_stackAllButton", "#ui:wardrobe:stack-all");
            });
        }

        /// <summary>
        /// Takes the first TMP_Text under the button, including inactive children. The existing
        /// text is recorded as the original only when the translation differs from it. Because
        /// RestoreButtons ran first, this value is the untranslated label.
        /// </summary>
        private static void SetButton(object gui, string field, string key)
        {
            FieldInfo buttonField = AccessTools.Field(gui.GetType(), field);
            Component button = buttonField == null ? null : buttonField.GetValue(gui) as Component;
            Type label = AccessTools.TypeByName("TMPro.TMP_Text");
            if (button == null || label == null) return;
            Component widget = button.GetComponentInChildren(label, true);
            if (widget == null) return;
            PropertyInfo text = widget.GetType().GetProperty("text");
            string existing = (string)text.GetValue(widget, null);
            string translated = bridge.Translate(key, Language, existing);
            if (existing == translated) return;
            buttonText[widget] = Tuple.Create(existing, translated);
            text.SetValue(widget, translated, null);
        }

        /// <summary>
        /// Reverts a label only if it still equals the stored translation, so text changed since
        /// then is kept. Destroyed Unity objects compare equal to null and are skipped. The map is
        /// emptied in every case.
        /// </summary>
        private static void RestoreButtons()
        {
            foreach (KeyValuePair<Component, Tuple<string, string>> row in buttonText)
            {
                if (row.Key == null) continue;
                PropertyInfo text = row.Key.GetType().GetProperty("text");
                if ((string)text.GetValue(row.Key, null) == row.Value.Item2) text.SetValue(row.Key, row.Value.Item1, null);
            }
            buttonText.Clear();
        }

        /// <summary>
        /// keys is a flat list of localization key and English text pairs. The English text is both
        /// the translation key and the fallback. For example, ("rpnpc_inspiration", "Inspiration")
        /// becomes AddWord("rpnpc_inspiration", Translate("Inspiration", ...)). Nothing is added
        /// unless Hungarian is selected.
        /// </summary>
        private static void Words(Localization localization, string route, params string[] keys)
        {
            if (bridge == null || localization == null || localization.GetSelectedLanguage() != "Hungarian") return;
            Guard(route, delegate
            {
                MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
                for (int at = 0; at < keys.Length; at += 2) add.Invoke(localization, new object[] { keys[at], bridge.Translate(keys[at + 1], "Hungarian", keys[at + 1]) });
            });
        }

        private static void SkaldPostfix(Localization __0)
        {
            Words(__0, "skald", "rpnpc_inspiration", "Inspiration", "rpnpc_inspiration_tooltip", "A Skald's performance improves skill learning for 20 minutes. Its strength depends on the Skald's mood when the performance begins.");
        }

        private static void ScrollPostfix(Localization __0)
        {
            // Falls back to Localization.instance when the argument is null.
            Words(__0 == null ? Localization.instance : __0, "scroll", "rpnpc_scroll_name", "Settlement Charter", "rpnpc_scroll_description", "A reusable scroll for summoning residents and keeping their logbook. Use from inventory or hotbar. Server administrators only.");
        }

        /// <summary>
        /// The patches stay installed, but a null bridge makes every hook return early.
        /// </summary>
        public static void Clear()
        {
            Guard("restore-buttons", RestoreButtons);
            bridge = null;
            // With the bridge null, the re-run registrations trigger postfixes that add nothing.
            // Any translated words stay replaced only if Register and Localize write their own
            // words. The ?. skips registrations that were never resolved.
            Guard("restore-words", delegate
            {
                if (Localization.instance != null) { registerSkald?.Invoke(null, new object[] { Localization.instance }); registerScroll?.Invoke(null, new object[] { Localization.instance }); }
            });
        }
    }
}
