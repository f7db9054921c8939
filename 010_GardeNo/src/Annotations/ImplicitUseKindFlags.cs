using System;

namespace GardeNo.Annotations {
    /// <summary>
    /// Specific kinds of automatically marked as used symbols.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags {
        /// <summary>
        /// No use rules, which ordinarily mark something as use.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        /// <summary>
        /// Only entity marked with attribute considered used (getter/property/method/field property, contructor parameter).
        /// </summary>
        Access = 0x0001,
        /// <summary>
        /// Only entity marked with attribute considered used (setter/property/field property).
        /// </summary>
        Assign = 0x0002,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature. That means any unused constructor parameter
        /// won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 0x0004,
        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 0x0008,
    }
}
