/*
 * Small extension helpers for dictionary upserts, raising events when the handler may be null,
 * testing strings for placeholders, and shifting list items left in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using PldConfigurator.Shared.Annotations;

namespace PldConfigurator.Shared.Helpers
{
    public static partial class ExtensionMethods
    {
        #region Public Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateNewOrUpdateExisting<TKey, TValue>(this IDictionary<TKey, TValue> map, TKey key, TValue value)
        {
            // The indexer setter adds a missing key or overwrites an existing one, so a duplicate
            // key does not throw.
            map[key] = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Raise(this EventHandler handler, object sender)
        {
            // Copying the handler into a local keeps a subscriber that unsubscribes after the null
            // check from turning the call into a null invocation.
            var e = handler;
            if (e != null)
                e(sender, EventArgs.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            var e = handler;
            if (e != null)
                e(sender, args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RaiseAsync<T>(this EventHandler<T> handler, object sender, T args,
            AsyncCallback callback = null, object obj = null) where T : EventArgs
        {
            // BeginInvoke starts the handler and returns at once without waiting, passing callback
            // and obj through to signal when it finishes.
            var e = handler;
            if (e != null)
                e.BeginInvoke(sender, args, callback, obj);

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [NotifyPropertyChangedInvocator]
        public static void Raise(this PropertyChangedEventHandler handler, object sender, string property)
        {
            var e = handler;
            if (e != null)
                e(sender, new PropertyChangedEventArgs(property));
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasPlaceholder(this string s)
        {
            return Regex.IsMatch(s, RegexPlaceholder);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShiftLeft<T>(this IList<T> lst, int shifts)
        {
            // Example: [a,b,c,d,e] shifted by 2 becomes [c,d,e,d,e], and the second loop then
            // clears indexes 3 and 4, giving [c,d,e,default,default].
            for (var i = shifts; i < lst.Count; i++)
                lst[i - shifts] = lst[i];

            // Math.Max clamps the start at 0, so a shift of at least Count skips the first loop
            // and sets every element to default.
            for (var i = Math.Max(0, lst.Count - shifts); i < lst.Count; i++)
                lst[i] = default(T);
        }

        #endregion
    }
}
