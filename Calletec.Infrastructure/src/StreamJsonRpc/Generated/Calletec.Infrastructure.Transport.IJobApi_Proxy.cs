/*
 * Implements the job interface on the client by turning each call into a JSON-RPC request over the
 * JsonRpc connection held by ProxyBase. Every method follows the same path. It rejects use after
 * disposal and fires the calling hook. It then resolves and caches the wire method name and the
 * parameter-naming mode. Finally it sends either a named parameter object or a positional array,
 * depending on Options.ServerRequiresNamedArguments. The static tables describe each method's
 * parameters once for all instances, while the instance fields cache results that depend on this
 * proxy's options. Most methods return the library's pending task directly, but progress watching
 * wraps that task in an async stream.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

#nullable enable
namespace StreamJsonRpc.Generated
{
    /// <summary>
    /// A strong-typed proxy for invoking <see cref="Calletec.Infrastructure.Transport.IJobApi"/>.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("StreamJsonRpc.Analyzers", "2.26.150.43715")]
    internal class Calletec_Infrastructure_Transport_IJobApi_Proxy : global::StreamJsonRpc.Reflection.ProxyBase, global::Calletec.Infrastructure.Transport.IJobApi, global::PolyType.IShapeable<global::Calletec.Infrastructure.Transport.IJobApi>
    {
        /// <summary>
        /// Each method has three static tables kept in the same parameter order: declared types
        /// keyed by name, declared types by position, and the bare names. The CancellationToken is
        /// left out of all three because it is passed to the invocation as a separate argument.
        /// These tables must match the interface signature, since both the positional array and the
        /// named object built below are typed against them.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> SubmitAsyncNamedArgumentDeclaredTypes1 = new global::System.Collections.Generic.Dictionary<string, global::System.Type> { ["request"] = typeof(global::Calletec.Infrastructure.Jobs.JobRequest) };
        /// <summary>
        /// Types the one-element positional array sent when the server accepts positional
        /// arguments, and also feeds CreateNamedArgumentDeclaredTypes when transformed names are in
        /// use.
        /// </summary>
        private static readonly global::System.Collections.Generic.List<global::System.Type> SubmitAsyncPositionalArgumentDeclaredTypes1 = new global::System.Collections.Generic.List<global::System.Type> { typeof(global::Calletec.Infrastructure.Jobs.JobRequest) };
        /// <summary>
        /// GetParameterNameTransformState reads these declared names to settle the naming mode, and
        /// CreateNamedArgumentDeclaredTypes reads them to build the re-keyed type map.
        /// </summary>
        private static readonly global::System.Collections.Generic.List<string> SubmitAsyncParameterNames1 = new global::System.Collections.Generic.List<string> { "request" };
        /// <summary>
        /// GetStatusAsync has a single JobId parameter named "id", so its map has exactly one
        /// entry.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> GetStatusAsyncNamedArgumentDeclaredTypes2 = new global::System.Collections.Generic.Dictionary<string, global::System.Type> { ["id"] = typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<global::System.Type> GetStatusAsyncPositionalArgumentDeclaredTypes2 = new global::System.Collections.Generic.List<global::System.Type> { typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<string> GetStatusAsyncParameterNames2 = new global::System.Collections.Generic.List<string> { "id" };
        /// <summary>
        /// ListAsync takes nothing besides the token, so its three tables are empty and its calls
        /// send an empty object or an empty array.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> ListAsyncNamedArgumentDeclaredTypes3 = new global::System.Collections.Generic.Dictionary<string, global::System.Type>();
        private static readonly global::System.Collections.Generic.List<global::System.Type> ListAsyncPositionalArgumentDeclaredTypes3 = new global::System.Collections.Generic.List<global::System.Type>();
        private static readonly global::System.Collections.Generic.List<string> ListAsyncParameterNames3 = new global::System.Collections.Generic.List<string>();
        /// <summary>
        /// WatchProgressAsync, CancelAsync, PauseAsync and ResumeAsync each take one JobId named
        /// "id", so their tables hold the same content but are separate instances, one set per
        /// method.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> WatchProgressAsyncNamedArgumentDeclaredTypes4 = new global::System.Collections.Generic.Dictionary<string, global::System.Type> { ["id"] = typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<global::System.Type> WatchProgressAsyncPositionalArgumentDeclaredTypes4 = new global::System.Collections.Generic.List<global::System.Type> { typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<string> WatchProgressAsyncParameterNames4 = new global::System.Collections.Generic.List<string> { "id" };
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> CancelAsyncNamedArgumentDeclaredTypes5 = new global::System.Collections.Generic.Dictionary<string, global::System.Type> { ["id"] = typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<global::System.Type> CancelAsyncPositionalArgumentDeclaredTypes5 = new global::System.Collections.Generic.List<global::System.Type> { typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<string> CancelAsyncParameterNames5 = new global::System.Collections.Generic.List<string> { "id" };
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> PauseAsyncNamedArgumentDeclaredTypes6 = new global::System.Collections.Generic.Dictionary<string, global::System.Type> { ["id"] = typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<global::System.Type> PauseAsyncPositionalArgumentDeclaredTypes6 = new global::System.Collections.Generic.List<global::System.Type> { typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<string> PauseAsyncParameterNames6 = new global::System.Collections.Generic.List<string> { "id" };
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> ResumeAsyncNamedArgumentDeclaredTypes7 = new global::System.Collections.Generic.Dictionary<string, global::System.Type> { ["id"] = typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<global::System.Type> ResumeAsyncPositionalArgumentDeclaredTypes7 = new global::System.Collections.Generic.List<global::System.Type> { typeof(global::Calletec.Infrastructure.Jobs.JobId) };
        private static readonly global::System.Collections.Generic.List<string> ResumeAsyncParameterNames7 = new global::System.Collections.Generic.List<string> { "id" };

        /// <summary>
        /// Per-instance cache of SubmitAsync's wire name, null until the first call fills it; it
        /// lives on the instance because TransformMethodName depends on this proxy rather than on
        /// static data.
        /// </summary>
        private string? transformedSubmitAsync1;
        /// <summary>
        /// Cached parameter-naming mode for SubmitAsync, where 0 (the field default) means not yet
        /// computed. The value 2 selects transformed names, and any other value keeps the declared
        /// names.
        /// </summary>
        private int SubmitAsyncParameterNameTransformState1;
        /// <summary>
        /// Named-argument types re-keyed by transformed names, built lazily only when the mode is 2
        /// and otherwise left null.
        /// </summary>
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? SubmitAsyncTransformedNamedArgumentDeclaredTypes1;
        /// <summary>
        /// GetStatusAsync gets its own trio of caches, so each method resolves its name and mode
        /// independently of the others.
        /// </summary>
        private string? transformedGetStatusAsync2;
        private int GetStatusAsyncParameterNameTransformState2;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? GetStatusAsyncTransformedNamedArgumentDeclaredTypes2;
        private string? transformedListAsync3;
        private int ListAsyncParameterNameTransformState3;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? ListAsyncTransformedNamedArgumentDeclaredTypes3;
        private string? transformedWatchProgressAsync4;
        private int WatchProgressAsyncParameterNameTransformState4;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? WatchProgressAsyncTransformedNamedArgumentDeclaredTypes4;
        private string? transformedCancelAsync5;
        private int CancelAsyncParameterNameTransformState5;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? CancelAsyncTransformedNamedArgumentDeclaredTypes5;
        private string? transformedPauseAsync6;
        private int PauseAsyncParameterNameTransformState6;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? PauseAsyncTransformedNamedArgumentDeclaredTypes6;
        private string? transformedResumeAsync7;
        private int ResumeAsyncParameterNameTransformState7;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? ResumeAsyncTransformedNamedArgumentDeclaredTypes7;

        /// <summary>
        /// Holds no state of its own. The JsonRpc connection and the inputs, passed by readonly
        /// reference, go to ProxyBase, which supplies IsDisposed, Options, JsonRpc and the hooks
        /// used below.
        /// </summary>
        public Calletec_Infrastructure_Transport_IJobApi_Proxy(global::StreamJsonRpc.JsonRpc client, global::StreamJsonRpc.Reflection.ProxyInputs inputs) : base(client, in inputs)
        {
        }

        /// <summary>
        /// Explicit interface implementation, so this method can only be called through an IJobApi
        /// reference. The task resolves to the JobId the server returns for the submitted request.
        /// </summary>
        global::System.Threading.Tasks.Task<global::Calletec.Infrastructure.Jobs.JobId> global::Calletec.Infrastructure.Transport.IJobApi.SubmitAsync(global::Calletec.Infrastructure.Jobs.JobRequest request, global::System.Threading.CancellationToken cancellationToken)
        {
            // Because this method is not async, a disposed proxy throws ObjectDisposedException
            // straight to the caller rather than returning a faulted task.
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            // Runs before any name resolution. Its partner OnCalledMethod runs once the request
            // has been started, not when the reply arrives, since the task is returned without
            // being awaited.
            this.OnCallingMethod("SubmitAsync");
            // The ?? assignment calls TransformMethodName with the interface type only on the
            // first call and reuses the stored string after that.
            string rpcMethodName = transformedSubmitAsync1 ?? (transformedSubmitAsync1 = (global::System.String)this.TransformMethodName("SubmitAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = SubmitAsyncParameterNameTransformState1;
            // A stored 0 means the mode has not been worked out yet, so it is computed from this
            // proxy's ParameterNameTransform and the declared names, then kept for later calls.
            if (methodNameTransform == 0)
            {
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, SubmitAsyncParameterNames1);
                SubmitAsyncParameterNameTransformState1 = methodNameTransform;
            }

            // Only mode 2 switches to transformed keys; every other mode sends the declared name
            // "request".
            bool __useTransformedParameterNames = methodNameTransform is 2;
            // Picks the type map whose keys match what CreateNamedArguments will produce. In mode
            // 2 the map is built once from the names and positional types and then cached;
            // otherwise the shared static map is used.
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (SubmitAsyncTransformedNamedArgumentDeclaredTypes1 ?? (SubmitAsyncTransformedNamedArgumentDeclaredTypes1 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, SubmitAsyncParameterNames1, SubmitAsyncPositionalArgumentDeclaredTypes1))) : SubmitAsyncNamedArgumentDeclaredTypes1;

            // If ServerRequiresNamedArguments is true, the request carries a JSON object such as
            // {"request": ...}. Otherwise it carries the positional array [request], typed by the
            // positional list. In both cases the caller's cancellationToken goes to the
            // invocation.
            global::System.Threading.Tasks.Task<global::Calletec.Infrastructure.Jobs.JobId> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<global::Calletec.Infrastructure.Jobs.JobId>(
                  rpcMethodName,
                  CreateNamedArguments(__useTransformedParameterNames),
                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<global::Calletec.Infrastructure.Jobs.JobId>(rpcMethodName, new object?[] { request }, SubmitAsyncPositionalArgumentDeclaredTypes1, cancellationToken);

            this.OnCalledMethod("SubmitAsync");
            return __task;

            // Called only on the named branch. It uses the same flag as argumentTypes so that the
            // object's keys and the type map's keys always agree.
            global::System.Collections.Generic.Dictionary<string, object?> CreateNamedArguments(bool __useTransformedParameterNames)
            {
                if (__useTransformedParameterNames)
                {
                    return new global::System.Collections.Generic.Dictionary<string, object?>
                    {
                        // Reached only in mode 2, which was computed from this same
                        // ParameterNameTransform delegate. For example, a transform mapping
                        // "request" to "Request" yields {"Request": request}.
                        [(string)this.Options.ParameterNameTransform!("request")] = request,
                    };
                }

                return new global::System.Collections.Generic.Dictionary<string, object?>
                {
                    ["request"] = request,
                };
            }
        }

        /// <summary>
        /// The nullable JobSnapshot result type lets a null reply from the server complete the task
        /// with null rather than with a snapshot.
        /// </summary>
        global::System.Threading.Tasks.Task<global::Calletec.Infrastructure.Jobs.JobSnapshot?> global::Calletec.Infrastructure.Transport.IJobApi.GetStatusAsync(global::Calletec.Infrastructure.Jobs.JobId id, global::System.Threading.CancellationToken cancellationToken)
        {
            // As in SubmitAsync, the disposal check throws synchronously because the method body
            // is not async.
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            this.OnCallingMethod("GetStatusAsync");
            // GetStatusAsync has its own cached wire name, filled on its first call independently
            // of the other methods.
            string rpcMethodName = transformedGetStatusAsync2 ?? (transformedGetStatusAsync2 = (global::System.String)this.TransformMethodName("GetStatusAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = GetStatusAsyncParameterNameTransformState2;
            // Zero means not computed; the mode for "id" is derived once and stored in the
            // instance field.
            if (methodNameTransform == 0)
            {
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, GetStatusAsyncParameterNames2);
                GetStatusAsyncParameterNameTransformState2 = methodNameTransform;
            }

            bool __useTransformedParameterNames = methodNameTransform is 2;
            // The transformed map is keyed by whatever the transform returns for "id", matching
            // the key CreateNamedArguments uses below.
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (GetStatusAsyncTransformedNamedArgumentDeclaredTypes2 ?? (GetStatusAsyncTransformedNamedArgumentDeclaredTypes2 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, GetStatusAsyncParameterNames2, GetStatusAsyncPositionalArgumentDeclaredTypes2))) : GetStatusAsyncNamedArgumentDeclaredTypes2;

            // Named form sends {"id": id}; positional form sends [id] typed as JobId. The choice
            // follows the server option, not the naming mode.
            global::System.Threading.Tasks.Task<global::Calletec.Infrastructure.Jobs.JobSnapshot?> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<global::Calletec.Infrastructure.Jobs.JobSnapshot?>(
                  rpcMethodName,
                  CreateNamedArguments(__useTransformedParameterNames),
                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<global::Calletec.Infrastructure.Jobs.JobSnapshot?>(rpcMethodName, new object?[] { id }, GetStatusAsyncPositionalArgumentDeclaredTypes2, cancellationToken);

            // Fires before the reply arrives, as the task is handed back unawaited.
            this.OnCalledMethod("GetStatusAsync");
            return __task;

            global::System.Collections.Generic.Dictionary<string, object?> CreateNamedArguments(bool __useTransformedParameterNames)
            {
                if (__useTransformedParameterNames)
                {
                    return new global::System.Collections.Generic.Dictionary<string, object?>
                    {
                        // With a transform mapping "id" to "ID", the parameter object becomes
                        // {"ID": id}, and the type map built above carries the same "ID" key.
                        [(string)this.Options.ParameterNameTransform!("id")] = id,
                    };
                }

                return new global::System.Collections.Generic.Dictionary<string, object?>
                {
                    ["id"] = id,
                };
            }
        }

        /// <summary>
        /// Takes no arguments; the task resolves to a read-only list of snapshots deserialized from
        /// the reply.
        /// </summary>
        global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Infrastructure.Jobs.JobSnapshot>> global::Calletec.Infrastructure.Transport.IJobApi.ListAsync(global::System.Threading.CancellationToken cancellationToken)
        {
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            this.OnCallingMethod("ListAsync");
            // The wire name is cached on first use, just like the methods that take parameters.
            string rpcMethodName = transformedListAsync3 ?? (transformedListAsync3 = (global::System.String)this.TransformMethodName("ListAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = ListAsyncParameterNameTransformState3;
            if (methodNameTransform == 0)
            {
                // The mode is still computed and cached even with an empty name list, so this
                // method follows the same path as the others.
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, ListAsyncParameterNames3);
                ListAsyncParameterNameTransformState3 = methodNameTransform;
            }

            // With no parameters there are no keys to rename, so the mode only decides which empty
            // type map is passed.
            bool __useTransformedParameterNames = methodNameTransform is 2;
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (ListAsyncTransformedNamedArgumentDeclaredTypes3 ?? (ListAsyncTransformedNamedArgumentDeclaredTypes3 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, ListAsyncParameterNames3, ListAsyncPositionalArgumentDeclaredTypes3))) : ListAsyncNamedArgumentDeclaredTypes3;

            // There is no CreateNamedArguments here. The named path sends an empty JSON object {},
            // and the positional path sends Array.Empty, which avoids allocating a new array per
            // call.
            global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Infrastructure.Jobs.JobSnapshot>> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Infrastructure.Jobs.JobSnapshot>>(
                  rpcMethodName,
                  new global::System.Collections.Generic.Dictionary<string, object?>
                  {
                  },

                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<global::System.Collections.Generic.IReadOnlyList<global::Calletec.Infrastructure.Jobs.JobSnapshot>>(rpcMethodName, global::System.Array.Empty<object?>(), ListAsyncPositionalArgumentDeclaredTypes3, cancellationToken);

            // Signals completion of the call setup; the list arrives later through the returned
            // task.
            this.OnCalledMethod("ListAsync");
            return __task;
        }

        /// <summary>
        /// Unlike the other members, this returns an IAsyncEnumerable directly instead of a Task,
        /// so callers enumerate progress items rather than awaiting a single value.
        /// </summary>
        global::System.Collections.Generic.IAsyncEnumerable<global::Calletec.Infrastructure.Jobs.JobProgress> global::Calletec.Infrastructure.Transport.IJobApi.WatchProgressAsync(global::Calletec.Infrastructure.Jobs.JobId id, global::System.Threading.CancellationToken cancellationToken)
        {
            // The disposal check runs when the method is called, not when enumeration begins,
            // because the method itself is not an iterator.
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            this.OnCallingMethod("WatchProgressAsync");
            // Wire name for the progress stream, cached per proxy after the first call.
            string rpcMethodName = transformedWatchProgressAsync4 ?? (transformedWatchProgressAsync4 = (global::System.String)this.TransformMethodName("WatchProgressAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = WatchProgressAsyncParameterNameTransformState4;
            if (methodNameTransform == 0)
            {
                // The mode is derived from the single "id" parameter and cached, as in
                // GetStatusAsync.
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, WatchProgressAsyncParameterNames4);
                WatchProgressAsyncParameterNameTransformState4 = methodNameTransform;
            }

            bool __useTransformedParameterNames = methodNameTransform is 2;
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (WatchProgressAsyncTransformedNamedArgumentDeclaredTypes4 ?? (WatchProgressAsyncTransformedNamedArgumentDeclaredTypes4 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, WatchProgressAsyncParameterNames4, WatchProgressAsyncPositionalArgumentDeclaredTypes4))) : WatchProgressAsyncNamedArgumentDeclaredTypes4;

            // The invocation is started here and yields a task of the stream itself, so the
            // request goes out before the caller begins enumerating.
            global::System.Threading.Tasks.Task<global::System.Collections.Generic.IAsyncEnumerable<global::Calletec.Infrastructure.Jobs.JobProgress>> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<global::System.Collections.Generic.IAsyncEnumerable<global::Calletec.Infrastructure.Jobs.JobProgress>>(
                  rpcMethodName,
                  CreateNamedArguments(__useTransformedParameterNames),
                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<global::System.Collections.Generic.IAsyncEnumerable<global::Calletec.Infrastructure.Jobs.JobProgress>>(rpcMethodName, new object?[] { id }, WatchProgressAsyncPositionalArgumentDeclaredTypes4, cancellationToken);

            // Fires before the stream is handed back, marking the start of the request rather than
            // any progress item.
            this.OnCalledMethod("WatchProgressAsync");
            // CreateAsyncEnumerableProxy wraps the pending task so that an IAsyncEnumerable can be
            // returned at once. The same cancellationToken governs both the request and the
            // wrapper.
            return global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateAsyncEnumerableProxy<global::Calletec.Infrastructure.Jobs.JobProgress>(__task, cancellationToken);

            global::System.Collections.Generic.Dictionary<string, object?> CreateNamedArguments(bool __useTransformedParameterNames)
            {
                if (__useTransformedParameterNames)
                {
                    return new global::System.Collections.Generic.Dictionary<string, object?>
                    {
                        // As in the other single-id methods, the key comes from the configured
                        // transform applied to "id".
                        [(string)this.Options.ParameterNameTransform!("id")] = id,
                    };
                }

                return new global::System.Collections.Generic.Dictionary<string, object?>
                {
                    ["id"] = id,
                };
            }
        }

        /// <summary>
        /// Returns the server's bool reply for cancelling the given job; what true or false means
        /// is decided by the server.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> global::Calletec.Infrastructure.Transport.IJobApi.CancelAsync(global::Calletec.Infrastructure.Jobs.JobId id, global::System.Threading.CancellationToken cancellationToken)
        {
            // Throws synchronously once the proxy is disposed, before any request is created.
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            this.OnCallingMethod("CancelAsync");
            // Cached wire name for CancelAsync, computed on the first call.
            string rpcMethodName = transformedCancelAsync5 ?? (transformedCancelAsync5 = (global::System.String)this.TransformMethodName("CancelAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = CancelAsyncParameterNameTransformState5;
            if (methodNameTransform == 0)
            {
                // Mode derived once from "id" and this proxy's transform, then stored.
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, CancelAsyncParameterNames5);
                CancelAsyncParameterNameTransformState5 = methodNameTransform;
            }

            bool __useTransformedParameterNames = methodNameTransform is 2;
            // Type map in mode 2 is built lazily and reused; otherwise the static map keyed by
            // "id" is used.
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (CancelAsyncTransformedNamedArgumentDeclaredTypes5 ?? (CancelAsyncTransformedNamedArgumentDeclaredTypes5 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, CancelAsyncParameterNames5, CancelAsyncPositionalArgumentDeclaredTypes5))) : CancelAsyncNamedArgumentDeclaredTypes5;

            // Sends {"id": id} or [id] depending on ServerRequiresNamedArguments, and forwards the
            // caller's token to the invocation.
            global::System.Threading.Tasks.Task<bool> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<bool>(
                  rpcMethodName,
                  CreateNamedArguments(__useTransformedParameterNames),
                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<bool>(rpcMethodName, new object?[] { id }, CancelAsyncPositionalArgumentDeclaredTypes5, cancellationToken);

            // Runs after the request is started and before its bool reply arrives.
            this.OnCalledMethod("CancelAsync");
            return __task;

            global::System.Collections.Generic.Dictionary<string, object?> CreateNamedArguments(bool __useTransformedParameterNames)
            {
                if (__useTransformedParameterNames)
                {
                    return new global::System.Collections.Generic.Dictionary<string, object?>
                    {
                        // Transformed key for "id", used only when the cached mode is 2.
                        [(string)this.Options.ParameterNameTransform!("id")] = id,
                    };
                }

                return new global::System.Collections.Generic.Dictionary<string, object?>
                {
                    ["id"] = id,
                };
            }
        }

        /// <summary>
        /// Returns the server's bool reply to a pause request for the given job.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> global::Calletec.Infrastructure.Transport.IJobApi.PauseAsync(global::Calletec.Infrastructure.Jobs.JobId id, global::System.Threading.CancellationToken cancellationToken)
        {
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            // Hook order matches the other methods: OnCallingMethod first, then name resolution
            // and the invocation, then OnCalledMethod.
            this.OnCallingMethod("PauseAsync");
            string rpcMethodName = transformedPauseAsync6 ?? (transformedPauseAsync6 = (global::System.String)this.TransformMethodName("PauseAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = PauseAsyncParameterNameTransformState6;
            if (methodNameTransform == 0)
            {
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, PauseAsyncParameterNames6);
                // Stored so later PauseAsync calls skip the helper.
                PauseAsyncParameterNameTransformState6 = methodNameTransform;
            }

            bool __useTransformedParameterNames = methodNameTransform is 2;
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (PauseAsyncTransformedNamedArgumentDeclaredTypes6 ?? (PauseAsyncTransformedNamedArgumentDeclaredTypes6 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, PauseAsyncParameterNames6, PauseAsyncPositionalArgumentDeclaredTypes6))) : PauseAsyncNamedArgumentDeclaredTypes6;

            // Same named-versus-positional choice as CancelAsync, with PauseAsync's own wire name
            // and tables.
            global::System.Threading.Tasks.Task<bool> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<bool>(
                  rpcMethodName,
                  CreateNamedArguments(__useTransformedParameterNames),
                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<bool>(rpcMethodName, new object?[] { id }, PauseAsyncPositionalArgumentDeclaredTypes6, cancellationToken);

            this.OnCalledMethod("PauseAsync");
            return __task;

            global::System.Collections.Generic.Dictionary<string, object?> CreateNamedArguments(bool __useTransformedParameterNames)
            {
                if (__useTransformedParameterNames)
                {
                    return new global::System.Collections.Generic.Dictionary<string, object?>
                    {
                        // Transformed key for "id", used only in mode 2.
                        [(string)this.Options.ParameterNameTransform!("id")] = id,
                    };
                }

                return new global::System.Collections.Generic.Dictionary<string, object?>
                {
                    ["id"] = id,
                };
            }
        }

        /// <summary>
        /// Returns the server's bool reply to a resume request for the given job.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> global::Calletec.Infrastructure.Transport.IJobApi.ResumeAsync(global::Calletec.Infrastructure.Jobs.JobId id, global::System.Threading.CancellationToken cancellationToken)
        {
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            // Brackets the call with the ProxyBase hooks, as every method here does.
            this.OnCallingMethod("ResumeAsync");
            string rpcMethodName = transformedResumeAsync7 ?? (transformedResumeAsync7 = (global::System.String)this.TransformMethodName("ResumeAsync", typeof(global::Calletec.Infrastructure.Transport.IJobApi)));
            var methodNameTransform = ResumeAsyncParameterNameTransformState7;
            if (methodNameTransform == 0)
            {
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, ResumeAsyncParameterNames7);
                // Caches the mode so later ResumeAsync calls skip the helper.
                ResumeAsyncParameterNameTransformState7 = methodNameTransform;
            }

            bool __useTransformedParameterNames = methodNameTransform is 2;
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (ResumeAsyncTransformedNamedArgumentDeclaredTypes7 ?? (ResumeAsyncTransformedNamedArgumentDeclaredTypes7 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, ResumeAsyncParameterNames7, ResumeAsyncPositionalArgumentDeclaredTypes7))) : ResumeAsyncNamedArgumentDeclaredTypes7;

            // Sends {"id": id} or [id], typed by ResumeAsync's tables, with the caller's token
            // forwarded.
            global::System.Threading.Tasks.Task<bool> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<bool>(
                  rpcMethodName,
                  CreateNamedArguments(__useTransformedParameterNames),
                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<bool>(rpcMethodName, new object?[] { id }, ResumeAsyncPositionalArgumentDeclaredTypes7, cancellationToken);

            this.OnCalledMethod("ResumeAsync");
            // Returns the task unawaited, so any failure surfaces through it rather than from this
            // method.
            return __task;

            global::System.Collections.Generic.Dictionary<string, object?> CreateNamedArguments(bool __useTransformedParameterNames)
            {
                if (__useTransformedParameterNames)
                {
                    return new global::System.Collections.Generic.Dictionary<string, object?>
                    {
                        // Transformed key for "id", matching the transformed type map built above.
                        [(string)this.Options.ParameterNameTransform!("id")] = id,
                    };
                }

                return new global::System.Collections.Generic.Dictionary<string, object?>
                {
                    ["id"] = id,
                };
            }
        }
    }
}
#nullable disable
