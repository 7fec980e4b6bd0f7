/*
 * Finds and removes PART subnodes of a craft ConfigNode whose part name PartLoader does not know,
 * then repairs the kept parts so their links stay consistent. FindUnknownParts only reports
 * distinct names. Clean collects every identifier string of each unknown part and strips those
 * strings from the attachment, symmetry and link values of kept parts. It then renumbers parent
 * and root indices to fit the shortened list and deletes the unknown nodes last. Both methods do
 * nothing when PartLoader has no parts loaded, and both name parts through ExtractBaseName, so
 * they agree on which parts are unknown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnknownPartSkipper
{
    public static class CraftCleaner
    {
        /// <summary>
        /// Returns each unknown base name once, in order of first appearance; for example, parts a,
        /// x, x, b with x and b unknown give [x, b].
        /// </summary>
        public static List<string> FindUnknownParts(ConfigNode root)
        {
            List<string> result = new List<string>();
            if (root == null) return result;

            // An empty or unset part list yields nothing, instead of flagging every part.
            if (PartLoader.LoadedPartsList == null ||
                PartLoader.LoadedPartsList.Count == 0)
                return result;

            ConfigNode[] parts = root.GetNodes("PART");
            if (parts == null) return result;

            HashSet<string> seen = new HashSet<string>();
            foreach (ConfigNode p in parts)
            {
                string name = ExtractBaseName(p);
                // Nodes with neither a part value nor a name value are skipped and never reported.
                if (name == null) continue;
                if (PartLoader.getPartInfoByName(name) != null) continue;
                if (seen.Add(name)) result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Edits root in place and returns how many PART nodes were removed. Returns 0 when nothing
        /// was unknown or nothing could be checked.
        /// </summary>
        public static int Clean(ConfigNode root)
        {
            if (root == null) return 0;

            if (PartLoader.LoadedPartsList == null ||
                PartLoader.LoadedPartsList.Count == 0)
            {
                return 0;
            }

            // Snapshot in original order: all index math below refers to it, and nodes are
            // detached only at the end so these indices stay valid.
            ConfigNode[] parts = root.GetNodes("PART");
            if (parts == null || parts.Length == 0) return 0;

            List<int> unknownIndices = new List<int>();
            HashSet<string> deadRefs = new HashSet<string>();
            HashSet<string> removedNames = new HashSet<string>();

            for (int i = 0; i < parts.Length; i++)
            {
                ConfigNode pn = parts[i];
                string baseName = ExtractBaseName(pn);
                if (baseName == null) continue;
                if (PartLoader.getPartInfoByName(baseName) != null) continue;

                unknownIndices.Add(i);
                removedNames.Add(baseName);

                // Every identifier an unknown part may be referenced by is collected, including
                // the name_cid, name_persistentId and name_uid forms. Matching later is by exact
                // string, so any kept value equal to one of these counts as dead.
                string partVal = pn.GetValue("part");
                if (!string.IsNullOrEmpty(partVal)) deadRefs.Add(partVal);

                string pidVal = pn.GetValue("persistentId");
                if (!string.IsNullOrEmpty(pidVal)) deadRefs.Add(pidVal);

                string cidVal = pn.GetValue("cid");
                if (!string.IsNullOrEmpty(cidVal)) deadRefs.Add(cidVal);

                string uidVal = pn.GetValue("uid");
                if (!string.IsNullOrEmpty(uidVal)) deadRefs.Add(uidVal);

                string nameVal = pn.GetValue("name");
                if (!string.IsNullOrEmpty(nameVal))
                {
                    if (!string.IsNullOrEmpty(cidVal)) deadRefs.Add(nameVal + "_" + cidVal);
                    if (!string.IsNullOrEmpty(pidVal)) deadRefs.Add(nameVal + "_" + pidVal);
                    if (!string.IsNullOrEmpty(uidVal)) deadRefs.Add(nameVal + "_" + uidVal);
                }
            }

            if (unknownIndices.Count == 0) return 0;

            HashSet<int> removalSet = new HashSet<int>(unknownIndices);

            // Only kept parts are scrubbed; removed parts are deleted anyway.
            for (int i = 0; i < parts.Length; i++)
            {
                if (removalSet.Contains(i)) continue;
                ScrubReferences(parts[i], deadRefs);
            }

            // Example: four parts, part 1 removed, part 1's parent is 0. The map is {0:0, 1:-1,
            // 2:1, 3:2}, and the loop then sets map[1] to map[0] = 0. So a child of part 1 now
            // points at 0, and part 3's parent 2 becomes 1.
            Dictionary<int, int> indexMap = BuildIndexMap(parts.Length, removalSet);
            // A removed part hands its children on to its nearest kept parent;
            // a removed root hands them, and its place, to the first part kept.
            foreach (int idx in unknownIndices)
            {
                int keptIdx = KeptParentIndex(parts, idx, removalSet);
                // When every part is removed, KeptParentIndex returns parts.Length and the entry
                // stays -1.
                if (keptIdx < parts.Length) indexMap[idx] = indexMap[keptIdx];
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (removalSet.Contains(i)) continue;
                RemapParentIndex(parts[i], indexMap);
            }

            // The craft's root value is moved to its part's new index, and non-numeric or unmapped
            // values are left alone. If the root part was removed, the value points at its
            // replacement, which gets parent -1.
            string rootVal = root.GetValue("root");
            if (rootVal != null)
            {
                int rootIdx;
                if (int.TryParse(rootVal, out rootIdx) &&
                    rootIdx >= 0 && indexMap.ContainsKey(rootIdx))
                {
                    int newIdx;
                    indexMap.TryGetValue(rootIdx, out newIdx);
                    root.RemoveValue("root");
                    root.AddValue("root", newIdx.ToString());
                    if (removalSet.Contains(rootIdx) && newIdx >= 0)
                    {
                        ConfigNode newRoot = parts[KeptParentIndex(parts, rootIdx, removalSet)];
                        newRoot.RemoveValue("parent");
                        newRoot.AddValue("parent", "-1");
                    }
                }
            }

            // Detached only now, after every index has been read from the snapshot.
            foreach (int idx in unknownIndices)
                root.RemoveNode(parts[idx]);

            string namesJoined = string.Join(", ",
                new List<string>(removedNames).ToArray());
            Debug.Log("[UPS] Cleaned " + unknownIndices.Count +
                " unknown part(s) + scrubbed refs: " + namesJoined);

            ScreenMessages.PostScreenMessage(
                "[UnknownPartSkipper] Loaded without " + unknownIndices.Count +
                " unknown part(s).", 5f, ScreenMessageStyle.UPPER_LEFT);

            return unknownIndices.Count;
        }

        /// <summary>
        /// Build a map from original PART index -> new index after removals.
        /// Removed parts map to -1 (sentinel).
        /// </summary>
        private static Dictionary<int, int> BuildIndexMap(int total, HashSet<int> removed)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            // next counts the kept parts seen so far, which gives each kept part its position in
            // the shortened list.
            int next = 0;
            for (int i = 0; i < total; i++)
            {
                if (removed.Contains(i))
                {
                    map[i] = -1;
                }
                else
                {
                    map[i] = next;
                    next++;
                }
            }
            return map;
        }

        /// <summary>
        /// Original index of the nearest kept part above a removed one, or of
        /// the first part kept when none is above it (parts.Length if none is).
        /// </summary>
        private static int KeptParentIndex(ConfigNode[] parts, int idx, HashSet<int> removed)
        {
            // Climbs parent values while the current part is removed, for at most parts.Length
            // steps so a parent cycle cannot loop forever. A missing, non-numeric, negative or
            // out-of-range parent ends the climb.
            for (int n = 0; n < parts.Length && removed.Contains(idx); n++)
            {
                int up;
                if (!int.TryParse(parts[idx].GetValue("parent"), out up) ||
                    up < 0 || up >= parts.Length)
                    break;
                idx = up;
            }
            if (!removed.Contains(idx)) return idx;

            // Fallback scan: with parts 0 and 1 removed it returns 2; with all removed it stops at
            // parts.Length.
            idx = 0;
            while (removed.Contains(idx)) idx++;
            return idx;
        }

        private static void RemapParentIndex(ConfigNode pn, Dictionary<int, int> indexMap)
        {
            // Missing, non-numeric or negative parents are kept as they are; -1 marks the root
            // part.
            string pStr = pn.GetValue("parent");
            if (pStr == null) return;

            int oldParent;
            if (!int.TryParse(pStr, out oldParent)) return;
            if (oldParent < 0) return; // -1 already = root

            int newParent;
            if (!indexMap.TryGetValue(oldParent, out newParent))
                return;

            pn.RemoveValue("parent");
            pn.AddValue("parent", newParent.ToString());
        }

        private static void ScrubReferences(ConfigNode pn, HashSet<string> deadRefs)
        {
            // attN and srfN entries keep their place with the target set to -1, while sym and link
            // entries naming a dead part are dropped; a dead attached_to becomes -1.
            ScrubAttachmentValues(pn, "attN", deadRefs);
            ScrubAttachmentValues(pn, "srfN", deadRefs);

            RemoveValuesIn(pn, "sym", deadRefs);
            RemoveValuesIn(pn, "link", deadRefs);

            string at = pn.GetValue("attached_to");
            if (at != null && deadRefs.Contains(at.Trim()))
            {
                pn.RemoveValue("attached_to");
                pn.AddValue("attached_to", "-1");
            }
        }

        private static void ScrubAttachmentValues(ConfigNode pn,
                                                  string key,
                                                  HashSet<string> deadRefs)
        {
            // Values are snapshotted, all removed, then re-added in their original order. Entries
            // without a comma pass through unchanged. Others are rewritten with one space after
            // the comma; for example, "top,12" with 12 dead becomes "top, -1".
            string[] vals = pn.GetValues(key);
            if (vals == null || vals.Length == 0) return;

            while (pn.GetValue(key) != null)
                pn.RemoveValue(key);

            foreach (string v in vals)
            {
                int comma = v.IndexOf(',');
                if (comma < 0) { pn.AddValue(key, v); continue; }

                string attNode = v.Substring(0, comma).Trim();
                string target = v.Substring(comma + 1).Trim();
                if (deadRefs.Contains(target)) target = "-1";
                pn.AddValue(key, attNode + ", " + target);
            }
        }

        private static void RemoveValuesIn(ConfigNode pn, string key,
                                           HashSet<string> deadRefs)
        {
            string[] vals = pn.GetValues(key);
            if (vals == null || vals.Length == 0) return;

            while (pn.GetValue(key) != null)
                pn.RemoveValue(key);

            // The comparison uses the trimmed value, but a kept entry is re-added exactly as it
            // was.
            foreach (string v in vals)
                if (!deadRefs.Contains(v.Trim()))
                    pn.AddValue(key, v);
        }

        /// <summary>
        /// Takes the part value and strips a trailing underscore plus unsigned number. For example,
        /// tankA_123 gives tankA, while a_b and _123 stay whole because the suffix is not numeric
        /// or the underscore comes first. Without a part value the name value is used, and the
        /// result is null when neither exists.
        /// </summary>
        private static string ExtractBaseName(ConfigNode partNode)
        {
            string v = partNode.GetValue("part");
            if (v != null)
            {
                int us = v.LastIndexOf('_');
                if (us > 0)
                {
                    string suffix = v.Substring(us + 1);
                    uint ignored;
                    if (uint.TryParse(suffix, out ignored))
                        return v.Substring(0, us);
                }
                return v;
            }
            return partNode.GetValue("name");
        }
    }
}
