/*
 * Builds per-id reward checks by reflecting over another assembly's relic registry and answers
 * whether an id may be granted. Bind empties the table, walks the static Entries collection and
 * stores one closure per entry id. Allows reads that table, so an id without a rule is allowed.
 * Any failure while binding discards every rule.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using SuperFantasyKingdom;

namespace WeeklyContracts{
internal static class RewardPolicy{
	static readonly Dictionary<string,Func<bool>>rules=new Dictionary<string,Func<bool>>();
	internal static void Bind(Assembly assembly,Action<string>warn){
		rules.Clear();
		if(assembly==null)return;
		try{
			var registry=assembly.GetType("MoreRelics.Registry",true);
			var entriesField=registry.GetField("Entries",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
			var entries=entriesField?.GetValue(null) as System.Collections.IEnumerable;
			if(entries==null)throw new MissingFieldException("Registry.Entries");
			foreach(var original in entries){
				var type=original.GetType();
				var definitionProperty=type.GetProperty("Def");
				var definition=definitionProperty?.GetValue(original);
				var id=definition?.GetType().GetField("id")?.GetValue(definition)as string;
				var bossOnly=definition?.GetType().GetField("bossOnly");
				var available=type.GetProperty("Available");
				// The entry's shape is checked up front, so a mismatch aborts the whole bind
				// rather than failing later inside a rule.
				if(string.IsNullOrEmpty(id)||bossOnly?.FieldType!=typeof(bool)||available?.PropertyType!=typeof(bool))
					throw new MissingMemberException(type.FullName);
				var announced=false;
				// Def is read again on each call, so later changes are seen; a repeated id
				// replaces the earlier rule.
				rules[id]=delegate{
					try{return!(bool)bossOnly.GetValue(definitionProperty.GetValue(original))&&(bool)available.GetValue(original);}
					catch(Exception error){if(!announced)warn("Cannot check "+id+". Skipping this reward. "+error.GetBaseException().Message);announced=true;return false;}
				};
			}
		}catch(Exception error){
			rules.Clear();
			warn("MoreRelics metadata unavailable. Using native reward rules. "+error.Message);
		}
	}
	internal static bool Allows(string id){var rule=default(Func<bool>);return!rules.TryGetValue(id,out rule)||rule();}
}
}
