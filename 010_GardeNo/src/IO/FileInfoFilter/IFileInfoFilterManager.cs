namespace GardeNo.IO.FileInfoFilter
{
    /// <summary>
    /// Interface für den Filter-Manager, welcher Filter anhand eines Namens-Strings laden kann.
    /// </summary>
    public interface IFileInfoFilterManager
    {

        bool ContainsFileFilter(string filterName);
        void StoreFileFilter(string filterName, IFileInfoFilter filter);
        /// <summary>Liefert die Namen aller Filter.<summary>
        string[] FileFilterNames { get; }

        /// <summary>Indexer der die Filter Instanzen an die aufrufende Method zurücklifert.<summary>
        IFileInfoFilter this[string filterName] { get; set; }
        void RemoveFileFilter(string filterName);
        IFileInfoFilter ReadFileFilter(string filterName, out int version);
    }
}
