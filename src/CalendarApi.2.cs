/*
 * Exposes the active delivery order of the current run to another mod as plain values, reading the
 * contract without changing it. It takes the current contract, or the restored one if there is
 * none, and answers only while the game is loaded and not unloading, the order is Active, belongs
 * to this run and has not lapsed; otherwise it returns false.
 */
using SuperFantasyKingdom;

namespace WeeklyContracts;

/// <summary>Optional read-only bridge for the Weekly Calendar mod.</summary>
public static class CalendarApi
{
    /// <summary>Returns the active delivery order of the current run without changing the
    /// contract's state.</summary>
    public static bool TryGetActiveDelivery(out string title, out int quantity,
                                            out string resourceName, out int deadlineDay)
    {
        // Outputs are cleared first, so every false return leaves null strings and zero numbers.
        title = resourceName = null;
        quantity = deadlineDay = 0;

        Contract contract = Plugin.Current ?? Plugin.Restored;
        if (contract == null || contract.stage != Stage.Active)
            return false;

        SuperFantasyKingdom.GameManager game = GameManager.Instance;
        GameDataManager data = GameDataManager.Instance;
        DaytimeManager daylight = DaytimeManager.Instance;
        // A contract whose run id is empty or differs from the loaded run is ignored even when
        // still marked Active.
        if (game == null || !game.IsGameLoaded() || game.IsUnloading() || data == null
            || daylight == null || RaceManager.Instance == null
            || string.IsNullOrEmpty(contract.run) || contract.run != data.GetRunID())
            return false;

        int today = daylight.CurrentDay();
        // A saved order kind outside the enum is rejected before its terms or material are looked
        // up.
        if (contract.offeredDay < 1 || today < contract.offeredDay
            || contract.IsPastDeadline(today, daylight.IsNight())
            || !System.Enum.IsDefined(typeof(OrderKind), contract.selected))
            return false;

        OrderTerms order = contract.Terms;
        ResourceData item = Kingdom.Material(contract.selected);
        title = order.Title;
        quantity = order.Quantity;
        // Falls back to the slot's enum name when Kingdom does not support the material.
        resourceName = Kingdom.Supported(item) ? item.GetName() : order.Slot.ToString();
        deadlineDay = contract.deadline;
        return true;
    }
}
