using System;
using System.Collections.Generic;
using GardeNo.IO.FileInfo;
using GardeNo.Utilities;

namespace GardeNo.IO.FileInfoFilter
{
    /// <summary>
    /// Interface für alle Filter.
    /// </summary>
    public interface IFileInfoFilter
    {
        /// <summary>Name des Filters.</summary>
        string Name { get; }

        /// <summary>
        /// Prüft ob der Filter für einen bestimmten FileInfo überhaupt zuständigt ist.
        /// Anderes als ApplyCase wird keine andere Filterbedingung geprüft.
        /// Die Methode ist hauptsächlich zur Ermittlung für die Ermittlung der benötigten FileInfo-Eigenschaften.
        /// </summary>
        /// <param name="fileInfo">FileInfo-Referenz.</param>
        /// <param name="fullName">Wenn nicht null, wird dieser Wert anstatt fileInfo.FilePath verwendet.</param>
        /// <returns>true wenn der Filter für den FileInfo zuständig ist, sonst false.</returns>
        bool Applies(IFileInfo fileInfo, string fullName = null);

        /// <summary>
        /// Führt eine Filterung des FileInfo gemäß der Filter-Konfiguration durch.
        /// </summary>
        /// <param name="fileInfo">FileInfo-Referenz.</param>
        /// <param name="fullName">Wenn nicht null, wird dieser Wert anstatt fileInfo.FilePath verwendet.</param>
        /// <param name="hitlist">Hitlist-Objekt zu welchem anschließend getroffene Filter hinzugefügt werden.</param>
        /// <returns>Den zurückgelieferten FileInfo neuen FileInfo oder null wenn der Filter dazu führt das er gefiltert werden soll.</returns>
        IFileInfo Filter(IFileInfo fileInfo, string fullName = null, FileInfoFilterHitlist hitlist = null);

        /// <summary>
        /// Führt eine Filterung des FileInfo gemäß der Filter-Konfiguration durch.
        /// Anderes als ApplyCase wird nicht geprüft ob der Filter für den FileInfo überhaupt zuständig ist.
        /// </summary>
        /// <param name="fileInfo">FileInfo-Referenz.</param>
        /// <param name="fullName">Wenn nicht null, wird dieser Wert anstatt fileInfo.FilePath verwendet.</param>
        /// <returns>Den zurückgelieferten FileInfo neuen FileInfo oder null wenn der Filter dazu führt das er gefiltert werden soll.</returns>
        bool IsIncluded(IFileInfo fileInfo, string fullName = null);

        /// <summary>Generischt die Filterdefiniton als task-GUI unabhängigen String, in welchem auch Verweise auf definierte Variablen enthalten sein können.<summary>
        string GetFilterString(bool asPart = false);

        /// <summary>Liefert alle FileInfoFilter gemäß den Auswahlkriterien (filterFilter). Sind Filter von ein anderem Filter abhängig, werden auch diese ermittelt.<summary>
        IEnumerable<IFileInfoFilter> FindFilters(Predicate<IFileInfoFilter> filterFilter = null, bool traverseOnlyFiltered = false);
    }
}
