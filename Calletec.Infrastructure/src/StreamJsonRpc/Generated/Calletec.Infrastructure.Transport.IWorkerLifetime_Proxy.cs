/*
 * Implements the worker-lifetime interface on the client by sending RetireAsync as a JSON-RPC
 * request with no arguments and returning the server's bool reply as a task. It follows the same
 * steps as the job proxy: a disposal check, the calling hooks, a cached wire method name and
 * parameter-naming mode, then a named or positional call chosen by
 * Options.ServerRequiresNamedArguments.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

#nullable enable
namespace StreamJsonRpc.Generated
{
    /// <summary>
    /// A strong-typed proxy for invoking <see cref="Calletec.Infrastructure.Transport.IWorkerLifetime"/>.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("StreamJsonRpc.Analyzers", "2.26.150.43715")]
    internal class Calletec_Infrastructure_Transport_IWorkerLifetime_Proxy : global::StreamJsonRpc.Reflection.ProxyBase, global::Calletec.Infrastructure.Transport.IWorkerLifetime, global::PolyType.IShapeable<global::Calletec.Infrastructure.Transport.IWorkerLifetime>
    {
        /// <summary>
        /// RetireAsync takes only a cancellation token, so all three tables are empty; they still
        /// feed the mode and type-map helpers below.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> RetireAsyncNamedArgumentDeclaredTypes1 = new global::System.Collections.Generic.Dictionary<string, global::System.Type>();
        private static readonly global::System.Collections.Generic.List<global::System.Type> RetireAsyncPositionalArgumentDeclaredTypes1 = new global::System.Collections.Generic.List<global::System.Type>();
        private static readonly global::System.Collections.Generic.List<string> RetireAsyncParameterNames1 = new global::System.Collections.Generic.List<string>();

        /// <summary>
        /// Per-instance caches filled on the first call: the transformed method name, the naming
        /// mode (0 until computed) and the transformed type map (built only in mode 2).
        /// </summary>
        private string? transformedRetireAsync1;
        private int RetireAsyncParameterNameTransformState1;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? RetireAsyncTransformedNamedArgumentDeclaredTypes1;

        /// <summary>
        /// Keeps no state of its own; the connection and inputs go to ProxyBase, which supplies
        /// Options, JsonRpc, IsDisposed and the hooks.
        /// </summary>
        public Calletec_Infrastructure_Transport_IWorkerLifetime_Proxy(global::StreamJsonRpc.JsonRpc client, global::StreamJsonRpc.Reflection.ProxyInputs inputs) : base(client, in inputs)
        {
        }

        /// <summary>
        /// Explicit implementation, reachable only through an IWorkerLifetime reference. Because
        /// the method is not async, the disposal check throws synchronously.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> global::Calletec.Infrastructure.Transport.IWorkerLifetime.RetireAsync(global::System.Threading.CancellationToken cancellationToken)
        {
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            this.OnCallingMethod("RetireAsync");
            string rpcMethodName = transformedRetireAsync1 ?? (transformedRetireAsync1 = (global::System.String)this.TransformMethodName("RetireAsync", typeof(global::Calletec.Infrastructure.Transport.IWorkerLifetime)));
            var methodNameTransform = RetireAsyncParameterNameTransformState1;
            if (methodNameTransform == 0)
            {
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, RetireAsyncParameterNames1);
                RetireAsyncParameterNameTransformState1 = methodNameTransform;
            }

            // With no parameters there is nothing to rename, so the mode only picks which empty
            // type map is passed.
            bool __useTransformedParameterNames = methodNameTransform is 2;
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (RetireAsyncTransformedNamedArgumentDeclaredTypes1 ?? (RetireAsyncTransformedNamedArgumentDeclaredTypes1 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, RetireAsyncParameterNames1, RetireAsyncPositionalArgumentDeclaredTypes1))) : RetireAsyncNamedArgumentDeclaredTypes1;

            // The named path sends an empty JSON object {}, and the positional path sends an empty
            // array; the caller's token is forwarded either way.
            global::System.Threading.Tasks.Task<bool> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<bool>(
                  rpcMethodName,
                  new global::System.Collections.Generic.Dictionary<string, object?>
                  {
                  },

                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<bool>(rpcMethodName, global::System.Array.Empty<object?>(), RetireAsyncPositionalArgumentDeclaredTypes1, cancellationToken);

            // Fires once the request is started, before the bool reply arrives, since the task is
            // returned unawaited.
            this.OnCalledMethod("RetireAsync");
            return __task;
        }
    }
}
#nullable disable
