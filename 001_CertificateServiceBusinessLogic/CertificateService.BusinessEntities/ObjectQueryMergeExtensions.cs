/*
 * Three public overloads bind the generic Merge to each PKI table's Name and Value properties and
 * to its constructor. Merge first turns the input into a name-to-value map, in which a later
 * duplicate name overwrites an earlier one. It then loads every current row, deleting rows whose
 * name is absent from the map and indexing the rest. Finally each wanted name reuses its row or
 * gets a new one added to the query's context, and its value is assigned.
 */
namespace CertificateService.BusinessEntities
{
    using System;
    using System.Collections.Generic;
    using System.Data.Objects;
    using System.Linq;
    using CryptoPro.Native;

    /// <summary>
    /// Replaces the rows of a PKI policy table by the given name/XML pairs: rows of other names are
    /// deleted, rows of a given name get its value, missing names are added. The changes are left in
    /// the context for the caller's save.
    /// </summary>
    public static class ObjectQueryMergeExtensions
    {
        public static void Merge(this ObjectQuery<PKIOid> query, IEnumerable<KeyValuePair<string, string>> values)
        {
            Merge(query, values, e => e.Name, (e, v) => e.Value = v, n => new PKIOid { Name = n });
        }

        public static void Merge(this ObjectQuery<PKIString> query, IEnumerable<KeyValuePair<string, string>> values)
        {
            Merge(query, values, e => e.Name, (e, v) => e.Value = v, n => new PKIString { Name = n });
        }

        public static void Merge(this ObjectQuery<PKITemplate> query, IEnumerable<KeyValuePair<string, string>> values)
        {
            Merge(query, values, e => e.Name, (e, v) => e.Value = v, n => new PKITemplate { Name = n });
        }

        private static void Merge<T>(
            ObjectQuery<T> query,
            IEnumerable<KeyValuePair<string, string>> values,
            Func<T, string> nameOf,
            Action<T, string> setValue,
            Func<string, T> create)
            where T : class
        {
            Guard.IsNotNull(query, "query");
            Guard.IsNotNull(values, "values");

            // The ordinal comparison treats names that differ only in case as distinct, so "Root"
            // and "root" are separate entries.
            var wanted = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in values)
            {
                wanted[pair.Key] = pair.Value;
            }

            ObjectContext context = query.Context;
            var existing = new Dictionary<string, T>(StringComparer.Ordinal);
            // ToList loads all rows before any DeleteObject call, so the query is not being
            // enumerated while the context changes.
            foreach (T row in query.ToList())
            {
                if (wanted.ContainsKey(nameOf(row)))
                {
                    existing[nameOf(row)] = row;
                }
                else
                {
                    context.DeleteObject(row);
                }
            }

            var set = query as ObjectSet<T>;
            foreach (KeyValuePair<string, string> pair in wanted)
            {
                T row;
                if (!existing.TryGetValue(pair.Key, out row))
                {
                    row = create(pair.Key);
                    // A new row goes into the set the query came from. For a query that is not an
                    // ObjectSet, the type name is used as the set name.
                    context.AddObject(set != null ? set.EntitySetName : typeof(T).Name, row);
                }

                // This runs for new and existing rows alike, so every kept row is assigned its
                // value even when that value is unchanged.
                setValue(row, pair.Value);
            }
        }
    }
}
