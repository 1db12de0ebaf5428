using System;

namespace MIRAController.Annotations
{
    /// <summary>
    /// Specifies how a marked symbol is considered to be used implicitly.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags : int
    {
        /// <summary>
        /// Combination of <see cref="Access"/>, <see cref="Assign"/> and <see cref="InstantiatedWithFixedConstructorSignature"/>.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Access = 1,

        /// <summary>
        /// Indicates implicit assignment to a member.
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature.
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,  
    }

    /// <summary>
    /// Specify what is considered to be used implicitly.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Equals Itself (1). An enum member may refer to a member declared after it.
        /// </summary>
        Default = Itself,
       
        /// <summary>
        /// Entity marked with attribute considered used.
        /// </summary>
        Itself = 1,
       
        /// <summary>
        /// Members of entity marked with attribute are considered used.
        /// </summary>
        Members = 2,
            
        /// <summary> This flag is an alias for <see cref="Itself"/> | <see cref="Members"/>. </summary>
        WithMembers = Itself | Members
    }

    /// <summary>
    /// The enumeration is used to denote possible condition types.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>Return value is always <c>true</c>.</summary>
        IS_TRUE = 0,
        
        /// <summary>Return value is always <c>false</c>.</summary>
        IS_FALSE = 1,
        
        /// <summary>Return value is always <c>null</c>.</summary>
        IS_NULL = 2,
        
        /// <summary>Return value is always not <c>null</c>.</summary>
        IS_NOT_NULL = 3,
    }

    /// <summary>
    /// UpdatedContent is 6 and includes the ModifyExistingContent bit, so a test for bit 2 also
    /// matches it.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>Method does not use or modify content of the collection.</summary>
        None = 0,
        /// <summary>Method only reads content of the collection.</summary>
        Read = 1,
        /// <summary>Method can change content of the collection but does not add new elements.</summary>
        ModifyExistingContent = 2,
        /// <summary>Method can add new elements to the collection.</summary>
        UpdatedContent = ModifyExistingContent | 4
    }

    /// <summary>
    /// Marks the method that raises PropertyChanged for the property named by its argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }

}
