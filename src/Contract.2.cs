/*
 * Holds one weekly delivery contract per run and moves it through stages: offered at dawn,
 * accepted or declined, delivered (Earned), then Claimed or Refunded, or Expired once its morning
 * or deadline passes. Orders whose terms have zero coins pay one relic picked from three reward
 * ids; the others pay coins. Serialized fields are saved. The non-serialized settling flag blocks
 * re-entrant payouts, and while a reward is granted, checkpointReceipt and pendingChoice let
 * ForCheckpoint save a claimed copy once the saved coins or relics already show the reward.
 */
using System.Linq;

namespace WeeklyContracts;

[System.Serializable]
internal sealed class Contract
{
    internal const int Price = 6;

    public string run;
    public int offeredDay;                // morning the choices were offered
    public int deadline;                  // last day to deliver, before nightfall
    public Stage stage;
    public string[] rewards;
    public string claimed;
    public int paidType;
    public OrderKind selected;
    public OrderKind[] offers;
    [System.NonSerialized] private bool settling;
    [System.NonSerialized] private System.Func<int, string[], bool> checkpointReceipt;
    [System.NonSerialized] private string pendingChoice;

    internal OrderTerms Terms => OrderTerms.Get(selected);
    internal string OfferMessage =>
        $"Choose one this morning. Deliver before nightfall on day {deadline}.";

    /// <summary>While a reward is being settled, returns a claimed copy if the saved state
    /// already holds that reward.</summary>
    internal Contract ForCheckpoint(int coins, string[] relics)
    {
        // With no settlement under way, or when the saved values do not yet show the reward, the
        // live contract is saved unchanged.
        if (checkpointReceipt == null || !checkpointReceipt(coins, relics))
            return this;

        // Only the shallow copy is marked Claimed; the live contract stays Earned until
        // SettleReward confirms the grant.
        Contract persisted = (Contract)MemberwiseClone();
        persisted.stage = Stage.Claimed;
        persisted.claimed = pendingChoice;
        return persisted;
    }

    internal bool AtDawn(int day)
    {
        // Lapses an offer from an earlier morning or an overdue order before deciding whether to
        // offer anew.
        Advance(day, morning: true, night: false);
        // No offer outside days 1 to 28, before the current deadline has passed, or while an
        // earned reward is still unclaimed.
        if (day < 1 || day > 28 || day <= deadline || stage == Stage.Earned)
            return false;

        offeredDay = day;
        // Rounds up to a multiple of seven: day 9 gives 15 / 7 * 7 = 14, and day 14 gives 20 / 7 *
        // 7 = 14.
        deadline = (day + 6) / 7 * 7;  // last day of the current week
        stage = Stage.Offered;
        rewards = null;
        claimed = null;
        paidType = 0;
        selected = OrderKind.Bread;
        offers = null;
        return true;
    }

    /// <summary>
    /// With deadline 14, day 14 by daylight is still in time, day 14 at night and day 15 are past.
    /// </summary>
    internal bool IsPastDeadline(int day, bool night) =>
        day > deadline || (day == deadline && night);

    internal void Advance(int day, bool morning, bool night)
    {
        // An offer lapses after its morning; an active order lapses past its deadline.
        if (stage == Stage.Offered && (day != offeredDay || !morning))
            stage = Stage.Expired;
        if (stage == Stage.Active && IsPastDeadline(day, night))
            stage = Stage.Expired;
    }

    /// <summary>
    /// Accepting this way keeps selected as it is, which is Bread after AtDawn; any stage but
    /// Offered is left alone.
    /// </summary>
    internal void Decide(bool accept) { if (stage == Stage.Offered) stage = accept ? Stage.Active : Stage.Declined; }

    internal bool Accept(OrderKind kind)
    {
        // The kind must be one of the offered choices; a null offers list refuses every kind.
        if (stage != Stage.Offered || offers == null || !offers.Contains(kind))
            return false;

        selected = kind;
        stage = Stage.Active;
        return true;
    }

    internal bool Deliver(string[] choices, System.Func<bool> spend, int material = 0)
    {
        // Relic orders need exactly three distinct, non-empty reward ids; coin orders ignore
        // choices.
        if (stage != Stage.Active ||
            (Terms.Coins == 0 && (choices == null || choices.Length != 3 ||
                choices.Any(string.IsNullOrEmpty) || choices.Distinct().Count() != 3)))
            return false;

        // A re-entrant delivery must not pay twice.
        if (settling)
            return false;

        // Set before spend runs, so a callback that re-enters Deliver, Collect, CollectCoins or
        // Refund is refused.
        settling = true;
        try
        {
            // If spending fails, the contract stays Active and nothing is recorded.
            if (!spend()) return false;
            rewards = Terms.Coins == 0 ? choices : null;
            paidType = material;
            stage = Stage.Earned;
            return true;
        }
        finally { settling = false; }
    }

    internal bool Collect(string id, string savedName,
        System.Action grant, System.Func<bool> ownsTarget, System.Action<System.Exception> warn)
    {
        // The id must be one of the recorded rewards and not already owned; the saved-state check
        // looks for savedName among the saved relics.
        if (settling || stage != Stage.Earned || Terms.Coins != 0 ||
            rewards == null || !rewards.Contains(id) || ownsTarget())
            return false;

        return SettleReward(id, grant, ownsTarget,
            (_, relics) => relics != null && relics.Contains(savedName), warn);
    }

    internal bool CollectCoins(System.Func<int> balance, System.Action<int> credit,
                               System.Action<System.Exception> warn)
    {
        if (settling || stage != Stage.Earned || Terms.Coins <= 0)
            return false;

        int amount = Terms.Coins;
        // Widened to long so a balance near int.MaxValue plus the reward cannot overflow; a
        // balance of 40 and a reward of 25 expect 65.
        long expected = (long)balance() + amount;
        return SettleReward(null, () => credit(amount), () => balance() >= expected,
            (coins, _) => (long)coins >= expected, warn);
    }

    private bool SettleReward(string choice, System.Action grant,
        System.Func<bool> received, System.Func<int, string[], bool> savedReceipt,
        System.Action<System.Exception> warn)
    {
        // The receipt is installed before the grant, so ForCheckpoint called while the grant runs
        // can check the saved values.
        settling = true;
        pendingChoice = choice;
        checkpointReceipt = savedReceipt;
        try
        {
            // A throwing grant is only reported; whether the reward counts is decided by received,
            // so a grant that threw after paying can still be claimed.
            try { grant(); }
            catch (System.Exception e) { warn(e); }
            // Without the reward the contract stays Earned and collecting can be tried again.
            if (!received())
                return false;
            claimed = choice;
            stage = Stage.Claimed;
            return true;
        }
        finally { checkpointReceipt = null; pendingChoice = null; settling = false; }
    }

    internal bool Refund(System.Func<string, bool> available, System.Func<bool> restore)
    {
        // Only relic orders are refunded, and only when none of the recorded rewards is available
        // or none were recorded.
        if (settling || stage != Stage.Earned || Terms.Coins != 0 ||
            (rewards != null && rewards.Any(available)))
            return false;

        settling = true;
        try
        {
            // If restoring fails, the contract stays Earned.
            if (!restore()) return false;
            stage = Stage.Refunded;
            return true;
        }
        finally { settling = false; }
    }
}
