using System;

namespace GardeNo.HardlinkBackup.Engine
{  
    /// <summary>
    /// Small helpers shared across the engine.
    /// </summary>
    static class Core
    {                       
        /// <summary>
        /// Returns the first item of an array or, if it is empty, the default value of the 
        /// array element type.
        /// </summary>
        /// <typeparam name="T">
        /// The array element type.
        /// </typeparam>
        /// <param name="array">
        /// The array to return the first element of.
        /// </param>
        /// <returns>
        /// The first item of <paramref name="array"/> or, if it is empty,
        /// <c>default(T)</c>.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="array"/> is null.
        /// </exception>
        internal static T FirstOrDefault<T>(T[] array)
        {
            // A null array is rejected rather than treated as empty, so callers cannot confuse it
            // with an empty result.
            if(array == null)
                throw new ArgumentNullException();
            // For reference types an empty array and a null first element both return null.
            if(array.Length > 0)
                return(array[0]);
            return(default(T));
        }
    }
}
