/*
 * Declares the controller handed to variable-replacement callbacks. It exposes the source string,
 * the current source and target positions and the current target text. Two delegate signatures for
 * replacing a StringVariable go with it, and the older one takes a position and a ref addText flag
 * instead of the controller.
 */
namespace GardeNo.Utilities {
    /// <summary>Controls the replacement of string variables.</summary>
    public interface IStringReplacementController {
        string SourceString { get; }
        object Context { get; set; }
        int CurrentSourceIndex { get; }
        int CurrentTargetIndex { get; }
        bool IsAddingText { get; set; }
        string CurrentTargetString { get; }
        string Replace(int startPosition, int endPosition, object context);
        string Replace(string text, object context);
    }

    public delegate string ReplaceStringVariableDelegate(StringVariable stringVariable, IStringReplacementController controller);

    public delegate string ReplaceStringVariableDelegateOld(StringVariable stringVariable, int targetPosition, ref bool addText, object context);
}
