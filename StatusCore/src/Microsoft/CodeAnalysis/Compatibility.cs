/*
 * Declares attribute types under the namespaces where the C# compiler and analyzers look for them
 * by full name, so that language features such as required members, interpolated string handlers,
 * module initializers, overload priority and ref-safety rules can be used when the target
 * framework lacks these types. None of them has behavior beyond storing its constructor or
 * property values.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
namespace Microsoft.CodeAnalysis {sealed class EmbeddedAttribute:Attribute{}}
namespace System.Diagnostics.CodeAnalysis {
 /// <summary>
 /// Min and Max are typed as object so one attribute can carry bounds of any constant type.
 /// </summary>
 [AttributeUsage(AttributeTargets.Parameter,Inherited=false),ExcludeFromCodeCoverage]sealed class ConstantExpectedAttribute:Attribute{public object Min{get;set;}public object Max{get;set;}}
 [AttributeUsage(AttributeTargets.Constructor,AllowMultiple=false,Inherited=false),ExcludeFromCodeCoverage]sealed class SetsRequiredMembersAttribute:Attribute{}
 [AttributeUsage(AttributeTargets.Parameter|AttributeTargets.Method|AttributeTargets.Property,AllowMultiple=false,Inherited=false),ExcludeFromCodeCoverage]sealed class UnscopedRefAttribute:Attribute{}
}
namespace System.Runtime.CompilerServices {
 /// <summary>
 /// When several overloads are applicable, a higher Priority is preferred.
 /// </summary>
 [AttributeUsage(AttributeTargets.Method|AttributeTargets.Property|AttributeTargets.Constructor,AllowMultiple=false,Inherited=false),ExcludeFromCodeCoverage]sealed class OverloadResolutionPriorityAttribute(int priority):Attribute{public int Priority{get;}=priority;}
 [AttributeUsage(AttributeTargets.Parameter,Inherited=false),EditorBrowsable(EditorBrowsableState.Never),ExcludeFromCodeCoverage]sealed class RequiresLocationAttribute:Attribute{}
 [AttributeUsage(AttributeTargets.Class|AttributeTargets.Struct|AttributeTargets.Field|AttributeTargets.Property,AllowMultiple=false,Inherited=false),ExcludeFromCodeCoverage]sealed class RequiredMemberAttribute:Attribute{}
 [AttributeUsage(AttributeTargets.Class|AttributeTargets.Struct,AllowMultiple=false,Inherited=false),ExcludeFromCodeCoverage]sealed class InterpolatedStringHandlerAttribute:Attribute{}
 /// <summary>
 /// Version records which ref-safety rule set the module was built under.
 /// </summary>
 [AttributeUsage(AttributeTargets.Module,AllowMultiple=false,Inherited=false)]sealed class RefSafetyRulesAttribute(int version):Attribute{public int Version{get;}=version;}
 [AttributeUsage(AttributeTargets.Method,Inherited=false),ExcludeFromCodeCoverage]sealed class ModuleInitializerAttribute:Attribute{}
 /// <summary>
 /// AllowMultiple lets one attribute be applied per assembly name.
 /// </summary>
 [AttributeUsage(AttributeTargets.Assembly,AllowMultiple=true)]sealed class IgnoresAccessChecksToAttribute(string assemblyName):Attribute{}
}
