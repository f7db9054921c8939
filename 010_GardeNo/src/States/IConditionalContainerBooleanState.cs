namespace GardeNo.States {
    /// <summary>
    /// Interface für einen IConditionalBooleanState, der aus bedingten Einzelzuständen zusammengesetzt ist
    /// (z.B. die Stop-Bedingung eines Workers).
    /// </summary>
    public interface IConditionalContainerBooleanState : IConditionalBooleanState, IContainerState<bool, IConditionalBooleanState> {
    }
}
