namespace GardeNo.States {
    /// <summary>Handler für Boolean-State Änderungen.</summary>
    public delegate void BooleanStateChangedHandler(IBooleanState sender);

    /// <summary>
    /// Interface für Klassen, die einen boolschen Wert repräsentieren, welcher als Zustandsinformation oder zur Steuerung eines Zustands genutzt werden kann.
    /// </summary>
    public interface IBooleanState : IState<bool> {
        new event BooleanStateChangedHandler StateChanged;
        bool IsEnabled();
    }

    /// <summary>
    /// Interface für einen IBooleanState, der abgefragt werden kann, um dort die Zustandsprüfung durchzuführen.
    /// Der Check sollte nach den Status-Änderungsereignissen möglich sein, damit auch bei Änderung von denen der Wert berechnet ist.
    /// </summary>
    public interface IConditionalBooleanState : IBooleanState, IState<bool> {
        void Check();

		string Reason { get; }
    }
}
