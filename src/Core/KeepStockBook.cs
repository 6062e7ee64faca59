using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The commander's keep-stock orders, at most <see cref="Capacity"/>, one an item, in the
    /// order they were given (the slot of an order is its place here).
    /// </summary>
    public sealed class KeepStockBook
    {
        public const int Capacity = 5;
        public const int MaximumTarget = 999;

        private readonly List<KeepStockOrder> orders = new List<KeepStockOrder>();

        public IReadOnlyList<KeepStockOrder> Orders => orders;
        public int Count => orders.Count;

        public int IndexOf(string item)
        {
            for (int i = 0; i < orders.Count; i++)
                if (string.Equals(orders[i].Item, item, StringComparison.Ordinal)) return i;
            return -1;
        }

        public KeepStockOrder Find(string item)
        {
            int i = IndexOf(item);
            return i < 0 ? null : orders[i];
        }

        /// <summary>
        /// Adds or changes the order for an item. A target outside 1..999 or no method is
        /// Invalid, no item NotFound; a new item past the capacity Full.
        /// </summary>
        public KeepStockSetResult Set(string item, int target, KeepStockMethod method)
        {
            if (string.IsNullOrEmpty(item)) return KeepStockSetResult.NotFound;
            if (target < 1 || target > MaximumTarget || method == KeepStockMethod.None) return KeepStockSetResult.Invalid;
            KeepStockOrder existing = Find(item);
            if (existing != null)
            {
                if (existing.Target == target && existing.Method == method) return KeepStockSetResult.Unchanged;
                existing.Target = target;
                existing.Method = method;
                return KeepStockSetResult.Updated;
            }
            if (orders.Count >= Capacity) return KeepStockSetResult.Full;
            orders.Add(new KeepStockOrder { Item = item, Target = target, Method = method });
            return KeepStockSetResult.Added;
        }

        public bool Remove(string item)
        {
            int i = IndexOf(item);
            if (i < 0) return false;
            orders.RemoveAt(i);
            return true;
        }

        /// <summary>Drops every order; returns how many there were.</summary>
        public int Clear()
        {
            int n = orders.Count;
            orders.Clear();
            return n;
        }
    }
}
