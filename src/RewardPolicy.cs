/*
 * Builds a check per relic id from the MoreRelics registry, reached through reflection, and
 * answers whether a reward may be offered. Bind must run before Allows is useful, and each call
 * replaces every rule. Each check re-reads the entry's Def and Available on every call, so later
 * changes in the other mod are seen. Any failure while binding empties the table, and each id
 * without a rule is allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WeeklyContracts
{
    internal static class RewardPolicy
    {
        /// <summary>
        /// Keyed by relic id; a later registry entry with the same id overwrites the earlier rule.
        /// </summary>
        private static readonly Dictionary<string, Func<bool>> rules = new Dictionary<string, Func<bool>>();

        internal static void Bind(Assembly assembly, Action<string> warn)
        {
            // Clearing first means a failed or null bind never leaves rules from an earlier
            // assembly in place.
            rules.Clear();
            if (assembly == null)
            {
                return; // A removed runtime dependency must leave native offer eligibility intact.
            }
            try
            {
                // Passing true makes a missing type throw, which the outer catch turns into the
                // native fallback.
                Type owner = assembly.GetType("MoreRelics.Registry", true);
                FieldInfo field = owner.GetField("Entries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                IEnumerable entries = field?.GetValue(null) as IEnumerable;
                if (entries == null)
                {
                    throw new MissingFieldException("Registry.Entries");
                }
                IEnumerator iterator = entries.GetEnumerator();
                try
                {
                    while (iterator.MoveNext())
                    {
                        object row = iterator.Current;
                        Type rowType = row.GetType();
                        PropertyInfo defProperty = rowType.GetProperty("Def");
                        object def = defProperty?.GetValue(row);
                        Type defType = def?.GetType();
                        string id = defType?.GetField("id")?.GetValue(def) as string;
                        FieldInfo bossOnly = defType?.GetField("bossOnly");
                        PropertyInfo available = rowType.GetProperty("Available");
                        // One malformed row aborts the whole bind rather than binding a partial
                        // set.
                        if (string.IsNullOrEmpty(id) || bossOnly?.FieldType != typeof(bool) || available?.PropertyType != typeof(bool))
                        {
                            throw new MissingMemberException(rowType.FullName);
                        }
                        // Declared inside the loop so each rule captures its own row, members and
                        // reported flag.
                        bool reported = false;
                        rules[id] = delegate
                        {
                            try
                            {
                                // Offerable only when bossOnly is false and Available is true, so
                                // bossOnly false with Available true yields true.
                                return (bool)bossOnly.GetValue(defProperty.GetValue(row)) == false &&
                                    (bool)available.GetValue(row);
                            }
                            catch (Exception error)
                            {
                                if (!reported)
                                {
                                    warn("Cannot check " + id + ". Skipping this reward. " + error.GetBaseException().Message);
                                }
                                reported = true;
                                return false; // Uncertain reward metadata must not reach later offer days.
                            }
                        };
                    }
                }
                finally
                {
                    (iterator as IDisposable)?.Dispose();
                }
            }
            catch (Exception error)
            {
                rules.Clear();
                warn("MoreRelics metadata unavailable. Using native reward rules. " + error.Message);
            }
        }

        internal static bool Allows(string id)
        {
            return !rules.TryGetValue(id, out Func<bool> allows) || allows();
        }
    }
}
