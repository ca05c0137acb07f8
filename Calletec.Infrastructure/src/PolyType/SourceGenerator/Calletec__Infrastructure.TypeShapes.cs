/*
 * Describes to PolyType how a JobId is taken apart and rebuilt, and how a JobProgress record shape
 * is built and kept. A JobId exposes one Guid property, Value, read through a getter that takes
 * the JobId by ref. Rebuilding a JobId goes through a one-slot argument state in a fixed order:
 * ArgumentStateConstructor creates the state, the parameter Setter writes the Guid into Argument0,
 * and ParameterizedConstructor passes Argument0 to the JobId(Guid) constructor. Reflection lookups
 * sit behind factory delegates, so they run only when called. The JobIdJsonConverter attribute is
 * recorded alongside the shape for System.Text.Json.
 */
namespace PolyType.SourceGenerator
{
    internal sealed partial class TypeShapeProvider_Calletec_Infrastructure : global::PolyType.SourceGenModel.SourceGenTypeShapeProvider
    {
        /// <summary>
        /// Returns a single property shape whose Getter reads Value directly, with no reflection.
        /// </summary>
        global::PolyType.Abstractions.IPropertyShape[] __CreateProperties_JobId()
        {
            return new global::PolyType.Abstractions.IPropertyShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenPropertyShape<global::Calletec.Infrastructure.Jobs.JobId, global::System.Guid>
                {
                    // Position 0 and the Guid type line up with the constructor parameter below,
                    // which is also named Value. MemberInfoFactory matches a public or non-public
                    // instance property Value of type Guid that has no index parameters.
                    Position = 0,
                    Name = "Value",
                    DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Calletec.Infrastructure.Jobs.JobId>)JobId,
                    PropertyType = Guid,
                    Getter = static (ref obj) => obj.Value,
                    MemberInfoFactory = static () => typeof(global::Calletec.Infrastructure.Jobs.JobId).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Type.EmptyTypes, null),
                    IsGetterPublic = true,
                    IsGetterNonNullable = true,
                },
            };
        }

        /// <summary>
        /// Builds the constructor shape over SmallArgumentState&lt;Guid&gt;. The cast of JobId
        /// throws InvalidCastException unless that shape is an object shape. The argument state
        /// starts with Argument0 at the default Guid, and that value reaches the JobId constructor
        /// unless the Setter overwrites it first.
        /// </summary>
        global::PolyType.Abstractions.IConstructorShape __CreateConstructor_JobId()
        {
            return new global::PolyType.SourceGenModel.SourceGenConstructorShape<global::Calletec.Infrastructure.Jobs.JobId, global::PolyType.SourceGenModel.SmallArgumentState<global::System.Guid>>
            {
                DeclaringType = (global::PolyType.Abstractions.IObjectTypeShape<global::Calletec.Infrastructure.Jobs.JobId>)JobId,
                ParametersFactory = __CreateConstructorParameters_JobId,
                ArgumentStateConstructor = static () => new global::PolyType.SourceGenModel.SmallArgumentState<global::System.Guid>(default(global::System.Guid)!, 1, 1ul),
                ParameterizedConstructor = static state => new global::Calletec.Infrastructure.Jobs.JobId(state.Argument0!),
                MethodBaseFactory = __ConstructorInfo_JobId,
                IsPublic = true,
            };
        }

        private global::PolyType.Abstractions.IParameterShape[] __CreateConstructorParameters_JobId()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Guid>, global::System.Guid>
                {
                    // Getter and Setter read and write Argument0, the same slot that
                    // ParameterizedConstructor passes to new JobId. IsRequired marks the Guid as a
                    // value that must be supplied.
                    Position = 0,
                    Name = "Value",
                    ParameterType = Guid,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsRequired = true,
                    IsNonNullable = true,
                    IsPublic = true,
                    Getter = static (ref state) => state.Argument0!,
                    Setter = static (ref state, value) => state.Argument0 = value,
                    ReflectionInfoFactory = static () => __ConstructorInfo_JobId()?.GetParameters()[0],
                },
            };
        }

        /// <summary>
        /// Finds the JobId instance constructor that takes exactly one Guid. GetConstructor returns
        /// null when none matches, and the ?. in ReflectionInfoFactory then yields null instead of
        /// throwing.
        /// </summary>
        private static global::System.Reflection.MethodBase __ConstructorInfo_JobId()
        {
            return typeof(global::Calletec.Infrastructure.Jobs.JobId).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.Guid), }, null);
        }

        private static global::PolyType.SourceGenModel.SourceGenAttributeInfo[] __CreateAttributes_JobId()
        {
            return new global::PolyType.SourceGenModel.SourceGenAttributeInfo[]
            {
                new global::PolyType.SourceGenModel.SourceGenAttributeInfo
                {
                    // Records the JsonConverterAttribute that names JobIdJsonConverter.
                    // IsInherited false marks it as declared on JobId itself.
                    Attribute = new global::System.Text.Json.Serialization.JsonConverterAttribute(typeof(global::Calletec.Infrastructure.Jobs.JobIdJsonConverter)),
                    IsInherited = false,
                },
            };
        }

        /// <summary>
        /// The ?? calls __Create_JobProgress only while __JobProgress is null. Once the field is
        /// set, later reads return the stored shape.
        /// </summary>
        public global::PolyType.Abstractions.ITypeShape<global::Calletec.Infrastructure.Jobs.JobProgress> JobProgress
            => __JobProgress ?? __Init_Singleton(ref __JobProgress, __Create_JobProgress());
        private global::PolyType.Abstractions.ITypeShape<global::Calletec.Infrastructure.Jobs.JobProgress> __Create_JobProgress()
        {
            var result = new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::Calletec.Infrastructure.Jobs.JobProgress>
            {
                // The factories are passed as method groups and are not invoked here, so the
                // JobProgress properties and constructor are built only when requested.
                PropertiesFactory = __CreateProperties_JobProgress,
                ConstructorFactory = __CreateConstructor_JobProgress,
                IsRecordType = true,
            };
            // Provider is set after the initializer, so the shape records this provider as its
            // owner before it is returned.
            result.Provider = this;
            return result;
        }
    }
}
