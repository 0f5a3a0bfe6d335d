/*
 * Keeps an original value and a current value for each property name, so derived models can tell
 * which properties were edited since the last baseline. Property setters call Set and getters call
 * Get, and the caller's member name is the key. The first Set for a name seeds both values, so
 * loading initial data never counts as a change. Later Sets move only the current value, the
 * IsChanged queries compare the two, and the Reset methods copy current into original to accept
 * the edits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CALVATOR.Models
{
    public class ChangeTrackingModelBase : IChangeTrackable
    {
        private readonly Dictionary<string, TrackingProperty> _properties = new();

        private class TrackingProperty
        {
            public object? OriginalValue { get; set; }
            public object? CurrentValue { get; set; }
            /// <summary>
            /// The comparison uses object.Equals, so boxed value types compare by value. Setting a
            /// property back to its original value therefore clears its change flag.
            /// </summary>
            public bool IsChanged => !Equals(CurrentValue, OriginalValue);
        }

        protected void Set<T>(T value, [CallerMemberName] string? name = null)
        {
            if (name is null) return;

            if (!_properties.TryGetValue(name, out var prop))
            {
                prop = new TrackingProperty { OriginalValue = value, CurrentValue = value };
                _properties.Add(name, prop);
            }

            // Only the current value moves here; the original stays as it was first seeded or last
            // reset.
            if (!Equals(prop.CurrentValue, value))
            {
                prop.CurrentValue = value;
            }
        }

        protected T Get<T>([CallerMemberName] string? name = null)
        {
            if (name is null)
                throw new System.ArgumentNullException(nameof(name));

            // A property that was never set yields default(T). Otherwise the stored object is cast
            // to T, so T must match the type the setter stored.
            return _properties.TryGetValue(name, out var prop)
                ? (T)prop.CurrentValue!
                : default!;
        }

        protected T GetPreviousValue<T>([CallerMemberName] string? name = null)
        {
            if (name is null)
                throw new System.ArgumentNullException(nameof(name));

            // Returns the baseline value, which is the first value set or the value at the last
            // reset, not necessarily the value before the latest Set.
            return _properties.TryGetValue(name, out var prop)
                ? (T)prop.OriginalValue!
                : default!;
        }

        public bool IsPropertyChanged(string name)
        {
            return _properties.TryGetValue(name ?? string.Empty, out var prop) && prop.IsChanged;
        }

        public void ResetProperty(string name)
        {
            if (_properties.TryGetValue(name, out var prop))
            {
                // Accepts the current value as the new baseline; names never set are ignored.
                prop.OriginalValue = prop.CurrentValue;
            }
        }

        public void ResetAll()
        {
            foreach (var (_, prop) in _properties)
            {
                prop.OriginalValue = prop.CurrentValue;
            }
        }

        public bool IsAnyPropertyChanged()
        {
            return _properties.Values.Any(p => p.IsChanged);
        }

        /// <summary>
        /// Gives the same answer as IsPropertyChanged for the same name.
        /// </summary>
        public bool IsAnyNamedPropertyChanged(string name)
        {
            return _properties.TryGetValue(name ?? string.Empty, out var prop) && prop.IsChanged;
        }

    }
}
