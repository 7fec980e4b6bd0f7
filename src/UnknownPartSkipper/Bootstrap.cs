/*
 * Installs Harmony prefixes on craft-loading methods and on public ProtoVessel constructors that
 * take a ConfigNode, so a craft naming parts the game has not loaded can be held back or stripped.
 * Start patches every matching overload with GenericPrefix. GenericPrefix takes the first
 * ConfigNode argument and asks CraftCleaner for unknown part names. Constructors are cleaned and
 * allowed to run at once. Methods are suppressed, their call is stored in the pending fields, and
 * a dialog is shown. OK drops the stored call, while Load Anyway sets bypass and re-invokes it, so
 * the prefix runs a second time, cleans the node and lets the original proceed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace UnknownPartSkipper
{
    /// <summary>
    /// Runs once, on the first visit to the main menu; DontDestroyOnLoad in Start keeps the object
    /// alive across later scenes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// One-shot flag set by OnLoadAnyway just before the reflective retry. The next prefix call
        /// with a ConfigNode argument consumes it, cleans instead of prompting, and resets it.
        /// </summary>
        private static bool bypass = false;
        /// <summary>
        /// Looked up by name and binding flags, so GenericPrefix must stay private, static and
        /// named exactly this.
        /// </summary>
        private static MethodInfo prefixMI = typeof(Bootstrap).GetMethod(
            "GenericPrefix",
            BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Single slot holding the suppressed call until a dialog button is pressed. A second
        /// detection before then overwrites it, so only the latest load can be resumed.
        /// </summary>
        private static MethodBase pendingMethod;
        private static object pendingInstance;
        private static object[] pendingArgs;

        private void Start()
        {
            DontDestroyOnLoad(this);
            Debug.Log("[UnknownPartSkipper] Bootstrap starting…");

            try
            {
                var harmony = new Harmony("modder.unknownpartskipper");
                int total = 0;

                // For each candidate type, find every method with the right name
                // and patch it. That covers overloads we don't know the signatures of.
                total += PatchAllMethodsNamed(harmony,
                    typeof(ShipConstruct), "LoadShip");

                total += PatchAllMethodsNamed(harmony,
                    typeof(ShipConstruction), "LoadShip");

                total += PatchAllMethodsNamed(harmony,
                    typeof(EditorLogic), "LoadShip");
                total += PatchAllMethodsNamed(harmony,
                    typeof(EditorLogic), "LoadShipFromFile");

                total += PatchAllMethodsNamed(harmony,
                    typeof(ShipTemplate), "LoadShipNode");

                // ProtoVessel: only constructors that take a ConfigNode are patched.
                total += PatchAllCtorsWithConfigNode(harmony, typeof(ProtoVessel));

                Debug.Log("[UnknownPartSkipper] Total patches applied: " + total);
            }
            catch (Exception ex)
            {
                Debug.LogError("[UnknownPartSkipper] Bootstrap failed: " + ex);
            }
        }

        /// <summary>
        /// Patches each method of t whose name matches, which covers all overloads; DeclaredOnly
        /// leaves out inherited methods. A method Harmony refuses is logged and skipped, and the
        /// result counts only successful patches.
        /// </summary>
        private static int PatchAllMethodsNamed(Harmony h, Type t, string name)
        {
            int count = 0;
            try
            {
                MethodInfo[] methods = t.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.Instance |
                    BindingFlags.DeclaredOnly);

                foreach (MethodInfo m in methods)
                {
                    if (m.Name != name) continue;
                    try
                    {
                        h.Patch(m, prefix: new HarmonyMethod(prefixMI));
                        Debug.Log("[UPS] Patched " + t.Name + "." + m.Name +
                            "(" + ArgList(m.GetParameters()) + ")");
                        count++;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[UPS] Skip " + t.Name + "." + m.Name +
                            ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[UPS] Could not enumerate " + t.Name +
                    ": " + ex.Message);
            }
            return count;
        }

        private static int PatchAllCtorsWithConfigNode(Harmony h, Type t)
        {
            int count = 0;
            try
            {
                // GetConstructors with no flags yields public instance constructors only. Each one
                // with at least one ConfigNode parameter gets the same prefix.
                ConstructorInfo[] ctors = t.GetConstructors();
                foreach (ConstructorInfo c in ctors)
                {
                    ParameterInfo[] ps = c.GetParameters();
                    bool hasConfigNode = false;
                    foreach (ParameterInfo p in ps)
                    {
                        if (p.ParameterType == typeof(ConfigNode))
                        {
                            hasConfigNode = true;
                            break;
                        }
                    }
                    if (!hasConfigNode) continue;

                    try
                    {
                        h.Patch(c, prefix: new HarmonyMethod(prefixMI));
                        Debug.Log("[UPS] Patched " + t.Name + "..ctor(" +
                            ArgList(ps) + ")");
                        count++;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[UPS] Ctor patch skip on " +
                            t.Name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[UPS] Could not enumerate ctors of " + t.Name +
                    ": " + ex.Message);
            }
            return count;
        }

        /// <summary>
        /// Renders parameter types for the log; for example, a (ConfigNode, Boolean) signature
        /// becomes "ConfigNode, Boolean". A null or empty array gives an empty string.
        /// </summary>
        private static string ArgList(ParameterInfo[] pars)
        {
            if (pars == null || pars.Length == 0) return "";
            string[] parts = new string[pars.Length];
            for (int i = 0; i < pars.Length; i++)
                parts[i] = pars[i].ParameterType.Name;
            return string.Join(", ", parts);
        }

        // =====================================================================
        // Generic prefix. Works for any method/ctor with a ConfigNode param.
        //
        // Returns false (suppressing the original) while pending, so the ship
        // doesn't load until the user picks. "Load Without Unknown Parts" then
        // sets bypass and re-invokes the original via Reflection, which cleans.
        // =====================================================================
        private static bool GenericPrefix(MethodBase __originalMethod,
                                          object __instance,
                                          object[] __args)
        {
            try
            {
                // Harmony fills __originalMethod, __instance and __args by these parameter names.
                // Returning true lets the original run, so a call with no arguments passes
                // straight through.
                if (__args == null) return true;

                ConfigNode rootNode = null;
                // Only the first ConfigNode argument is inspected and cleaned; calls with none run
                // untouched.
                foreach (object a in __args)
                {
                    ConfigNode cn = a as ConfigNode;
                    if (cn != null)
                    {
                        rootNode = cn;
                        break;
                    }
                }
                if (rootNode == null) return true;

                // This is the re-entry from OnLoadAnyway. The flag is cleared first so later loads
                // prompt again, and the node is cleaned in place before the original reads it.
                if (bypass)
                {
                    bypass = false;
                    CraftCleaner.Clean(rootNode);
                    return true;
                }

                List<string> unknowns = CraftCleaner.FindUnknownParts(rootNode);
                if (unknowns.Count == 0) return true;

                // Constructors are never deferred: their node is cleaned at once and construction
                // continues, so only methods reach the dialog.
                if (__originalMethod is ConstructorInfo)
                {
                    CraftCleaner.Clean(rootNode);
                    return true;
                }

                // The args array itself is stored, so the retry passes the same ConfigNode object
                // that the prefix will then clean.
                pendingMethod = __originalMethod;
                pendingInstance = __instance;
                pendingArgs = __args;

                Debug.Log("[UPS] Unknown parts detected on " +
                    __originalMethod.DeclaringType.Name + "." +
                    __originalMethod.Name + ": " + string.Join(", ", unknowns.ToArray()));

                ShowUnknownPartsDialog(unknowns);
                // Skips the original; under Harmony the caller receives the default value of the
                // return type.
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogError("[UPS] Prefix exception: " + ex);
                return true;
            }
        }

        private static void ShowUnknownPartsDialog(List<string> unknowns)
        {
            try
            {
                string list = "";
                for (int i = 0; i < unknowns.Count; i++)
                    list += "  • " + unknowns[i] + "\n";

                string msg = "This craft references parts that aren't installed:\n\n" +
                             list + "\nPick an option:";

                // By the time either button is pressed the prefix has already returned, so both
                // callbacks act only on the stored pending call.
                MultiOptionDialog dlg = new MultiOptionDialog(
                    "UPSUnknownPartsDialog",
                    msg,
                    "Loading Failed — Unknown Parts",
                    HighLogic.UISkin,
                    new DialogGUIButton("OK", OnOK, true),
                    new DialogGUIButton("Load Without Unknown Parts Anyway", OnLoadAnyway, true));

                PopupDialog.SpawnPopupDialog(
                    new Vector2(0.5f, 0.5f),
                    new Vector2(0.5f, 0.5f),
                    dlg, false, HighLogic.UISkin, true, "");
            }
            catch (Exception ex)
            {
                Debug.LogError("[UPS] Dialog spawn failed: " + ex);
            }
        }

        /// <summary>
        /// Discards the stored call, so the craft stays unloaded.
        /// </summary>
        private static void OnOK()
        {
            pendingMethod = null;
            pendingInstance = null;
            pendingArgs = null;
        }

        private static void OnLoadAnyway()
        {
            if (pendingMethod == null) return;

            // The slot is copied and cleared before invoking, so a call stored by the prefix
            // during the retry is not wiped afterwards.
            MethodBase m = pendingMethod;
            object inst = pendingInstance;
            object[] args = pendingArgs;
            pendingMethod = null;
            pendingInstance = null;
            pendingArgs = null;

            try
            {
                // Set immediately before Invoke so the prefix on the patched method sees it during
                // this call. If Invoke throws, the flag is reset so the next load still prompts.
                bypass = true;
                m.Invoke(inst, args);
                Debug.Log("[UPS] Re-invoked " + m.DeclaringType.Name + "." +
                    m.Name + " after Load Anyway.");
            }
            catch (Exception ex)
            {
                Debug.LogError("[UPS] Retry failed: " + ex);
                bypass = false;
            }
        }
    }
}
