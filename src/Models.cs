/*
 * Defines the saved order kinds and the lifecycle stages a contract can be in.
 */
namespace WeeklyContracts
{
    // Durable order identity. Saved values are ordinals and must remain append-only.
    internal enum OrderKind
    {
        Bread,
        Timber,
        Stone,
        Boards,
        Grain,
        Fish,
        Water
    }
    internal enum Stage
    {
        None,
        Offered,
        Active,
        Earned,
        Declined,
        Expired,
        Claimed,
        Refunded
    }
}
