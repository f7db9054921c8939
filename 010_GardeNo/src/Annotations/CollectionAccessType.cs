using System;

namespace GardeNo.Annotations {
    /// <summary>
    /// Specifies the details on how the annotated collection is accessed: whether it is only read from or
    /// modified from within the method, and if it is modified, what are the modification operations that
    /// are performed.
    /// </summary>
    [Flags]
    public enum CollectionAccessType {
        /// <summary>
        /// Access type is unknown or is not relevant (e.g. in the case of <see cref="T:GardeNo.Utilities.Extensions.ArrayExtension.Contains"/> call).
        /// </summary>
        None = 0,
        /// <summary>
        /// Only read-access to content (no modification methods or properties were used). 
        /// Usually, the annotated parameter value is passed to another method that accepts a collection argument, e.g.:
        /// <code>void Foo([ItemNotNull] List&lt;string&gt; books) => Console.WriteLine(books.Count);</code>
        /// </summary>
        Read = 0b01,
        /// <summary>
        /// Allow to add/remove items to/from the collection.
        /// </summary>
        ModifyExistingContent = 0b10,
        /// <summary>
        /// Maximum access type: allow to fully change the content of the passed collection
        /// (for instance, declare array variable and pass it to the annotated parameter).
        /// </summary>
        UpdatedContent = 0b100 | ModifyExistingContent
    }
}
