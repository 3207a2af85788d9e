/*
 * Checks an NPC's merchant stock and carries out one purchase through inventory callbacks supplied
 * by the caller. Validate returns an error message or null. Purchase checks the same per-offer
 * limits again before it touches the inventory. It then takes the coins, gives the item and
 * recounts both. On any failure it runs the rollback it got from snapshot before the first change.
 * If that rollback also fails, it throws a MerchantRollbackException that carries both errors.
 */
using System;
using System.Linq;

namespace QuestForge
{
    internal static class MerchantRules
    {
        internal const int MaxOffers = 100;
        internal const int MaxAmount = 10000;
        internal const int MaxPrice = 1000000;
        internal static string Validate(Npc n)
        {
            if (!n.merchantEnabled) return null;
            // A null list is rejected, but an empty list passes. A list of 100 offers passes and
            // one of 101 fails.
            if (n.merchantOffers == null || n.merchantOffers.Count > MaxOffers) return "Invalid merchant stock (maximum 100 offers).";
            if (n.merchantOffers.Any(o => o == null || string.IsNullOrWhiteSpace(o.prefab) || RewardRules.IsGold(o.prefab) ||
                o.amount < 1 || o.amount > MaxAmount || o.price < 1 || o.price > MaxPrice))
                return "Each offer needs a valid item, quantity and positive gold price. Coins cannot be sold.";
            // Prefabs that differ only in letter case count as duplicates, so "Wood" and "wood"
            // are rejected together.
            if (n.merchantOffers.Select(o => o.prefab).Distinct(StringComparer.OrdinalIgnoreCase).Count() != n.merchantOffers.Count) return "Duplicate item in merchant stock.";
            return null;
        }
        internal static void Purchase(MerchantOffer offer, Func<string,int> count, Func<Action> snapshot, Action<string,int> remove,
            Func<string,int,bool> give)
        {
            if (offer == null || string.IsNullOrWhiteSpace(offer.prefab) || RewardRules.IsGold(offer.prefab) || offer.amount < 1 || offer.amount > MaxAmount ||
                offer.price < 1 || offer.price > MaxPrice) throw new InvalidOperationException("Invalid offer.");
            // Both counts are taken before any change so that the check after the trade can
            // compare against them.
            int before = count("Coins"), itemBefore = count(offer.prefab);
            if (before < offer.price) throw new InvalidOperationException("Not enough gold.");
            // The snapshot is taken after the gold check and before the coins are removed, so it
            // records the untouched inventory.
            Action rollback = snapshot();
            if (rollback == null) throw new InvalidOperationException("Inventory rollback unavailable.");
            try
            {
                remove("Coins", offer.price);
                if (!give(offer.prefab, offer.amount)) throw new InvalidOperationException("Not enough inventory space or item unavailable.");
                // The expected item count is widened to long so that itemBefore plus amount cannot
                // overflow. For example, 50 coins and a price of 20 must leave exactly 30 coins.
                if (count("Coins") != before - offer.price || count(offer.prefab) != (long)itemBefore + offer.amount)
                    throw new InvalidOperationException("Purchase inventory mismatch.");
            }
            catch (Exception ex)
            {
                try { rollback(); }
                catch (Exception rollbackFailure) { throw new MerchantRollbackException(ex, rollbackFailure); }
                // When the rollback succeeds, the original purchase exception is rethrown
                // unchanged.
                throw;
            }
        }
    }
    internal sealed class MerchantRollbackException : Exception
    {
        /// <summary>
        /// The inner AggregateException holds the purchase failure first and the rollback failure
        /// second.
        /// </summary>
        internal MerchantRollbackException(Exception cause, Exception rollback) : base("Purchase rollback failed; trading disabled until restart.",
            new AggregateException(cause, rollback)) { }
    }
}
