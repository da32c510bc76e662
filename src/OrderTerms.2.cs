/*
 * Holds a fixed table of seven contract orders, each with a title, a resource slot, a required
 * quantity and a coin payout, and derives the reward and difficulty labels shown to the player
 * from those numbers.
 */
using UnityEngine;

namespace WeeklyContracts
{
    sealed class OrderTerms
    {
        internal readonly OrderKind Kind; internal readonly string Title; internal readonly SuperFantasyKingdom.ResourceType Slot; internal readonly int Quantity, Coins;
        OrderTerms(OrderKind kind, string title, SuperFantasyKingdom.ResourceType slot, int quantity, int coins) { Kind = kind; Title = title; Slot = slot; Quantity = quantity; Coins = coins; }
        static readonly OrderTerms[] Catalog =
        {
            new OrderTerms(OrderKind.Bread, "Bread for the Watch", SuperFantasyKingdom.ResourceType.Food, 6, 0),
            new OrderTerms(OrderKind.Timber, "Firewood for Camp", SuperFantasyKingdom.ResourceType.Wood, 3, 2),
            new OrderTerms(OrderKind.Stone, "Mend the Wall", SuperFantasyKingdom.ResourceType.Stone, 4, 3),
            new OrderTerms(OrderKind.Boards, "Repair the Bridge", SuperFantasyKingdom.ResourceType.Plank, 5, 5),
            new OrderTerms(OrderKind.Grain, "Stock the Granary", SuperFantasyKingdom.ResourceType.Grain, 4, 3),
            new OrderTerms(OrderKind.Fish, "Feed the Scouts", SuperFantasyKingdom.ResourceType.Fish, 3, 2),
            new OrderTerms(OrderKind.Water, "Fill the Canteens", SuperFantasyKingdom.ResourceType.Water, 2, 1)
        };
        /// <summary>
        /// Indexes the table by the kind's numeric value, so entry order must follow OrderKind's
        /// values; a value outside 0..6 throws IndexOutOfRangeException.
        /// </summary>
        internal static OrderTerms Get(OrderKind kind) { return Catalog[(int)kind]; }
        /// <summary>
        /// Zero coins means a relic choice instead of coins; 1 gives "1 coin" and 3 gives "3
        /// coins".
        /// </summary>
        internal string Reward { get { return Coins == 0 ? "Choose 1 of 3 run relics" : Coins + (Coins == 1 ? " coin" : " coins"); } }
        /// <summary>
        /// Quantity 2 or 3 is Easy, 4 is Standard and 5 or 6 is Hard.
        /// </summary>
        internal string Difficulty { get { return Quantity <= 3 ? "Easy" : Quantity == 4 ? "Standard" : "Hard"; } }
    }
}
