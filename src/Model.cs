/*
 * Defines the Stage and OrderKind value sets for this namespace.
 */
namespace WeeklyContracts{
internal enum Stage{None,Offered,Active,Earned,Declined,Expired,Claimed,Refunded}
internal enum OrderKind{Bread,Timber,Stone,Boards,Grain,Fish,Water}
}
