using System.Collections.Generic;

namespace GardeNo.Utilities {
    /// <summary>Property with indexed access to its elements.</summary>
    public interface IIndexedProperty<T> : IEnumerable<T> {
        T this[int index] { get; set; }
        int Count { get; }
        void Add(T element);
    }

    /// <summary>Read only property with indexed access to its elements.</summary>
    public interface IIndexedReadOnlyProperty<out T> : IEnumerable<T> {
        T this[int index] { get; }
        int Count { get; }
    }

    /// <summary>Property with access to its elements by an index of a certain type.</summary>
    public interface IIndexedTypeProperty<T, in I> : IIndexedProperty<T> {
        T this[I index] { get; set; }
    }

    /// <summary>Read only property with access to its elements by an index of a certain type.</summary>
    public interface IIndexedTypeReadOnlyProperty<out T, in I> : IIndexedReadOnlyProperty<T> {
        T this[I index] { get; }
        bool Contains(I index);
    }
}
