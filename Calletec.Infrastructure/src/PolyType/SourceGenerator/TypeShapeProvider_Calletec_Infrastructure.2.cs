/*
 * Gives the serializer typed access to JobRequest, JobSnapshot and three JobProgress members.
 * Object getters read properties from an existing instance. Argument getters and setters read and
 * write one slot of a SmallArgumentState tuple, and each setter also marks that slot's index. The
 * Create methods then build an instance from that state, copying an optional member only when its
 * index was marked. The attribute-provider methods find the matching PropertyInfo by reflection,
 * and the Nullable helpers wrap and unwrap the value types that the tuples hold in nullable form.
 */
#pragma warning disable

namespace PolyType.SourceGenerator
{
    internal sealed partial class TypeShapeProvider_Calletec_Infrastructure : global::PolyType.SourceGenModel.SourceGenTypeShapeProvider
    {
        private sealed partial class Accessors
        {
            /// <summary>
            /// Reads the Cancelled slot, which sits at zero-based index 56 of a 59-slot tuple. A C#
            /// tuple keeps its first seven items directly and puts the rest in a nested Rest tuple,
            /// seven per level. Index 56 therefore needs 56 / 7 = 8 Rest hops with remainder 0,
            /// which gives Item1. Cancelled, Error and ErrorDetail are the last three slots,
            /// indexes 56 to 58, and all of them sit on that eighth nested level.
            /// </summary>
            internal bool GetJobProgressCancelledArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Int32, global::System.Int32, global::System.Double, global::System.Int64, global::System.Int64, global::System.Double?, global::System.Boolean, global::System.String, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Collections.Generic.IReadOnlyList<global::System.Double>, global::System.Collections.Generic.IReadOnlyList<global::System.Int32>, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.String, global::System.Int32?, global::System.Double?, global::System.DateTimeOffset?, global::System.Double?, global::System.Int32?, global::System.Int64, global::System.Int64, global::System.String, global::System.String, global::System.String, global::Calletec.Infrastructure.Jobs.RentedRunStage?, global::System.String, global::System.String, global::System.Boolean, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Double?, global::System.Double?, global::System.Boolean?, global::System.Boolean?, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Decimal?, global::System.String, global::System.Boolean, global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Rendering.FrameIdentityOutcome>, global::System.Boolean, global::System.Boolean, global::System.String, global::System.String)> state) { return state.Arguments.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Item1; }
            /// <summary>
            /// Writes Cancelled into the same nested Item1 and marks index 56. The mark number must
            /// match the slot position, so any change to the tuple layout has to move both the Rest
            /// path and this number together. The state is passed by ref, so both the write and the
            /// mark land in the caller's state.
            /// </summary>
            internal void SetJobProgressCancelledArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Int32, global::System.Int32, global::System.Double, global::System.Int64, global::System.Int64, global::System.Double?, global::System.Boolean, global::System.String, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Collections.Generic.IReadOnlyList<global::System.Double>, global::System.Collections.Generic.IReadOnlyList<global::System.Int32>, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.String, global::System.Int32?, global::System.Double?, global::System.DateTimeOffset?, global::System.Double?, global::System.Int32?, global::System.Int64, global::System.Int64, global::System.String, global::System.String, global::System.String, global::Calletec.Infrastructure.Jobs.RentedRunStage?, global::System.String, global::System.String, global::System.Boolean, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Double?, global::System.Double?, global::System.Boolean?, global::System.Boolean?, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Decimal?, global::System.String, global::System.Boolean, global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Rendering.FrameIdentityOutcome>, global::System.Boolean, global::System.Boolean, global::System.String, global::System.String)> state, global::System.Boolean value) { state.Arguments.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Item1 = value; state.MarkArgumentSet(56); }
            /// <summary>
            /// Returns JobProgress's Cancelled property as the attribute source. The lookup covers
            /// instance members, public or not, and requires a bool return type and no index
            /// parameters, so an indexer or a same-named property of another type never matches.
            /// GetProperty returns null when nothing matches, and that null is passed back as is.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetJobProgressCancelledAttributeProvider() { return typeof(global::Calletec.Infrastructure.Jobs.JobProgress).GetProperty("Cancelled", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, null); }
            /// <summary>
            /// Error is index 57, one past Cancelled, so after the same eight Rest hops it is Item2
            /// of the last level.
            /// </summary>
            internal global::System.String GetJobProgressErrorArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Int32, global::System.Int32, global::System.Double, global::System.Int64, global::System.Int64, global::System.Double?, global::System.Boolean, global::System.String, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Collections.Generic.IReadOnlyList<global::System.Double>, global::System.Collections.Generic.IReadOnlyList<global::System.Int32>, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.String, global::System.Int32?, global::System.Double?, global::System.DateTimeOffset?, global::System.Double?, global::System.Int32?, global::System.Int64, global::System.Int64, global::System.String, global::System.String, global::System.String, global::Calletec.Infrastructure.Jobs.RentedRunStage?, global::System.String, global::System.String, global::System.Boolean, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Double?, global::System.Double?, global::System.Boolean?, global::System.Boolean?, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Decimal?, global::System.String, global::System.Boolean, global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Rendering.FrameIdentityOutcome>, global::System.Boolean, global::System.Boolean, global::System.String, global::System.String)> state) { return state.Arguments.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Item2; }
            /// <summary>
            /// Stores Error in Item2 and marks index 57. A null value is stored and marked like any
            /// other.
            /// </summary>
            internal void SetJobProgressErrorArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Int32, global::System.Int32, global::System.Double, global::System.Int64, global::System.Int64, global::System.Double?, global::System.Boolean, global::System.String, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Collections.Generic.IReadOnlyList<global::System.Double>, global::System.Collections.Generic.IReadOnlyList<global::System.Int32>, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.String, global::System.Int32?, global::System.Double?, global::System.DateTimeOffset?, global::System.Double?, global::System.Int32?, global::System.Int64, global::System.Int64, global::System.String, global::System.String, global::System.String, global::Calletec.Infrastructure.Jobs.RentedRunStage?, global::System.String, global::System.String, global::System.Boolean, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Double?, global::System.Double?, global::System.Boolean?, global::System.Boolean?, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Decimal?, global::System.String, global::System.Boolean, global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Rendering.FrameIdentityOutcome>, global::System.Boolean, global::System.Boolean, global::System.String, global::System.String)> state, global::System.String value) { state.Arguments.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Item2 = value; state.MarkArgumentSet(57); }
            /// <summary>
            /// Looks up Error on JobProgress the same way as Cancelled, but with a string return
            /// type.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetJobProgressErrorAttributeProvider() { return typeof(global::Calletec.Infrastructure.Jobs.JobProgress).GetProperty("Error", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null); }
            /// <summary>
            /// ErrorDetail is the final slot: index 58 = 8 × 7 + 2, so it is Item3 after eight Rest
            /// hops.
            /// </summary>
            internal global::System.String GetJobProgressErrorDetailArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Int32, global::System.Int32, global::System.Double, global::System.Int64, global::System.Int64, global::System.Double?, global::System.Boolean, global::System.String, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Collections.Generic.IReadOnlyList<global::System.Double>, global::System.Collections.Generic.IReadOnlyList<global::System.Int32>, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.String, global::System.Int32?, global::System.Double?, global::System.DateTimeOffset?, global::System.Double?, global::System.Int32?, global::System.Int64, global::System.Int64, global::System.String, global::System.String, global::System.String, global::Calletec.Infrastructure.Jobs.RentedRunStage?, global::System.String, global::System.String, global::System.Boolean, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Double?, global::System.Double?, global::System.Boolean?, global::System.Boolean?, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Decimal?, global::System.String, global::System.Boolean, global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Rendering.FrameIdentityOutcome>, global::System.Boolean, global::System.Boolean, global::System.String, global::System.String)> state) { return state.Arguments.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Item3; }
            /// <summary>
            /// Stores ErrorDetail and marks index 58, the highest index in this tuple.
            /// </summary>
            internal void SetJobProgressErrorDetailArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Int32, global::System.Int32, global::System.Double, global::System.Int64, global::System.Int64, global::System.Double?, global::System.Boolean, global::System.String, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Collections.Generic.IReadOnlyList<global::System.Double>, global::System.Collections.Generic.IReadOnlyList<global::System.Int32>, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.String, global::System.Int32?, global::System.Double?, global::System.DateTimeOffset?, global::System.Double?, global::System.Int32?, global::System.Int64, global::System.Int64, global::System.String, global::System.String, global::System.String, global::Calletec.Infrastructure.Jobs.RentedRunStage?, global::System.String, global::System.String, global::System.Boolean, global::System.Int32, global::System.Int32, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Int32?, global::System.Int32?, global::System.Double?, global::System.Double?, global::System.Double?, global::System.Boolean?, global::System.Boolean?, global::System.Collections.Generic.IReadOnlyList<global::System.String>, global::System.Boolean, global::System.Boolean, global::System.Boolean, global::System.Decimal?, global::System.String, global::System.Boolean, global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.Int32>, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::Calletec.Core.Rendering.FrameIdentityOutcome>, global::System.Boolean, global::System.Boolean, global::System.String, global::System.String)> state, global::System.String value) { state.Arguments.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Rest.Item3 = value; state.MarkArgumentSet(58); }
            /// <summary>
            /// Finds ErrorDetail on JobProgress by name, string return type and no index
            /// parameters.
            /// </summary>
            internal global::System.Reflection.ICustomAttributeProvider GetJobProgressErrorDetailAttributeProvider() { return typeof(global::Calletec.Infrastructure.Jobs.JobProgress).GetProperty("ErrorDetail", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Type.EmptyTypes, null); }
            /// <summary>
            /// Object getters take the instance by ref and read the property directly, with no
            /// checks, so a null obj throws NullReferenceException.
            /// </summary>
            internal global::System.String GetJobRequestKind(ref global::Calletec.Infrastructure.Jobs.JobRequest obj) { return obj.Kind; }
            /// <summary>
            /// Parameters has no initializer, so this returns null when the request was built
            /// without it.
            /// </summary>
            internal global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String> GetJobRequestParameters(ref global::Calletec.Infrastructure.Jobs.JobRequest obj) { return obj.Parameters; }
            /// <summary>
            /// EntitlementPass likewise comes back null when it was never set.
            /// </summary>
            internal global::System.String GetJobRequestEntitlementPass(ref global::Calletec.Infrastructure.Jobs.JobRequest obj) { return obj.EntitlementPass; }
            /// <summary>
            /// Builds a JobRequest from a three-slot state: Item1 is Kind (index 0), Item2 is
            /// Parameters (index 1) and Item3 is EntitlementPass (index 2). Kind goes through the
            /// constructor. The other two are applied afterwards, and only if their index was
            /// marked, so an input that lacked Parameters leaves that property at its own default
            /// instead of receiving an explicit assignment.
            /// </summary>
            internal global::Calletec.Infrastructure.Jobs.JobRequest CreateJobRequest(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state)
            {
                // Kind is passed from Item1 without checking index 0, so if the Kind setter was
                // never called the constructor receives the slot's default, null.
                global::Calletec.Infrastructure.Jobs.JobRequest value = new global::Calletec.Infrastructure.Jobs.JobRequest(
                    state.Arguments.Item1);
                // Index 1 is the one SetJobRequestParametersArgument marks. When it is unmarked,
                // Parameters is left untouched; otherwise Item2 is passed, whatever it holds.
                if (state.IsArgumentSet(1))
                {
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobRequest_Parameters(value, state.Arguments.Item2);
                }

                // Index 2 is marked by SetJobRequestEntitlementPassArgument; when it is unmarked,
                // EntitlementPass stays at its default.
                if (state.IsArgumentSet(2))
                {
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobRequest_EntitlementPass(value, state.Arguments.Item3);
                }

                // The result has Kind from the constructor plus only those optional members whose
                // indexes were marked.
                return value;
            }

            /// <summary>
            /// Argument getters read back a slot already placed in the state without checking
            /// whether its index was marked, so an unset slot yields its default.
            /// </summary>
            internal global::System.String GetJobRequestKindArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state) { return state.Arguments.Item1; }
            /// <summary>
            /// Argument setters write one slot and mark its index in the same call. Kind is slot
            /// Item1 with index 0, so the index is always one less than the Item number.
            /// </summary>
            internal void SetJobRequestKindArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state, global::System.String value) { state.Arguments.Item1 = value; state.MarkArgumentSet(0); }
            internal global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String> GetJobRequestParametersArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state) { return state.Arguments.Item2; }
            /// <summary>
            /// Parameters uses Item2 and index 1, and the dictionary reference is stored as given.
            /// </summary>
            internal void SetJobRequestParametersArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String> value) { state.Arguments.Item2 = value; state.MarkArgumentSet(1); }
            internal global::System.String GetJobRequestEntitlementPassArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state) { return state.Arguments.Item3; }
            /// <summary>
            /// EntitlementPass uses Item3 and index 2, the last slot of this state.
            /// </summary>
            internal void SetJobRequestEntitlementPassArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::System.String, global::System.Collections.Generic.IReadOnlyDictionary<global::System.String, global::System.String>, global::System.String)> state, global::System.String value) { state.Arguments.Item3 = value; state.MarkArgumentSet(2); }
            /// <summary>
            /// Snapshot getters read the eight JobSnapshot properties in declaration order, which
            /// is also the slot order of the state tuple used by CreateJobSnapshot.
            /// </summary>
            internal global::Calletec.Infrastructure.Jobs.JobId GetJobSnapshotId(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.Id; }
            internal global::System.String GetJobSnapshotKind(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.Kind; }
            internal global::Calletec.Infrastructure.Jobs.JobState GetJobSnapshotState(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.State; }
            /// <summary>
            /// Progress is non-null unless it was explicitly set to null, because JobSnapshot
            /// initialises it to a new JobProgress.
            /// </summary>
            internal global::Calletec.Infrastructure.Jobs.JobProgress GetJobSnapshotProgress(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.Progress; }
            internal global::System.String GetJobSnapshotError(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.Error; }
            internal global::System.DateTimeOffset GetJobSnapshotSubmittedUtc(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.SubmittedUtc; }
            /// <summary>
            /// StartedUtc and CompletedUtc are nullable and return null when unset.
            /// </summary>
            internal global::System.DateTimeOffset? GetJobSnapshotStartedUtc(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.StartedUtc; }
            internal global::System.DateTimeOffset? GetJobSnapshotCompletedUtc(ref global::Calletec.Infrastructure.Jobs.JobSnapshot obj) { return obj.CompletedUtc; }
            /// <summary>
            /// Builds a JobSnapshot from an eight-slot state laid out as Id, Kind, State, Progress,
            /// Error, SubmittedUtc, StartedUtc and CompletedUtc, at indexes 0 to 7. The three
            /// required members are set in the object initializer. The five optional ones follow,
            /// each only when its index is marked, so unmarked members keep the defaults
            /// JobSnapshot declares.
            /// </summary>
            internal global::Calletec.Infrastructure.Jobs.JobSnapshot CreateJobSnapshot(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state)
            {
                // Id, Kind and State are required members, so they have to be assigned in the
                // object initializer when the parameterless constructor is used. They are read
                // from Item1 to Item3 without checking indexes 0 to 2, so an unmarked one becomes
                // default(JobId), null or default(JobState).
                global::Calletec.Infrastructure.Jobs.JobSnapshot value = new() {
                    Id = state.Arguments.Item1,
                    Kind = state.Arguments.Item2,
                    State = state.Arguments.Item3
                };
                // Index 3 is Progress. When it is unmarked, the snapshot keeps the fresh
                // JobProgress from its property initializer; when it is marked, Item4 is passed
                // even if it is null.
                if (state.IsArgumentSet(3))
                {
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobSnapshot_Progress(value, state.Arguments.Item4);
                }

                // Index 4, Error, is applied only when marked; otherwise Error stays null.
                if (state.IsArgumentSet(4))
                {
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobSnapshot_Error(value, state.Arguments.Item5);
                }

                // SubmittedUtc is not nullable and has no initializer, so when index 5 is unmarked
                // it remains default(DateTimeOffset), which equals DateTimeOffset.MinValue.
                if (state.IsArgumentSet(5))
                {
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobSnapshot_SubmittedUtc(value, state.Arguments.Item6);
                }

                // Index 6, StartedUtc, reads Item7, the last slot stored directly in the outer
                // tuple.
                if (state.IsArgumentSet(6))
                {
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobSnapshot_StartedUtc(value, state.Arguments.Item7);
                }

                if (state.IsArgumentSet(7))
                {
                    // CompletedUtc is index 7, the eighth slot. With seven items per tuple level,
                    // 7 / 7 = 1 Rest hop with remainder 0, which gives Rest.Item1.
                    global::PolyType.SourceGenerator.TypeShapeProvider_Calletec_Infrastructure.__SetAccessor_JobSnapshot_CompletedUtc(value, state.Arguments.Rest.Item1);
                }

                return value;
            }

            /// <summary>
            /// Snapshot argument getters and setters follow the JobRequest pattern: slot ItemN
            /// pairs with index N − 1, and a getter returns whatever the slot holds, marked or not.
            /// </summary>
            internal global::Calletec.Infrastructure.Jobs.JobId GetJobSnapshotIdArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item1; }
            /// <summary>
            /// Setting Id marks index 0, though CreateJobSnapshot reads Item1 without consulting
            /// that mark.
            /// </summary>
            internal void SetJobSnapshotIdArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::Calletec.Infrastructure.Jobs.JobId value) { state.Arguments.Item1 = value; state.MarkArgumentSet(0); }
            internal global::System.String GetJobSnapshotKindArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item2; }
            internal void SetJobSnapshotKindArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::System.String value) { state.Arguments.Item2 = value; state.MarkArgumentSet(1); }
            internal global::Calletec.Infrastructure.Jobs.JobState GetJobSnapshotStateArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item3; }
            internal void SetJobSnapshotStateArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::Calletec.Infrastructure.Jobs.JobState value) { state.Arguments.Item3 = value; state.MarkArgumentSet(2); }
            internal global::Calletec.Infrastructure.Jobs.JobProgress GetJobSnapshotProgressArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item4; }
            /// <summary>
            /// Setting Progress marks index 3, and that mark is what makes CreateJobSnapshot
            /// replace the default JobProgress, even when the new value is null.
            /// </summary>
            internal void SetJobSnapshotProgressArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::Calletec.Infrastructure.Jobs.JobProgress value) { state.Arguments.Item4 = value; state.MarkArgumentSet(3); }
            internal global::System.String GetJobSnapshotErrorArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item5; }
            internal void SetJobSnapshotErrorArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::System.String value) { state.Arguments.Item5 = value; state.MarkArgumentSet(4); }
            internal global::System.DateTimeOffset GetJobSnapshotSubmittedUtcArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item6; }
            /// <summary>
            /// Without this mark on index 5, CreateJobSnapshot leaves SubmittedUtc at its default.
            /// </summary>
            internal void SetJobSnapshotSubmittedUtcArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::System.DateTimeOffset value) { state.Arguments.Item6 = value; state.MarkArgumentSet(5); }
            internal global::System.DateTimeOffset? GetJobSnapshotStartedUtcArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Item7; }
            internal void SetJobSnapshotStartedUtcArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::System.DateTimeOffset? value) { state.Arguments.Item7 = value; state.MarkArgumentSet(6); }
            /// <summary>
            /// CompletedUtc lives in Rest.Item1 because the tuple has eight slots, and the eighth
            /// always moves into Rest.
            /// </summary>
            internal global::System.DateTimeOffset? GetJobSnapshotCompletedUtcArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state) { return state.Arguments.Rest.Item1; }
            /// <summary>
            /// Stores CompletedUtc in Rest.Item1 and marks index 7, keeping the nested position and
            /// the index in step.
            /// </summary>
            internal void SetJobSnapshotCompletedUtcArgument(ref global::PolyType.SourceGenModel.SmallArgumentState<(global::Calletec.Infrastructure.Jobs.JobId, global::System.String, global::Calletec.Infrastructure.Jobs.JobState, global::Calletec.Infrastructure.Jobs.JobProgress, global::System.String, global::System.DateTimeOffset, global::System.DateTimeOffset?, global::System.DateTimeOffset?)> state, global::System.DateTimeOffset? value) { state.Arguments.Rest.Item1 = value; state.MarkArgumentSet(7); }
            /// <summary>
            /// These helpers cover each value type that the tuples above hold in nullable form:
            /// Boolean, DateTimeOffset, Decimal, Double, Int32 and RentedRunStage. The empty form
            /// is default, which for a Nullable is null, with HasValue false.
            /// </summary>
            internal global::System.Boolean? CreateEmptyNullableBoolean() { return default; }
            /// <summary>
            /// Wraps a present value; the conversion to bool? is implicit.
            /// </summary>
            internal global::System.Boolean? CreateNullableBoolean(global::System.Boolean t) { return t; }
            /// <summary>
            /// Unwraps in one call. It returns false with element set to default (false) when
            /// optional is null, and true with the stored value otherwise. For example, null gives
            /// false and false, while true gives true and true.
            /// </summary>
            internal global::System.Boolean TryGetNullableBooleanValue(global::System.Boolean? optional, out global::System.Boolean element)
            {
                // Comparing a Nullable to null tests HasValue, so optional.Value in the else
                // branch cannot throw.
                if (optional == null)
                {
                    element = default;
                    return false;
                }
                else
                {
                    element = optional.Value;
                    return true;
                }
            }

            /// <summary>
            /// DateTimeOffset? appears in JobSnapshot's StartedUtc and CompletedUtc and in the
            /// JobProgress tuple; its empty form is null.
            /// </summary>
            internal global::System.DateTimeOffset? CreateEmptyNullableDateTimeOffset() { return default; }
            internal global::System.DateTimeOffset? CreateNullableDateTimeOffset(global::System.DateTimeOffset t) { return t; }
            /// <summary>
            /// Null yields false and default(DateTimeOffset); a present value yields true and that
            /// value.
            /// </summary>
            internal global::System.Boolean TryGetNullableDateTimeOffsetValue(global::System.DateTimeOffset? optional, out global::System.DateTimeOffset element)
            {
                if (optional == null)
                {
                    element = default;
                    return false;
                }
                else
                {
                    element = optional.Value;
                    return true;
                }
            }

            /// <summary>
            /// Decimal? occurs once in the JobProgress tuple. Its empty form is null, and a present
            /// value is wrapped unchanged.
            /// </summary>
            internal global::System.Decimal? CreateEmptyNullableDecimal() { return default; }
            internal global::System.Decimal? CreateNullableDecimal(global::System.Decimal t) { return t; }
            /// <summary>
            /// Null yields false with element 0m; a value such as 2.5m yields true with 2.5m.
            /// </summary>
            internal global::System.Boolean TryGetNullableDecimalValue(global::System.Decimal? optional, out global::System.Decimal element)
            {
                if (optional == null)
                {
                    element = default;
                    return false;
                }
                else
                {
                    element = optional.Value;
                    return true;
                }
            }

            /// <summary>
            /// Double? is the most frequent nullable in the JobProgress tuple, with nine slots. Its
            /// empty form is null, not 0.0 or NaN.
            /// </summary>
            internal global::System.Double? CreateEmptyNullableDouble() { return default; }
            internal global::System.Double? CreateNullableDouble(global::System.Double t) { return t; }
            /// <summary>
            /// Null yields false with element 0.0, so callers must use the bool result, not the
            /// element, to tell null from a stored 0.0.
            /// </summary>
            internal global::System.Boolean TryGetNullableDoubleValue(global::System.Double? optional, out global::System.Double element)
            {
                if (optional == null)
                {
                    element = default;
                    return false;
                }
                else
                {
                    element = optional.Value;
                    return true;
                }
            }

            /// <summary>
            /// Int32? has six slots in the JobProgress tuple; its empty form is null.
            /// </summary>
            internal global::System.Int32? CreateEmptyNullableInt32() { return default; }
            internal global::System.Int32? CreateNullableInt32(global::System.Int32 t) { return t; }
            /// <summary>
            /// For example, null gives false and 0, while 5 gives true and 5. A stored 0 and null
            /// differ only in the returned bool.
            /// </summary>
            internal global::System.Boolean TryGetNullableInt32Value(global::System.Int32? optional, out global::System.Int32 element)
            {
                if (optional == null)
                {
                    element = default;
                    return false;
                }
                else
                {
                    element = optional.Value;
                    return true;
                }
            }

            /// <summary>
            /// RentedRunStage can be wrapped in Nullable, so it is a value type. Its empty form is
            /// null.
            /// </summary>
            internal global::Calletec.Infrastructure.Jobs.RentedRunStage? CreateEmptyNullableRentedRunStage() { return default; }
            internal global::Calletec.Infrastructure.Jobs.RentedRunStage? CreateNullableRentedRunStage(global::Calletec.Infrastructure.Jobs.RentedRunStage t) { return t; }
            /// <summary>
            /// Null yields false with element default(RentedRunStage); a present value yields true
            /// and that value unchanged.
            /// </summary>
            internal global::System.Boolean TryGetNullableRentedRunStageValue(global::Calletec.Infrastructure.Jobs.RentedRunStage? optional, out global::Calletec.Infrastructure.Jobs.RentedRunStage element)
            {
                if (optional == null)
                {
                    element = default;
                    return false;
                }
                else
                {
                    element = optional.Value;
                    return true;
                }
            }

        }

    }
}
