/*
 * LINQ helpers that apply the IChangeTrackable queries to whole collections. AnyChanged and
 * AnyNamedChanged stop at the first changed item and return false for an empty collection.
 * ResetAllChanges makes each item's current values its new baseline.
 */
using System.Collections.Generic;
using System.Linq;

namespace CALVATOR.Models
{
    public static class ChangeTrackingExtensions
    {
        public static bool AnyChanged<T>(this IEnumerable<T> models)
            where T : IChangeTrackable
            => models.Any(m => m.IsAnyPropertyChanged());

        public static bool AnyNamedChanged<T>(this IEnumerable<T> models, string propertyName)
            where T : IChangeTrackable
            => models.Any(m => m.IsPropertyChanged(propertyName));

        public static void ResetAllChanges<T>(this IEnumerable<T> models)
            where T : IChangeTrackable
        {
            foreach (var m in models)
                m.ResetAll();
        }
    }
}
