/*
 * Connects weekly contract orders to the game's resource, storage and relic managers. It chooses
 * each week's offers, measures deliverable stock, removes goods on delivery and restores them on
 * refund, and resolves relic and coin rewards. Offers and Readiness rely on Supported, Stock and
 * CanSpend. Deliver hands Spend to contract.Deliver as a callback, and ReturnPayment hands Refund
 * to contract.Refund. Relic rewards all pass through Eligible and ClaimTarget, which Choices,
 * CanClaim and CollectRelic share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using UnityEngine;

namespace WeeklyContracts;

internal static class Kingdom
{
    internal static ResourceData Bread =>
        RaceManager.Instance.GetResourceData(ResourceType.Food);

    internal static ResourceData Material(OrderKind kind) =>
        RaceManager.Instance.GetResourceData(OrderTerms.Get(kind).Slot);

    /// <summary>
    /// Builds at most two material orders from a weekly rotation, then appends the Bread order as a
    /// third only when bread is supported and at least three relics can be offered.
    /// </summary>
    internal static OrderKind[] Offers(int day)
    {
        var items = new[]
        {
            OrderKind.Timber, OrderKind.Stone, OrderKind.Boards,
            OrderKind.Grain, OrderKind.Fish, OrderKind.Water,
        };
        var offers = new List<OrderKind>();
        var materials = new HashSet<ResourceType>();
        var food = Bread;
        // When relics are on offer, the food type is reserved up front, so no material order
        // resolving to the same resource can be chosen.
        var relics = Supported(food) && HasRelicChoices();
        if (relics)
        {
            materials.Add(food.type);
        }

        // Advances the rotation by two items each seven days. Day 1 to 7 gives 0 and starts at
        // Timber, day 8 gives 2 and starts at Boards, and day 15 gives 4 and starts at Grain. Day
        // 0 or less is clamped so the index stays non-negative.
        int start = Math.Max(0, day - 1) / 7 * 2;
        for (int i = 0; i < items.Length && offers.Count < 2; i++)
        {
            var kind = items[(start + i) % items.Length];
            var data = Material(kind);
            int quantity = OrderTerms.Get(kind).Quantity;
            // The HashSet add comes last, so a resource type is reserved only when every other
            // check has passed and the order is accepted.
            if (Supported(data) && Stock(data) >= quantity &&
                ResourceManager.Instance.CanBeBuilt(new ResourceAmount(data.type, quantity)) &&
                materials.Add(data.type))
            {
                offers.Add(kind);
            }
        }

        if (relics)
        {
            offers.Add(OrderKind.Bread);
        }

        return offers.ToArray();
    }

    /// <summary>
    /// A resource counts as usable only if it has a real type and names a building to draw from.
    /// Every spend, stock and refund path checks this first.
    /// </summary>
    internal static bool Supported(ResourceData food) =>
        food != null && food.type != ResourceType.None && food.buildingToTakeFrom != Requirements.NONE;

    // An unset paid type (0) maps to Food.
    internal static ResourceData PaidFood(Contract contract)
    {
        var type = contract.paidType == (int)ResourceType.None
            ? ResourceType.Food
            : (ResourceType)contract.paidType;
        // Reuses the Bread lookup when it already matches the paid type. Otherwise it asks for the
        // paid type directly, and returns null unless the result is usable and of that exact type.
        var data = Bread;
        if (!Supported(data) || data.type != type)
        {
            data = RaceManager.Instance.GetResourceData(type);
        }

        return Supported(data) && data.type == type ? data : null;
    }

    private static IEnumerable<ResourcePacket> FreePackets(
        ResourceStorage storage, ResourceType type) =>
        storage.GetAllResourcePackets().Where(p =>
            p != null && p.GetResourceType() == type &&
            !p.IsReserved() && p.GetAmount() > 0);

    /// <summary>
    /// Returns the smaller of what the source storage holds and what the resource manager reports
    /// available, clamped at zero. With packets, only unreserved packets with a positive amount
    /// count. Without a source building, the starting-resources entry is used, and a missing key
    /// yields 0.
    /// </summary>
    internal static int Stock(ResourceData food)
    {
        if (!Supported(food))
        {
            return 0;
        }

        var resources = ResourceManager.Instance;
        var source = CityManager.Instance.GetBuilding(food.buildingToTakeFrom);
        int storeroom;
        if (source == null)
        {
            resources.GetStartingResourcesDictionary()
                .TryGetValue(food.type, out storeroom);
        }
        else
        {
            var storage = source.GetStorage();
            storeroom = storage.ShouldGenerateResourcePackets()
                ? FreePackets(storage, food.type).Sum(p => p.GetAmount())
                : storage.GetResourceQuantity(food.type, false);
        }

        return Math.Max(0, Math.Min(storeroom, resources.GetResourceAvailableAmount(
            food.type, false)));
    }

    internal static bool CanSpend(ResourceData material, int quantity, int stock)
    {
        return Supported(material) && stock >= quantity &&
               ResourceManager.Instance.CanBeBuilt(
                   new ResourceAmount(material.type, quantity));
    }

    internal static string Readiness(
        OrderTerms terms, ResourceData material, int stock, out bool ready)
    {
        ready = false;
        if (!Supported(material))
        {
            return "Resource unavailable";
        }

        if (stock < terms.Quantity)
        {
            return "Need " + (terms.Quantity - stock) + " more (" +
                   stock + " available)";
        }

        if (!CanSpend(material, terms.Quantity, stock))
        {
            return "Stock unavailable for delivery";
        }

        if (terms.Coins == 0 && !HasRelicChoices())
        {
            return "Three eligible relics needed";
        }

        ready = true;
        return "Ready now (" + stock + " available)";
    }

    /// <summary>
    /// The default of 6 matches the fixed amount Refund gives back.
    /// </summary>
    internal static bool Spend(ResourceData food, int quantity = 6)
    {
        if (!CanSpend(food, quantity, Stock(food)))
        {
            return false;
        }

        var source = CityManager.Instance.GetBuilding(food.buildingToTakeFrom);
        if (source == null)
        {
            ResourceManager.Instance.GetStartingResourcesDictionary()[food.type] -= quantity;
            return true;
        }

        var storage = source.GetStorage();
        if (!storage.ShouldGenerateResourcePackets())
        {
            storage.RemoveResourceWithoutPackage(food.type, quantity);
            return true;
        }

        // Packets are taken whole until the quantity is covered. Needing 6 from packets of 4 and 4
        // leaves remaining at 2, then at -2, so 2 are generated back. If the packets run out
        // first, every taken packet is returned and the call fails.
        var taken = new List<ResourcePacket>();
        int remaining = quantity;
        foreach (var packet in FreePackets(storage, food.type).ToArray())
        {
            // Rechecked at take time, because the reservation filter ran when the snapshot array
            // was built.
            if (packet.IsReserved())
            {
                continue;
            }

            var removed = storage.TakeResourcePacket(packet.GetIdentifier(), false);
            if (removed == null)
            {
                continue;
            }

            taken.Add(removed);
            remaining -= removed.GetAmount();
            if (remaining <= 0)
            {
                if (remaining < 0)
                {
                    storage.GenerateResource(food.type, -remaining);
                }

                return true;
            }
        }

        foreach (var packet in taken)
        {
            storage.AddResourcePacket(packet, false);
        }

        return false;
    }

    /// <summary>
    /// An order with no coin reward carries three relic choices into the contract. The stock is
    /// removed only through the Spend callback, and the change notification fires only after the
    /// contract accepts the delivery.
    /// </summary>
    internal static bool Deliver(Contract contract, ResourceData food)
    {
        var terms = contract.Terms;
        if (!Supported(food) || !contract.Deliver(
            terms.Coins == 0 ? Choices() : null,
            () => Spend(food, terms.Quantity),
            (int)food.type))
        {
            return false;
        }

        ResourceManager.Instance.ResourceAmountChanged(food.type);
        return true;
    }

    internal static bool ReturnPayment(Contract contract)
    {
        var food = PaidFood(contract);
        // The contract decides whether a refund is allowed, using CanClaim, and runs Refund as its
        // payout step.
        if (!contract.Refund(CanClaim, () => Refund(food)))
        {
            return false;
        }

        ResourceManager.Instance.ResourceAmountChanged(food.type);
        return true;
    }

    /// <summary>
    /// Always restores a fixed 6 units, either into the source building's storage or, when that
    /// building is absent, as a starting resource.
    /// </summary>
    internal static bool Refund(ResourceData food)
    {
        if (!Supported(food))
        {
            return false;
        }

        var storehouse = CityManager.Instance.GetBuilding(food.buildingToTakeFrom);
        if (storehouse != null)
        {
            storehouse.GetStorage().GenerateResource(food.type, 6);
        }
        else
        {
            ResourceManager.Instance.RegisterStartingResource(
                new ResourceAmount(food.type, 6));
        }

        return true;
    }

    /// <summary>
    /// Rejects law and racial relics, relics locked or above the kingdom level, relics tied to
    /// another race unless generic, and relics whose related unit does not exist. A relic also
    /// fails if the id resolves to an object reporting a different id.
    /// </summary>
    private static bool Eligible(string id)
    {
        if (string.IsNullOrEmpty(id) || !RewardPolicy.Allows(id))
        {
            return false;
        }

        var relic = AddressablesManager.Instance.GetRelic(id);
        var relics = RelicManager.Instance;
        if (relic == null || relic.GetIdentifier() != id || !relics.IsUnlocked(id) ||
            relic.IsLaw() || relic.IsRacial() ||
            relic.GetRequiredKingdomLevel() >
            RaceDataManager.Instance.GetKingdomLevel())
        {
            return false;
        }

        var kingdom = relic.GetKingdom();
        if (!relic.IsGeneric() && kingdom != Races.None &&
            kingdom != RaceManager.Instance.GetRace())
        {
            return false;
        }

        var unit = relic.GetRelatedUnit();
        return (string.IsNullOrEmpty(unit) ||
                UnitManager.Instance.GetUnit(unit) != null) &&
               relics.CanAddRelic(id);
    }

    /// <summary>
    /// Collects the ids that are the upgrade of some relic. These are never offered directly and
    /// can only be reached by upgrading an owned relic.
    /// </summary>
    private static HashSet<string> Upgrades()
    {
        return AddressablesManager.Instance.GetAllRelics().Values
            .Where(r => r != null && r.GetUpgrade() != null)
            .Select(r => r.GetUpgrade().GetIdentifier())
            .ToHashSet();
    }

    /// <summary>
    /// An unowned relic resolves to itself. An owned relic resolves to its upgrade, but only if
    /// that upgrade is eligible, not yet owned, and the same instance the addressables registry
    /// returns for its id. Any other case gives null.
    /// </summary>
    internal static Relic ClaimTarget(string id)
    {
        if (Upgrades().Contains(id) || !Eligible(id))
        {
            return null;
        }

        var relics = RelicManager.Instance;
        if (!relics.HasRelic(id))
        {
            return AddressablesManager.Instance.GetRelic(id);
        }

        var current = relics.GetRelic(id);
        var target = current != null ? current.GetUpgrade() : null;
        if (target == null || !Eligible(target.GetIdentifier()) ||
            relics.HasRelic(target.GetIdentifier()) ||
            AddressablesManager.Instance.GetRelic(target.GetIdentifier()) != target)
        {
            return null;
        }

        return target;
    }

    internal static bool CanClaim(string id) => ClaimTarget(id) != null;

    private static IEnumerable<string> EligibleChoices()
    {
        var upgrades = Upgrades();
        return AddressablesManager.Instance.GetAllRelics().Keys
            .Where(id => !upgrades.Contains(id) && Eligible(id) &&
                         !RelicManager.Instance.HasRelic(id));
    }

    /// <summary>
    /// Take(3) stops the scan once three eligible relics are found.
    /// </summary>
    internal static bool HasRelicChoices() =>
        EligibleChoices().Take(3).Count() == 3;

    internal static string[] Choices()
    {
        var ids = EligibleChoices().ToList();
        var random = new System.Random();
        // Runs a partial Fisher–Yates shuffle over only the first three slots. With fewer than
        // three ids, all of them are returned in shuffled order.
        for (int i = 0; i < Math.Min(3, ids.Count); i++)
        {
            int j = random.Next(i, ids.Count);
            var swap = ids[j];
            ids[j] = ids[i];
            ids[i] = swap;
        }

        return ids.Take(3).ToArray();
    }

    internal static bool CollectRelic(
        Contract contract, string id, Relic target, Action<Exception> warn)
    {
        // Re-resolving the claim confirms the target has not changed since it was offered.
        if (target == null || ClaimTarget(id) != target)
        {
            return false;
        }

        var manager = RelicManager.Instance;
        var targetId = target.GetIdentifier();
        // Verification checks the target's id, which differs from id when the claim is an upgrade
        // of an owned relic.
        return contract.Collect(id, target.name,
            () => manager.AddRelic(id),
            () => manager.HasRelic(targetId),
            warn);
    }

    // Order: AddToCoins then AddCoins then ResourceAmountChanged.
    // A warning never reverses a verified add, so CollectCoins returns true
    // whenever that add occurred.
    internal static bool CollectCoins(Contract contract, Action<Exception> warn)
    {
        var resources = ResourceManager.Instance;
        if (!contract.CollectCoins(resources.GetCoins, resources.AddToCoins, warn))
        {
            return false;
        }

        // Each follow-up step is wrapped on its own, so a statistics failure still lets the gold
        // notification run.
        try
        {
            StatisticsManager.Instance.AddCoins(contract.Terms.Coins);
        }
        catch (Exception exception)
        {
            warn(exception);
        }

        try
        {
            resources.ResourceAmountChanged(ResourceType.Gold);
        }
        catch (Exception exception)
        {
            warn(exception);
        }

        return true;
    }
}
