namespace CALVATOR.Models
{
    /// <summary>
    /// Generic behaviour of modified data tracking
    /// </summary>
    public interface IChangeTrackable
    {
        bool IsAnyPropertyChanged();

        /// <summary>
        /// Looks up a property by its name string; nameof keeps callers correct through renames.
        /// </summary>
        bool IsPropertyChanged(string name);

        public void ResetAll();
    }
}
