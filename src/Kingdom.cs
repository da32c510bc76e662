/*
 * Builds and runs the weekly supply orders against the kingdom's resource, city, relic and coin
 * managers. Offers picks up to two material orders for the current week, plus a relic order when
 * bread is usable and three relics can be offered. Stock, CanSpend and Readiness judge whether an
 * order can be filled. Spend, Refund and the relic and coin collectors then change game state
 * through callbacks handed to the Contract object, which decides when each one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperFantasyKingdom;
using UnityEngine;

namespace WeeklyContracts
{
    internal static class Kingdom
    {
        internal static ResourceData Bread => RaceManager.Instance.GetResourceData(ResourceType.Food);

        internal static ResourceData Material(OrderKind kind)
            => RaceManager.Instance.GetResourceData(OrderTerms.Get(kind).Slot);

        /// <summary>
        /// Example: day 8 gives start (8-1)/7*2 = 2, so the scan begins at Boards. The rotation
        /// moves two places each week and repeats every three weeks.
        /// </summary>
        internal static OrderKind[] Offers(int day)
        {
            var rotation = new[] {
                OrderKind.Timber, OrderKind.Stone, OrderKind.Boards,
                OrderKind.Grain, OrderKind.Fish, OrderKind.Water
            };
            var result = new List<OrderKind>();
            // Tracks resource types already used, so two kinds that map to the same resource never
            // appear together.
            var used = new HashSet<ResourceType>();
            var bread = Bread;
            bool relics = Supported(bread) && HasRelicChoices();
            // Reserving the bread type here makes any material order that uses bread get skipped.
            if (relics) used.Add(bread.type);
            int start = Math.Max(0, day - 1) / 7 * 2;
            for (int i = 0; i < rotation.Length && result.Count < 2; i++)
            {
                var kind = rotation[(start + i) % rotation.Length];
                var material = Material(kind);
                int quantity = OrderTerms.Get(kind).Quantity;
                // A kind is skipped if its resource is unsupported, short on stock, not spendable,
                // or already used. The scan then tries the next kind in rotation, up to all six.
                if (!Supported(material)
                    || Stock(material) < quantity
                    || !ResourceManager.Instance.CanBeBuilt(new ResourceAmount(material.type, quantity))
                    || !used.Add(material.type)) continue;
                result.Add(kind);
            }
            if (relics) result.Add(OrderKind.Bread);
            return result.ToArray();
        }

        internal static bool Supported(ResourceData resource)
            => resource != null && resource.type != ResourceType.Undefined && resource.buildingToTakeFrom != BuildingID.None;

        internal static ResourceData PaidFood(Contract contract)
        {
            // A zero paidType falls back to type 9. Bread is reused only if its type matches.
            // Otherwise the type is looked up, and null is returned when no supported match
            // exists.
            var type = (ResourceType)(contract.paidType == 0 ? 9 : contract.paidType);
            var food = Bread;
            if (!Supported(food) || food.type != type) food = RaceManager.Instance.GetResourceData(type);
            return Supported(food) && food.type == type ? food : null;
        }

        /// <summary>
        /// Only unreserved, non-empty packets of the requested type count as free.
        /// </summary>
        static IEnumerable<ResourcePacket> FreePackets(ResourceStorage storage, ResourceType type)
            => storage.GetAllResourcePackets().Where(p => p != null && p.GetResourceType() == type
                && !p.IsReserved() && p.GetAmount() > 0);

        /// <summary>
        /// Counts what can actually be taken from the resource's source building. This is capped by
        /// the manager's global available amount and never falls below zero. With no building, the
        /// starting-resources dictionary is used instead.
        /// </summary>
        internal static int Stock(ResourceData material)
        {
            if (!Supported(material)) return 0;
            var resources = ResourceManager.Instance;
            var building = CityManager.Instance.GetBuilding(material.buildingToTakeFrom);
            int local;
            if (building == null)
            {
                resources.GetStartingResourcesDictionary().TryGetValue(material.type, out local);
            }
            else
            {
                var storage = building.GetStorage();
                local = storage.ShouldGenerateResourcePackets()
                    ? FreePackets(storage, material.type).Sum(p => p.GetAmount())
                    : storage.GetResourceQuantity(material.type, false);
            }
            return Math.Max(0, Math.Min(local, resources.GetResourceAvailableAmount(material.type, false)));
        }

        internal static bool CanSpend(ResourceData material, int quantity, int stock)
            => Supported(material) && stock >= quantity
                && ResourceManager.Instance.CanBeBuilt(new ResourceAmount(material.type, quantity));

        /// <summary>
        /// Checks run in order and the first failure gives the message. An order paying zero coins
        /// is a relic order, so it also needs three relic choices. Example: quantity 6 with stock 4
        /// gives "Need 2 more (4 available)".
        /// </summary>
        internal static string Readiness(OrderTerms terms, ResourceData material, int stock,
            out bool ready, bool showStock = true)
        {
            ready = false;
            if (!Supported(material)) return "Resource unavailable";
            if (stock < terms.Quantity)
            {
                var missing = $"Need {terms.Quantity - stock} more";
                return showStock ? $"{missing} ({stock} available)" : missing;
            }
            if (!CanSpend(material, terms.Quantity, stock)) return "Stock unavailable for delivery";
            if (terms.Coins == 0 && !HasRelicChoices()) return "Three eligible relics needed";
            ready = true;
            return showStock ? $"Ready now ({stock} available)" : "Ready to deliver";
        }

        /// <summary>
        /// Removes quantity units from the same source Stock reads from. With packets, whole
        /// packets are taken until enough is gathered.
        /// </summary>
        internal static bool Spend(ResourceData material, int quantity = Contract.Price)
        {
            if (!CanSpend(material, quantity, Stock(material))) return false;
            var building = CityManager.Instance.GetBuilding(material.buildingToTakeFrom);
            if (building == null)
            {
                ResourceManager.Instance.GetStartingResourcesDictionary()[material.type] -= quantity;
                return true;
            }
            var storage = building.GetStorage();
            if (!storage.ShouldGenerateResourcePackets())
            {
                storage.RemoveResourceWithoutPackage(material.type, quantity);
                return true;
            }
            var taken = new List<ResourcePacket>();
            int remaining = quantity;
            foreach (var packet in FreePackets(storage, material.type).ToArray())
            {
                // Reserved state is checked again, because the array was captured before any
                // packet was taken.
                if (packet.IsReserved()) continue;
                var removed = storage.TakeResourcePacket(packet.GetIdentifier(), false);
                if (removed == null) continue;
                taken.Add(removed);
                remaining -= removed.GetAmount();
                if (remaining <= 0)
                {
                    // Any overshoot is added back. Example: needing 6 and taking packets of 4 and
                    // 4 leaves -2, so 2 units are generated back.
                    if (remaining < 0) storage.GenerateResource(material.type, -remaining);
                    return true;
                }
            }
            // Not enough free packets: every taken packet is put back, and nothing is spent.
            foreach (var packet in taken) storage.AddResourcePacket(packet, false);
            return false;
        }

        /// <summary>
        /// Relic orders (zero coins) get a fresh set of choices and coin orders get null. Spend
        /// runs only through the callback Contract.Deliver invokes, and the type number is passed
        /// with it.
        /// </summary>
        internal static bool Deliver(Contract contract, ResourceData material)
        {
            var terms = contract.Terms;
            if (!Supported(material) || !contract.Deliver(
                terms.Coins == 0 ? Choices() : null,
                () => Spend(material, terms.Quantity), (int)material.type)) return false;
            ResourceManager.Instance.ResourceAmountChanged(material.type);
            return true;
        }

        /// <summary>
        /// Hands Contract.Refund the CanClaim check and a callback that returns goods to the paid
        /// resource, then refreshes that resource's display.
        /// </summary>
        internal static bool ReturnPayment(Contract contract)
        {
            var food = PaidFood(contract);
            if (!contract.Refund(CanClaim, () => Refund(food))) return false;
            ResourceManager.Instance.ResourceAmountChanged(food.type);
            return true;
        }

        /// <summary>
        /// Always returns 6 units, to the source building if it exists, or else as a starting
        /// resource.
        /// </summary>
        internal static bool Refund(ResourceData food)
        {
            if (!Supported(food)) return false;
            var building = CityManager.Instance.GetBuilding(food.buildingToTakeFrom);
            if (building != null)
                building.GetStorage().GenerateResource(food.type, Contract.Price);
            else
                ResourceManager.Instance.RegisterStartingResource(new ResourceAmount(food.type, Contract.Price));
            return true;
        }

        /// <summary>
        /// A relic qualifies only if policy allows it and it is unlocked. It must not be a law or
        /// racial relic, and its level requirement must be met. Non-generic relics must match the
        /// player's race, any related unit must exist, and the manager must accept adding it.
        /// </summary>
        static bool Eligible(string id)
        {
            if (string.IsNullOrEmpty(id) || !RewardPolicy.Allows(id)) return false;
            var relic = AddressablesManager.Instance.GetRelic(id);
            var relics = RelicManager.Instance;
            if (relic == null || relic.GetIdentifier() != id || !relics.IsUnlocked(id) || relic.IsLaw()
                || relic.IsRacial() || relic.GetRequiredKingdomLevel() > RaceDataManager.Instance.GetKingdomLevel())
                return false;
            var relicRace = relic.GetKingdom();
            if (!relic.IsGeneric() && relicRace != Races.None && relicRace != RaceManager.Instance.GetRace())
                return false;
            var unit = relic.GetRelatedUnit();
            return (string.IsNullOrEmpty(unit) || UnitManager.Instance.GetUnit(unit) != null)
                && relics.CanAddRelic(id);
        }

        /// <summary>
        /// Identifiers of relics that are another relic's upgrade. These are never offered or
        /// claimed directly.
        /// </summary>
        static HashSet<string> Upgrades()
            => AddressablesManager.Instance.GetAllRelics().Values
                .Where(r => r != null && r.GetUpgrade() != null)
                .Select(r => r.GetUpgrade().GetIdentifier())
                .ToHashSet();

        /// <summary>
        /// Returns the relic a claim would grant. An unowned relic grants itself. An owned one
        /// grants its upgrade, but only if that upgrade is eligible, not owned, and the same object
        /// the registry holds. Otherwise it returns null.
        /// </summary>
        internal static Relic ClaimTarget(string id)
        {
            if (Upgrades().Contains(id) || !Eligible(id)) return null;
            var relics = RelicManager.Instance;
            if (!relics.HasRelic(id)) return AddressablesManager.Instance.GetRelic(id);
            var current = relics.GetRelic(id);
            var upgrade = current != null ? current.GetUpgrade() : null;
            if (upgrade == null) return null;
            string upgradeId = upgrade.GetIdentifier();
            return Eligible(upgradeId) && !relics.HasRelic(upgradeId)
                && AddressablesManager.Instance.GetRelic(upgradeId) == upgrade ? upgrade : null;
        }

        internal static bool CanClaim(string id) => ClaimTarget(id) != null;

        static IEnumerable<string> EligibleChoices()
        {
            var upgrades = Upgrades();
            return AddressablesManager.Instance.GetAllRelics().Keys
                .Where(id => !upgrades.Contains(id) && Eligible(id) && !RelicManager.Instance.HasRelic(id));
        }

        /// <summary>
        /// Take(3) stops enumerating once three eligible relics are found.
        /// </summary>
        internal static bool HasRelicChoices() => EligibleChoices().Take(3).Count() == 3;

        /// <summary>
        /// A partial Fisher–Yates shuffle randomizes only the first three positions. With fewer
        /// than three candidates, all of them are returned.
        /// </summary>
        internal static string[] Choices()
        {
            var choices = EligibleChoices().ToList();
            var random = new System.Random();
            for (int i = 0; i < Math.Min(3, choices.Count); i++)
            {
                int other = random.Next(i, choices.Count);
                var value = choices[other];
                choices[other] = choices[i];
                choices[i] = value;
            }
            return choices.Take(3).ToArray();
        }

        /// <summary>
        /// Checks the target against the current ClaimTarget, so a stale choice is rejected.
        /// Success is checked by the target's id, which is the upgrade's id when an owned relic is
        /// upgraded.
        /// </summary>
        internal static bool CollectRelic(Contract contract, string id, Relic target, Action<Exception> warn)
        {
            if (target == null || ClaimTarget(id) != target) return false;
            var manager = RelicManager.Instance;
            string targetId = target.GetIdentifier();
            return contract.Collect(id, target.name, () => manager.AddRelic(id), () => manager.HasRelic(targetId), warn);
        }

        /// <summary>
        /// Once the contract has paid out, statistics and display refresh failures are only
        /// reported through warn. The method still returns true.
        /// </summary>
        internal static bool CollectCoins(Contract contract, Action<Exception> warn)
        {
            var manager = ResourceManager.Instance;
            if (!contract.CollectCoins(manager.GetCoins, manager.AddToCoins, warn)) return false;
            try { StatisticsManager.Instance.AddCoins(contract.Terms.Coins); }
            catch (Exception error) { warn(error); }
            try { manager.ResourceAmountChanged(ResourceType.Coins); }
            catch (Exception error) { warn(error); }
            return true;
        }
    }
}
