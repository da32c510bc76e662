/*
 * Gives other code a read-only view of the weekly delivery in progress. It returns true only when
 * an active contract belongs to the loaded run and today lies between its offer day and its
 * deadline night.
 */
using System;

namespace WeeklyContracts {
  public static class CalendarApi {
    // ──────────────────────────────────────────────────────────────────
    // Returns the visible part of the current weekly job: its title, the
    // quantity, the material it accepts and the deadline day.
    // Read-only: it changes nothing, and it honours the same weekly window
    // and deadline as the contract itself - nothing surfaces outside that
    // span.
    // ──────────────────────────────────────────────────────────────────
    public static bool TryGetActiveDelivery(out string title, out int quantity,
        out string resourceName, out int deadlineDay) {
      // Outputs are cleared first, so every false return leaves null names and zero numbers.
      title = resourceName = null; quantity = deadlineDay = 0;
      var contract = Plugin.Current ?? Plugin.Restored;
      if (contract == null || contract.stage != Stage.Active) return false;

      var game = SuperFantasyKingdom.GameManager.Instance;
      var gameData = SuperFantasyKingdom.GameDataManager.Instance;
      var clock = SuperFantasyKingdom.DaytimeManager.Instance;
      // A contract whose run ID differs from the current run is not reported.
      if (game == null || !game.IsGameLoaded() || game.IsUnloading() ||
          gameData == null || clock == null ||
          SuperFantasyKingdom.RaceManager.Instance == null ||
          string.IsNullOrEmpty(contract.run) || contract.run != gameData.GetRunID()) return false;

      int day = clock.CurrentDay();
      // The deadline day still counts until night. With deadline 7, day 7 passes by day and fails
      // at night, and day 8 fails at any hour.
      if (contract.offeredDay < 1 || day < contract.offeredDay ||
          contract.IsPastDeadline(day, clock.IsNight()) ||
          !Enum.IsDefined(typeof(OrderKind), contract.selected)) return false;

      var terms = contract.Terms; var resource = Kingdom.Material(contract.selected);
      title = terms.Title; quantity = terms.Quantity;
      resourceName = Kingdom.Supported(resource) ? resource.GetName() : terms.Slot.ToString();
      deadlineDay = contract.deadline;
      return true;
    }
  }
}
