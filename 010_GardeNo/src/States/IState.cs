using System;
using System.ComponentModel;

namespace GardeNo.States {
    /// <summary>
    /// Handler-Delegate für Änderungen eines Zustands.
    /// </summary>
    /// <typeparam name="T">Wert des zugrundeliegenden Zustands.</typeparam>
    /// <param name="sender">Absender des Ereignisses.</param>
    public delegate void StateChangedHandler<T>(IState<T> sender);

    /// <summary>
    /// Interface für Klassen, die eine Zustandsinformation repräsentieren.
    /// </summary>
    /// <typeparam name="T">Datentyp des Zustandswertes.</typeparam>
    public interface IState<T> : IDisposable, INotifyPropertyChanged {
        /// <summary>Name des Zustands.</summary>
        string Name { get; }

        /// <summary>Wert des Zustand.</summary>
        T Value { get; }

        /// <summary>Liefert den Wert des Zustand.
        /// Wird der Flag <paramref name="checkActual" /> gesetzt, so wird der gemeldete Wert geprüft und neu berechnet oder abgefragt, bevor er zurückgegeben wird. </summary>
        /// <param name="checkActual">True, wenn sichergestellt sein soll, dass der zurückgelieferte Wert auch der Aktuelle ist.</param>
        T GetValue(bool checkActual=false);

        event StateChangedHandler<T> StateChanged;
    }
}
