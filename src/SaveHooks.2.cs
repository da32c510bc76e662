/*
 * Carries a contract through game saves using Harmony patches. A load opens a read window that
 * clears contract state. The raw loader passes each "_game" file's JSON to Observe, and Restore
 * adopts the parsed contract only if it matches the loaded game. Saving writes the current or
 * restored contract into the game file's JSON.
 */
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using UnityEngine;
using System;
using System.Reflection;

namespace WeeklyContracts{
internal static class SaveHooks{
	[Serializable]sealed class Envelope{
		public string runID;
		public string hash;
		public int coins;
		public string[] relics;
		public Contract sfkWeeklyContracts;
	}
	static Envelope selected;
	static bool reading;
	internal static void BeginRead(){selected=null;Plugin.Restored=null;Plugin.Current=null;reading=true;}
	internal static void Observe(string path,string json){
		// The envelope is reset for each game file read, so an envelope from an earlier read in
		// the window cannot carry over to a later one.
		if(!reading||path==null||!path.EndsWith("_game",StringComparison.Ordinal))return;
		selected=null;
		if(string.IsNullOrEmpty(json)||!json.Contains("\"sfkWeeklyContracts\""))return;
		try{selected=JsonConvert.DeserializeObject<Envelope>(json);}catch(JsonException){}
	}
	internal static void Restore(GameData game){
		// Run id, hash and the contract's own run must all agree, so a contract from another run
		// is ignored.
		var envelope=selected;if(game==null||envelope==null||envelope.runID!=game.runID||envelope.hash!=game.hash||envelope.sfkWeeklyContracts?.run!=game.runID)return;
		Plugin.Restored=envelope.sfkWeeklyContracts;
	}
	internal static void EndRead(){reading=false;selected=null;}
	/// <summary>
	/// The finalizer runs even if loading throws, so the read window is closed on every exit.
	/// </summary>
	[HarmonyPatch(typeof(GameDataManager),"PositionWorldBuildings")]internal static class Read{static void Prefix(){BeginRead();}static void Postfix(GameData ___m_GameData){Restore(___m_GameData);}static void Finalizer(){EndRead();}}
	[HarmonyPatch(typeof(TavernSaveManager),"Load")]internal static class Tavern{static void Prefix(){BeginRead();}static void Finalizer(){EndRead();}}
	[HarmonyPatch(typeof(SaveManager),nameof(SaveManager.LoadGameData))]internal static class TavernData{static void Postfix(GameData __result){if(reading)Restore(__result);}}
	[HarmonyPatch]internal static class Raw{static MethodBase TargetMethod(){return AccessTools.FirstMethod(typeof(SaveManager),m=>m.Name=="Load"&&!m.IsGenericMethod&&m.ReturnType==typeof(string));}static void Postfix(string __0,string __result){Observe(__0,__result);}}
	[HarmonyPatch]internal static class Save{
		static MethodBase TargetMethod(){return AccessTools.DeclaredMethod(typeof(SaveManager),nameof(SaveManager.Save),new[]{typeof(string),typeof(string),typeof(bool)})??AccessTools.DeclaredMethod(typeof(SaveManager),nameof(SaveManager.Save),new[]{typeof(string),typeof(string)});}
		internal static void Prefix(string __0,ref string __1){
			var contract=Plugin.Current??Plugin.Restored;
			if(contract==null||__0==null||!__0.EndsWith("_game",StringComparison.Ordinal)||string.IsNullOrEmpty(__1))return;
			var end=__1.LastIndexOf('}');if(end<0)return;
			var game=JsonUtility.FromJson<Envelope>(__1);
			if(game.runID!=contract.run)return;
			// The stored copy reflects the coins and relics of the save being written.
			contract=contract.ForCheckpoint(game.coins,game.relics);
			// Inserting before the last brace adds a field: {"runID":"r1","coins":5} becomes
			// {"runID":"r1","coins":5,"sfkWeeklyContracts":{...}}.
			__1=__1.Insert(end,",\"sfkWeeklyContracts\":"+JsonUtility.ToJson(contract));
		}
	}
}
}
