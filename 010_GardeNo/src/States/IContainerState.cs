namespace GardeNo.States {
    /// <summary>
    /// Interface für Klassen, die eine Zustandsinformation repräsentieren, die aus Einzelzuständen zusammengesetzt werden.
    /// </summary>
    /// <typeparam name="T">Datentyp des Containers.</typeparam>
    public interface IContainerState<T, S> : IState<T> where S : IState<T> {
        int Count { get; }
        S this[int index] { get; }
        void Add(S state);
        void Remove(S state);
        void Clear();
    }
}
