/*
 * Gives each job-control method and the server identity contract a shape, so a caller can read
 * each method's name, parameter order, defaults, result type and contract attribute, and call it
 * through stored delegates. Each numbered method has three helpers that share its index: a
 * method-shape factory, a parameter-shape factory and a reflection lookup. The method shape holds
 * the other two as factories, so parameter arrays and MethodInfo objects are built only when asked
 * for. Arguments travel in a SmallArgumentState whose slots follow parameter Position. Getter,
 * setter and invoker delegates are created once and kept in LambdaCache fields for reuse.
 */
#nullable enable
#pragma warning disable CS0618

namespace PolyType.SourceGenerator
{
    internal sealed partial class TypeShapeProvider_Calletec_Infrastructure : global::PolyType.SourceGenModel.SourceGenTypeShapeProvider
    {
        /// <summary>
        /// Builds ListAsync's only parameter. Because the method takes just a CancellationToken,
        /// the argument state is SmallArgumentState&lt;CancellationToken&gt; rather than a tuple,
        /// and both getter and setter are typed on that state.
        /// </summary>
        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IJobApi_2()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>
                {
                    // Position 0 must equal the index that ReflectionInfoFactory passes to
                    // GetParameters. HasDefaultValue without IsRequired lets a call leave the
                    // token out. The first build stores the getter and setter in LambdaCache
                    // fields, and the ?? check hands the same delegates back on every later build.
                    Position = 0,
                    Name = @"cancellationToken",
                    ParameterType = CancellationToken,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsNonNullable = true,
                    IsPublic = true,
                    HasDefaultValue = true,
                    Getter = LambdaCache.ListAsync_CancellationToken_Getter ?? (LambdaCache.ListAsync_CancellationToken_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>(LambdaCache.Instance.GetListAsyncCancellationToken)),
                    Setter = LambdaCache.ListAsync_CancellationToken_Setter ?? (LambdaCache.ListAsync_CancellationToken_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>(LambdaCache.Instance.SetListAsyncCancellationToken)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_2()?.GetParameters()[0],
                },
            };
        }

