/*
 * Declares, inside this assembly, the nullable-flow attributes that the C# compiler recognises by
 * their full name. It also declares two public attribute types in the Newtonsoft.Json namespace,
 * one for array-container options and one for marking a deserialisation constructor.
 */
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Nullable-analysis attributes that net48 does not provide.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true)]
    internal sealed class NotNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>
        /// The flag is the return value after which the argument is known to be non-null; true
        /// means a true result guarantees non-null.
        /// </summary>
        public NotNullWhenAttribute(bool returnValue) { ReturnValue = returnValue; }
        public bool ReturnValue { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class MaybeNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    internal sealed class AllowNullAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal class DoesNotReturnIfAttribute : Attribute
    {
        /// <summary>
        /// The flag is the argument value that makes the method not return, so analysis treats code
        /// after such a call as unreachable.
        /// </summary>
        public DoesNotReturnIfAttribute(bool parameterValue) { ParameterValue = parameterValue; }
        public bool ParameterValue { get; }
    }
}

namespace Newtonsoft.Json
{
    /// <summary>Marks a class or interface to be serialized as a JSON array.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class JsonArrayAttribute : JsonContainerAttribute
    {
        /// <summary>
        /// Defaults to false, so null items stay disallowed unless the property or the bool
        /// constructor sets it.
        /// </summary>
        private bool _allowNullItems;
        public bool AllowNullItems { get => _allowNullItems; set => _allowNullItems = value; }
        public JsonArrayAttribute() { }
        public JsonArrayAttribute(bool allowNullItems) { _allowNullItems = allowNullItems; }
        /// <summary>
        /// Only the id reaches the base attribute; AllowNullItems stays false here.
        /// </summary>
        public JsonArrayAttribute(string id) : base(id) { }
    }

    /// <summary>Marks a constructor for JSON deserialisation.</summary>
    [System.AttributeUsage(System.AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class JsonConstructorAttribute : System.Attribute { }
}
