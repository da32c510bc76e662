/*
 * Contract holds one weekly contract and moves it through its stages. AtDawn opens an offer,
 * Accept or Decide makes it Active, Deliver spends the goods and marks it Earned, and Collect,
 * CollectCoins or Refund close it. Advance expires offers and active orders that outlive their
 * window. The settling flag makes the spending, granting and refunding steps refuse to start
 * inside one another.
 */
using System;
using System.Linq;

namespace WeeklyContracts
{
  [Serializable]
  internal sealed class Contract
  {
    internal const int Price = 6;
    public string run;
    public int offeredDay;
    public int deadline;
    public Stage stage;
    public string[] rewards;
    public string claimed;
    public int paidType;
    public OrderKind selected;
    public OrderKind[] offers;
    [NonSerialized] private bool settling;
    [NonSerialized] private Func<int, string[], bool> checkpointReceipt;
    [NonSerialized] private string pendingChoice;

    internal OrderTerms Terms => OrderTerms.Get(selected);

    internal string OfferMessage => string.Format(
        "Choose one this morning. Deliver before nightfall on day {0}.", deadline);

    /// <summary>
    /// When a save is taken during a reward grant and its coin or relic data already shows the
    /// reward, a shallow copy marked Claimed is saved instead of the live Earned contract;
    /// otherwise the live object is returned.
    /// </summary>
    internal Contract ForCheckpoint(int coins, string[] relics)
    {
      if (checkpointReceipt == null || !checkpointReceipt(coins, relics)) return this;
      var saved = (Contract)MemberwiseClone();
      saved.stage = Stage.Claimed;
      saved.claimed = pendingChoice;
      return saved;
    }

    internal bool AtDawn(int day)
    {
      Advance(day, true, false);
      // Advance runs first, so stale offers and active orders expire even when no new offer
      // follows. A new offer needs a day from 1 to 28, a day after the current deadline, and no
      // Earned reward left unclaimed.
      if (day < 1 || day > 28 || day <= deadline || stage == Stage.Earned) return false;
      offeredDay = day;
      // Rounds up to the end of the offer's seven-day week: day 1 gives 7, day 7 gives 7, and day
      // 9 gives (15 / 7) * 7 = 14.
      deadline = (day + 6) / 7 * 7;
      stage = Stage.Offered;
      rewards = null;
      claimed = null;
      paidType = 0;
      selected = OrderKind.Bread;
      offers = null;
      return true;
    }

    internal bool IsPastDeadline(int day, bool night)
    {
      return day > deadline || (day == deadline && night);
    }

    internal void Advance(int day, bool morning, bool night)
    {
      // An offer lives only on the morning of its offer day.
      if (stage == Stage.Offered && (day != offeredDay || !morning)) stage = Stage.Expired;
      if (stage == Stage.Active && IsPastDeadline(day, night)) stage = Stage.Expired;
    }

    internal void Decide(bool accept)
    {
      if (stage == Stage.Offered) stage = accept ? Stage.Active : Stage.Declined;
    }

    internal bool Accept(OrderKind kind)
    {
      if (stage != Stage.Offered || offers == null || !offers.Contains(kind)) return false;
      selected = kind;
      stage = Stage.Active;
      return true;
    }

    internal bool Deliver(string[] choices, Func<bool> spend, int material = 0)
    {
      // Relic orders, those paying zero coins, need exactly three distinct non-empty relic IDs;
      // coin orders ignore the choices.
      if (stage != Stage.Active ||
          (Terms.Coins == 0 && (choices == null || choices.Length != 3 ||
           choices.Any(string.IsNullOrEmpty) || choices.Distinct().Count() != 3)))
        return false;
      if (settling) return false;
      settling = true;
      try
      {
        if (!spend()) return false;
        rewards = Terms.Coins == 0 ? choices : null;
        paidType = material;
        stage = Stage.Earned;
        return true;
      }
      finally { settling = false; }
    }

    internal bool Collect(string id, string savedName, Action grant, Func<bool> ownsTarget, Action<Exception> warn)
    {
      if (settling || stage != Stage.Earned || Terms.Coins != 0 || rewards == null ||
          !rewards.Contains(id) || ownsTarget()) return false;
      return SettleReward(id, grant, ownsTarget,
          (coins, relics) => relics != null && relics.Contains(savedName), warn);
    }

    internal bool CollectCoins(Func<int> balance, Action<int> credit, Action<Exception> warn)
    {
      if (settling || stage != Stage.Earned || Terms.Coins <= 0) return false;
      int amount = Terms.Coins;
      // The target is computed as a long before crediting, so a large balance cannot overflow it.
      // Balance 40 and 25 coins give 65, and both the live balance and a mid-grant save must reach
      // it.
      var expected = (long)balance() + amount;
      return SettleReward(null, () => credit(amount), () => balance() >= expected,
          (coins, relics) => coins >= expected, warn);
    }

    private bool SettleReward(string choice, Action grant, Func<bool> received,
        Func<int, string[], bool> savedReceipt, Action<Exception> warn)
    {
      settling = true;
      pendingChoice = choice;
      checkpointReceipt = savedReceipt;
      try
      {
        // A throwing grant is only reported; success is judged by received afterwards, so a grant
        // that applied before throwing still claims.
        try { grant(); }
        catch (Exception e) { warn(e); }
        if (!received()) return false;

        claimed = choice;
        stage = Stage.Claimed;
        return true;
      }
      finally
      {
        checkpointReceipt = null;
        pendingChoice = null;
        settling = false;
      }
    }

    internal bool Refund(Func<string, bool> available, Func<bool> restore)
    {
      // Only relic orders are refunded, and only when none of the stored relic choices is still
      // available.
      if (settling || stage != Stage.Earned || Terms.Coins != 0 ||
          (rewards != null && rewards.Any(available))) return false;
      settling = true;
      try
      {
        if (!restore()) return false;
        stage = Stage.Refunded;
        return true;
      }
      finally { settling = false; }
    }
  }
}