        /// <summary>
        /// Finds ListAsync on IJobApi by name and exact parameter types. The flags cover instance,
        /// static, public and non-public members, and the one-element type array selects the
        /// overload that takes only a CancellationToken. If no method matches, for example after a
        /// second parameter is added, GetMethod returns null. The ?. in ReflectionInfoFactory then
        /// gives null instead of throwing.
        /// </summary>
        private static global::System.Reflection.MethodBase __MethodInfo_IJobApi_2()
        {
            return typeof(global::Calletec.Infrastructure.Transport.IJobApi).GetMethod("ListAsync", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(global::System.Threading.CancellationToken), }, null);
        }

        /// <summary>
        /// Describes WatchProgressAsync. Its return value is the
        /// IAsyncEnumerable&lt;JobProgress&gt; itself, and unlike the command methods below it does
        /// not set IsAsync. ReturnType therefore names the stream type, not an awaited result.
        /// </summary>
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IJobApi_3_WatchProgressAsync()
        {
            // The three generic arguments fix the declaring interface, the argument state (a JobId
            // and a CancellationToken tuple) and the result type. The invoker delegate must use
            // exactly these types.
            return new global::PolyType.SourceGenModel.SourceGenMethodShape<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Collections.Generic.IAsyncEnumerable<global::Calletec.Infrastructure.Jobs.JobProgress>>
            {
                // ArgumentStateConstructor makes a fresh state for each call: a default JobId, a
                // default token, a count of 2 and the value 1. In binary 1 is 01, so only bit 0 is
                // set. That is the id at Position 0, the one parameter marked IsRequired.
                // ParametersFactory and MethodBaseFactory are method groups, so nothing is built
                // until it is read.
                Name = @"WatchProgressAsync",
                IsPublic = true,
                DeclaringType = IJobApi,
                ReturnType = IAsyncEnumerable_JobProgress,
                ParametersFactory = __CreateMethodParameters_IJobApi_3,
                MethodBaseFactory = __MethodInfo_IJobApi_3,
                ArgumentStateConstructor = static () => new((default, default), 2, 1),
                MethodInvoker = LambdaCache.WatchProgressAsync_Invoker ?? (LambdaCache.WatchProgressAsync_Invoker = new global::PolyType.Abstractions.MethodInvoker<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Collections.Generic.IAsyncEnumerable<global::Calletec.Infrastructure.Jobs.JobProgress>>(LambdaCache.Instance.InvokeWatchProgressAsync)),
            };
        }

        /// <summary>
        /// Builds WatchProgressAsync's two parameters in signature order. Both use the (JobId,
        /// CancellationToken) state type, with the id in the first tuple slot and the token in the
        /// second.
        /// </summary>
        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IJobApi_3()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>
                {
                    // The id is required, non-nullable and has no default, so it is the only
                    // argument a call must supply. Its Position 0 matches the first tuple slot and
                    // GetParameters()[0].
                    Position = 0,
                    Name = @"id",
                    ParameterType = JobId,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsRequired = true,
                    IsNonNullable = true,
                    IsPublic = true,
                    Getter = LambdaCache.WatchProgressAsync_Id_Getter ?? (LambdaCache.WatchProgressAsync_Id_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.GetWatchProgressAsyncId)),
                    Setter = LambdaCache.WatchProgressAsync_Id_Setter ?? (LambdaCache.WatchProgressAsync_Id_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.SetWatchProgressAsyncId)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_3()?.GetParameters()[0],
                },
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>
                {
                    // The token sits at Position 1, which pairs with GetParameters()[1]. If the
                    // interface reordered id and token, both positions, the tuple order and these
                    // indexes would have to change together. Otherwise a Position would name a
                    // different parameter than reflection reports.
                    Position = 1,
                    Name = @"cancellationToken",
                    ParameterType = CancellationToken,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsNonNullable = true,
                    IsPublic = true,
                    HasDefaultValue = true,
                    Getter = LambdaCache.WatchProgressAsync_CancellationToken_Getter ?? (LambdaCache.WatchProgressAsync_CancellationToken_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.GetWatchProgressAsyncCancellationToken)),
                    Setter = LambdaCache.WatchProgressAsync_CancellationToken_Setter ?? (LambdaCache.WatchProgressAsync_CancellationToken_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.SetWatchProgressAsyncCancellationToken)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_3()?.GetParameters()[1],
                },
            };
        }

        /// <summary>
        /// Looks up WatchProgressAsync(JobId, CancellationToken) by exact types. Changing either
        /// parameter type makes GetMethod return null, which leaves the parameters without
        /// reflection info.
        /// </summary>
        private static global::System.Reflection.MethodBase __MethodInfo_IJobApi_3()
        {
            return typeof(global::Calletec.Infrastructure.Transport.IJobApi).GetMethod("WatchProgressAsync", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(global::Calletec.Infrastructure.Jobs.JobId), typeof(global::System.Threading.CancellationToken), }, null);
        }

        /// <summary>
        /// Describes CancelAsync. IsAsync together with ReturnType Boolean records that the call is
        /// awaited and yields a bool. The invoker's third type argument is bool for the same
        /// reason.
        /// </summary>
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IJobApi_4_CancelAsync()
        {
            // The signature matches WatchProgressAsync's (id, then token), so the state type and
            // the constructor values (2 slots, required mask 1) are the same. Only the name, the
            // async flag, the result type and the cached invoker differ.
            return new global::PolyType.SourceGenModel.SourceGenMethodShape<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, bool>
            {
                Name = @"CancelAsync",
                IsPublic = true,
                IsAsync = true,
                DeclaringType = IJobApi,
                ReturnType = Boolean,
                ParametersFactory = __CreateMethodParameters_IJobApi_4,
                MethodBaseFactory = __MethodInfo_IJobApi_4,
                ArgumentStateConstructor = static () => new((default, default), 2, 1),
                MethodInvoker = LambdaCache.CancelAsync_Invoker ?? (LambdaCache.CancelAsync_Invoker = new global::PolyType.Abstractions.MethodInvoker<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, bool>(LambdaCache.Instance.InvokeCancelAsync)),
            };
        }

        /// <summary>
        /// Builds CancelAsync's parameters. The index 4 in this name must match
        /// __MethodInfo_IJobApi_4 and the ParametersFactory set in the CancelAsync shape. A
        /// mismatch would attach another method's parameters.
        /// </summary>
        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IJobApi_4()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>
                {
                    // The getter and setter use their own CancelAsync_Id fields in LambdaCache.
                    // Once those fields are set, the ?? check always returns the stored delegate,
                    // so another method's field must not be reused here.
                    Position = 0,
                    Name = @"id",
                    ParameterType = JobId,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsRequired = true,
                    IsNonNullable = true,
                    IsPublic = true,
                    Getter = LambdaCache.CancelAsync_Id_Getter ?? (LambdaCache.CancelAsync_Id_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.GetCancelAsyncId)),
                    Setter = LambdaCache.CancelAsync_Id_Setter ?? (LambdaCache.CancelAsync_Id_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.SetCancelAsyncId)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_4()?.GetParameters()[0],
                },
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>
                {
                    // This optional token follows the required id. A call that passes only an id
                    // leaves slot 2 of the state at default(CancellationToken), which equals
                    // CancellationToken.None.
                    Position = 1,
                    Name = @"cancellationToken",
                    ParameterType = CancellationToken,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsNonNullable = true,
                    IsPublic = true,
                    HasDefaultValue = true,
                    Getter = LambdaCache.CancelAsync_CancellationToken_Getter ?? (LambdaCache.CancelAsync_CancellationToken_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.GetCancelAsyncCancellationToken)),
                    Setter = LambdaCache.CancelAsync_CancellationToken_Setter ?? (LambdaCache.CancelAsync_CancellationToken_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.SetCancelAsyncCancellationToken)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_4()?.GetParameters()[1],
                },
            };
        }

        /// <summary>
        /// Exact-type lookup for CancelAsync(JobId, CancellationToken). It is reached only through
        /// the MethodBaseFactory and ReflectionInfoFactory delegates, never during ordinary
        /// invocation setup.
        /// </summary>
        private static global::System.Reflection.MethodBase __MethodInfo_IJobApi_4()
        {
            return typeof(global::Calletec.Infrastructure.Transport.IJobApi).GetMethod("CancelAsync", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(global::Calletec.Infrastructure.Jobs.JobId), typeof(global::System.Threading.CancellationToken), }, null);
        }

        /// <summary>
        /// Describes PauseAsync with the same state layout as CancelAsync and a bool result read
        /// after the call completes.
        /// </summary>
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IJobApi_5_PauseAsync()
        {
            return new global::PolyType.SourceGenModel.SourceGenMethodShape<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, bool>
            {
                // Worked call: a request carrying only an id starts from the state (default,
                // default) with mask 1. Position 0 is then set to the id, so bit 0 is satisfied,
                // and the token stays default before InvokePauseAsync runs.
                Name = @"PauseAsync",
                IsPublic = true,
                IsAsync = true,
                DeclaringType = IJobApi,
                ReturnType = Boolean,
                ParametersFactory = __CreateMethodParameters_IJobApi_5,
                MethodBaseFactory = __MethodInfo_IJobApi_5,
                ArgumentStateConstructor = static () => new((default, default), 2, 1),
                MethodInvoker = LambdaCache.PauseAsync_Invoker ?? (LambdaCache.PauseAsync_Invoker = new global::PolyType.Abstractions.MethodInvoker<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, bool>(LambdaCache.Instance.InvokePauseAsync)),
            };
        }

        /// <summary>
        /// Builds PauseAsync's parameter array afresh on each call of this factory. The array is
        /// new each time, but the getter and setter delegates inside it are the cached ones.
        /// </summary>
        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IJobApi_5()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>
                {
                    // Same rules as the other id parameters: required, non-nullable, no default,
                    // Position 0. Its delegates live in the PauseAsync_Id fields.
                    Position = 0,
                    Name = @"id",
                    ParameterType = JobId,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsRequired = true,
                    IsNonNullable = true,
                    IsPublic = true,
                    Getter = LambdaCache.PauseAsync_Id_Getter ?? (LambdaCache.PauseAsync_Id_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.GetPauseAsyncId)),
                    Setter = LambdaCache.PauseAsync_Id_Setter ?? (LambdaCache.PauseAsync_Id_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.SetPauseAsyncId)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_5()?.GetParameters()[0],
                },
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>
                {
                    // The optional token at Position 1 uses the PauseAsync_CancellationToken
                    // fields. The Position and the GetParameters index must stay equal.
                    Position = 1,
                    Name = @"cancellationToken",
                    ParameterType = CancellationToken,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsNonNullable = true,
                    IsPublic = true,
                    HasDefaultValue = true,
                    Getter = LambdaCache.PauseAsync_CancellationToken_Getter ?? (LambdaCache.PauseAsync_CancellationToken_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.GetPauseAsyncCancellationToken)),
                    Setter = LambdaCache.PauseAsync_CancellationToken_Setter ?? (LambdaCache.PauseAsync_CancellationToken_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.SetPauseAsyncCancellationToken)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_5()?.GetParameters()[1],
                },
            };
        }

        /// <summary>
        /// Resolves PauseAsync(JobId, CancellationToken) on IJobApi. The lookup searches only
        /// IJobApi's own declared methods, so it returns null if the method moves to an interface
        /// that IJobApi inherits.
        /// </summary>
        private static global::System.Reflection.MethodBase __MethodInfo_IJobApi_5()
        {
            return typeof(global::Calletec.Infrastructure.Transport.IJobApi).GetMethod("PauseAsync", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(global::Calletec.Infrastructure.Jobs.JobId), typeof(global::System.Threading.CancellationToken), }, null);
        }

        /// <summary>
        /// Describes ResumeAsync, the last IJobApi command, with the same (id, token) state and
        /// bool result as PauseAsync and CancelAsync.
        /// </summary>
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IJobApi_6_ResumeAsync()
        {
            return new global::PolyType.SourceGenModel.SourceGenMethodShape<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, bool>
            {
                // When adding a method on this pattern, it needs a new index and its own
                // LambdaCache field names. Copying this block without renaming ResumeAsync_Invoker
                // would make ?? return the ResumeAsync delegate for the new method.
                Name = @"ResumeAsync",
                IsPublic = true,
                IsAsync = true,
                DeclaringType = IJobApi,
                ReturnType = Boolean,
                ParametersFactory = __CreateMethodParameters_IJobApi_6,
                MethodBaseFactory = __MethodInfo_IJobApi_6,
                ArgumentStateConstructor = static () => new((default, default), 2, 1),
                MethodInvoker = LambdaCache.ResumeAsync_Invoker ?? (LambdaCache.ResumeAsync_Invoker = new global::PolyType.Abstractions.MethodInvoker<global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, bool>(LambdaCache.Instance.InvokeResumeAsync)),
            };
        }

        /// <summary>
        /// Builds ResumeAsync's parameters. The getter and setter fields here are distinct from
        /// those of the other commands, even though the types are identical.
        /// </summary>
        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IJobApi_6()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>
                {
                    // Required id at Position 0, which lines up with bit 0 of the mask 1 given in
                    // the ResumeAsync shape's ArgumentStateConstructor.
                    Position = 0,
                    Name = @"id",
                    ParameterType = JobId,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsRequired = true,
                    IsNonNullable = true,
                    IsPublic = true,
                    Getter = LambdaCache.ResumeAsync_Id_Getter ?? (LambdaCache.ResumeAsync_Id_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.GetResumeAsyncId)),
                    Setter = LambdaCache.ResumeAsync_Id_Setter ?? (LambdaCache.ResumeAsync_Id_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::Calletec.Infrastructure.Jobs.JobId>(LambdaCache.Instance.SetResumeAsyncId)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_6()?.GetParameters()[0],
                },
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>
                {
                    // Optional token at Position 1. HasDefaultValue lets callers skip it, and the
                    // state keeps default(CancellationToken) when they do.
                    Position = 1,
                    Name = @"cancellationToken",
                    ParameterType = CancellationToken,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsNonNullable = true,
                    IsPublic = true,
                    HasDefaultValue = true,
                    Getter = LambdaCache.ResumeAsync_CancellationToken_Getter ?? (LambdaCache.ResumeAsync_CancellationToken_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.GetResumeAsyncCancellationToken)),
                    Setter = LambdaCache.ResumeAsync_CancellationToken_Setter ?? (LambdaCache.ResumeAsync_CancellationToken_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.Threading.CancellationToken)>, global::System.Threading.CancellationToken>(LambdaCache.Instance.SetResumeAsyncCancellationToken)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobApi_6()?.GetParameters()[1],
                },
            };
        }

        /// <summary>
        /// Exact-type lookup for ResumeAsync. A null result passes through the ?. in
        /// ReflectionInfoFactory and gives a null ParameterInfo.
        /// </summary>
        private static global::System.Reflection.MethodBase __MethodInfo_IJobApi_6()
        {
            return typeof(global::Calletec.Infrastructure.Transport.IJobApi).GetMethod("ResumeAsync", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(global::Calletec.Infrastructure.Jobs.JobId), typeof(global::System.Threading.CancellationToken), }, null);
        }

        /// <summary>
        /// Attaches StreamJsonRpc's JsonRpcContractAttribute to IJobApi's shape. Each build of the
        /// array creates a new attribute instance.
        /// </summary>
        private static global::PolyType.SourceGenModel.SourceGenAttributeInfo[] __CreateAttributes_IJobApi()
        {
            return new global::PolyType.SourceGenModel.SourceGenAttributeInfo[]
            {
                new global::PolyType.SourceGenModel.SourceGenAttributeInfo
                {
                    // IsInherited false records that the attribute is placed directly on IJobApi,
                    // not picked up from a base type.
                    Attribute = new global::StreamJsonRpc.JsonRpcContractAttribute(),
                    IsInherited = false,
                },
            };
        }

        /// <inheritdoc cref="ITypeShape{T}" />
        public global::PolyType.ITypeShape<global::Calletec.Infrastructure.Transport.IJobServerIdentity> IJobServerIdentity => __IJobServerIdentity ?? this.__Init_Singleton<global::PolyType.ITypeShape<global::Calletec.Infrastructure.Transport.IJobServerIdentity>>(ref __IJobServerIdentity, __Create_IJobServerIdentity());
        /// <summary>
        /// The IJobServerIdentity property returns its stored field when set. Otherwise it calls
        /// this factory first and then passes the new shape and a reference to that field to
        /// __Init_Singleton. The shape object is therefore built before __Init_Singleton sees the
        /// field.
        /// </summary>
        private global::PolyType.ITypeShape<global::Calletec.Infrastructure.Transport.IJobServerIdentity> __Create_IJobServerIdentity()
        {
            return new global::PolyType.SourceGenModel.SourceGenObjectTypeShape<global::Calletec.Infrastructure.Transport.IJobServerIdentity>
            {
                // Only methods and attributes are given here; no property or constructor factories
                // are set. Both factories are method groups, so the lists are built when first
                // read.
                MethodsFactory = __CreateMethods_IJobServerIdentity,
                AttributeFactory = __CreateAttributes_IJobServerIdentity,
                Provider = this,
            };
        }

        /// <summary>
        /// Lists LockPathAsync as the only method, at index 0. That index is the number its
        /// parameter factory and reflection lookup carry.
        /// </summary>
        private global::PolyType.Abstractions.IMethodShape[] __CreateMethods_IJobServerIdentity()
        {
            return new global::PolyType.Abstractions.IMethodShape[]
            {
                __CreateMethod_IJobServerIdentity_0_LockPathAsync(),
            };
        }

        /// <summary>
        /// Builds LockPathAsync's single parameter. With one value, the state is
        /// SmallArgumentState&lt;CancellationToken&gt; directly, with no tuple.
        /// </summary>
        private global::PolyType.Abstractions.IParameterShape[] __CreateMethodParameters_IJobServerIdentity_0()
        {
            return new global::PolyType.Abstractions.IParameterShape[]
            {
                new global::PolyType.SourceGenModel.SourceGenParameterShape<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>
                {
                    // Position 0 pairs with GetParameters()[0] from
                    // __MethodInfo_IJobServerIdentity_0. The token is optional and non-nullable,
                    // and its delegates sit in the LockPathAsync fields.
                    Position = 0,
                    Name = @"cancellationToken",
                    ParameterType = CancellationToken,
                    Kind = global::PolyType.Abstractions.ParameterKind.MethodParameter,
                    IsNonNullable = true,
                    IsPublic = true,
                    HasDefaultValue = true,
                    Getter = LambdaCache.LockPathAsync_CancellationToken_Getter ?? (LambdaCache.LockPathAsync_CancellationToken_Getter = new global::PolyType.Abstractions.Getter<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>(LambdaCache.Instance.GetLockPathAsyncCancellationToken)),
                    Setter = LambdaCache.LockPathAsync_CancellationToken_Setter ?? (LambdaCache.LockPathAsync_CancellationToken_Setter = new global::PolyType.Abstractions.Setter<global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, global::System.Threading.CancellationToken>(LambdaCache.Instance.SetLockPathAsyncCancellationToken)),
                    ReflectionInfoFactory = () => __MethodInfo_IJobServerIdentity_0()?.GetParameters()[0],
                },
            };
        }

        /// <summary>
        /// Describes LockPathAsync as an awaited call whose result is a string. DeclaringType reads
        /// the IJobServerIdentity property, so the method refers to the one stored type shape
        /// rather than building another.
        /// </summary>
        private global::PolyType.Abstractions.IMethodShape __CreateMethod_IJobServerIdentity_0_LockPathAsync()
        {
            return new global::PolyType.SourceGenModel.SourceGenMethodShape<global::Calletec.Infrastructure.Transport.IJobServerIdentity, global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, string>
            {
                // The state constructor new(default, 1, 0) gives one slot and a mask of 0, with no
                // bits set, because the only parameter, the token, is optional. For example, a
                // call with no arguments keeps the token at default and meets every required bit
                // before InvokeLockPathAsync runs.
                Name = @"LockPathAsync",
                IsPublic = true,
                IsAsync = true,
                DeclaringType = IJobServerIdentity,
                ReturnType = String,
                ParametersFactory = __CreateMethodParameters_IJobServerIdentity_0,
                MethodBaseFactory = __MethodInfo_IJobServerIdentity_0,
                ArgumentStateConstructor = static () => new(default, 1, 0),
                MethodInvoker = LambdaCache.LockPathAsync_Invoker ?? (LambdaCache.LockPathAsync_Invoker = new global::PolyType.Abstractions.MethodInvoker<global::Calletec.Infrastructure.Transport.IJobServerIdentity, global::PolyType.SourceGenModel.SmallArgumentState<global::System.Threading.CancellationToken>, string>(LambdaCache.Instance.InvokeLockPathAsync)),
            };
        }
    }
}
