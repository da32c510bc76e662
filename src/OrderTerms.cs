/*
 * Holds a fixed catalog of order terms, one per order kind, looked up by the kind's enum value.
 * Each entry gives the title, resource slot, quantity and coin reward, plus derived reward and
 * difficulty labels.
 */
using SuperFantasyKingdom;

namespace WeeklyContracts;

internal sealed class OrderTerms
{
    /// <summary>
    /// Get indexes this array by the enum's integer value, so each entry's position must match its
    /// kind's value.
    /// </summary>
    private static readonly OrderTerms[] Catalog =
    {
        new OrderTerms(OrderKind.Bread, "Bread for the Watch",
            ResourceType.Food, 6, 0),
        new OrderTerms(OrderKind.Timber, "Firewood for Camp",
            ResourceType.Wood, 3, 2),
        new OrderTerms(OrderKind.Stone, "Mend the Wall",
            ResourceType.Marble, 4, 3),
        new OrderTerms(OrderKind.Boards, "Repair the Bridge",
            ResourceType.Brick, 5, 5),
        new OrderTerms(OrderKind.Grain, "Stock the Granary",
            ResourceType.Crops, 4, 3),
        new OrderTerms(OrderKind.Fish, "Feed the Scouts",
            ResourceType.DumplingsAndFish, 3, 2),
        new OrderTerms(OrderKind.Water, "Fill the Canteens",
            ResourceType.Water, 2, 1),
    };

    internal readonly OrderKind Kind;
    internal readonly string Title;
    internal readonly ResourceType Slot;
    internal readonly int Quantity;
    /// <summary>
    /// A value of zero means the reward is a relic choice rather than coins, which Readiness and
    /// Deliver both depend on.
    /// </summary>
    internal readonly int Coins;

    private OrderTerms(OrderKind kind, string title, ResourceType slot,
        int quantity, int coins)
    {
        Kind = kind;
        Title = title;
        Slot = slot;
        Quantity = quantity;
        Coins = coins;
    }

    internal static OrderTerms Get(OrderKind kind) => Catalog[(int)kind];

    internal string Reward => Coins == 0 ? "Choose 1 of 3 run relics"
        : Coins == 1 ? "1 coin" : Coins + " coins";

    /// <summary>
    /// Quantities of 2 or 3 read as Easy, 4 as Standard, and 5 or 6 as Hard.
    /// </summary>
    internal string Difficulty => Quantity <= 3 ? "Easy"
        : Quantity == 4 ? "Standard" : "Hard";
}
