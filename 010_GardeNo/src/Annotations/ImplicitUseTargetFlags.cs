using System;

namespace GardeNo.Annotations {
    /// <summary>
    /// Specify what is considered to be used implicitly and marked with <see cref="ImplicitUseKindFlags"/>: type members, entity marked with attribute or both.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags {
        /// <summary>
        /// Is setting <see cref="Itself"/> used.
        /// </summary>
        Default = Itself,
        /// <summary>
        /// The entity itself is used and implicitly marked as <see cref="ImplicitUseKindFlags"/>.
        /// </summary>
        Itself = 1,
        /// <summary>
        /// Members of entity marked with attribute are used and implicitly marked as <see cref="ImplicitUseKindFlags"/>.
        /// </summary>
        Members = 2,
        /// <summary>
        /// The entiry itself including all members are implicitly marked as <see cref="ImplicitUseKindFlags"/>.
        /// </summary>
        WithMembers = Itself | Members
    }
}
