/*
 * Implements the server-identity interface on the client by sending LockPathAsync as a JSON-RPC
 * request with no arguments. The returned task resolves to the lock file path string the server
 * replies with. It uses the same steps as the other proxies: a disposal check, the calling hooks,
 * a cached wire name and naming mode, then a named or positional call according to
 * Options.ServerRequiresNamedArguments.
 */
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

#nullable enable
namespace StreamJsonRpc.Generated
{
    /// <summary>
    /// A strong-typed proxy for invoking <see cref="Calletec.Infrastructure.Transport.IJobServerIdentity"/>.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("StreamJsonRpc.Analyzers", "2.26.150.43715")]
    internal class Calletec_Infrastructure_Transport_IJobServerIdentity_Proxy : global::StreamJsonRpc.Reflection.ProxyBase, global::Calletec.Infrastructure.Transport.IJobServerIdentity, global::PolyType.IShapeable<global::Calletec.Infrastructure.Transport.IJobServerIdentity>
    {
        /// <summary>
        /// LockPathAsync has no parameters besides the token, so its declared name and type tables
        /// are all empty.
        /// </summary>
        private static readonly global::System.Collections.Generic.Dictionary<string, global::System.Type> LockPathAsyncNamedArgumentDeclaredTypes1 = new global::System.Collections.Generic.Dictionary<string, global::System.Type>();
        private static readonly global::System.Collections.Generic.List<global::System.Type> LockPathAsyncPositionalArgumentDeclaredTypes1 = new global::System.Collections.Generic.List<global::System.Type>();
        private static readonly global::System.Collections.Generic.List<string> LockPathAsyncParameterNames1 = new global::System.Collections.Generic.List<string>();

        /// <summary>
        /// Per-instance caches that start unset: the wire name is null and the mode is 0 until the
        /// first call fills them.
        /// </summary>
        private string? transformedLockPathAsync1;
        private int LockPathAsyncParameterNameTransformState1;
        private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type>? LockPathAsyncTransformedNamedArgumentDeclaredTypes1;

        /// <summary>
        /// Passes the connection and the inputs, by readonly reference, to ProxyBase and adds
        /// nothing else.
        /// </summary>
        public Calletec_Infrastructure_Transport_IJobServerIdentity_Proxy(global::StreamJsonRpc.JsonRpc client, global::StreamJsonRpc.Reflection.ProxyInputs inputs) : base(client, in inputs)
        {
        }

        /// <summary>
        /// Explicit implementation of IJobServerIdentity. A disposed proxy throws
        /// ObjectDisposedException here directly, not through the task.
        /// </summary>
        global::System.Threading.Tasks.Task<string> global::Calletec.Infrastructure.Transport.IJobServerIdentity.LockPathAsync(global::System.Threading.CancellationToken cancellationToken)
        {
            if (this.IsDisposed)
            {
                throw new global::System.ObjectDisposedException(this.GetType().FullName);
            }

            this.OnCallingMethod("LockPathAsync");
            // The wire name is computed through TransformMethodName on the first call and reused
            // afterwards.
            string rpcMethodName = transformedLockPathAsync1 ?? (transformedLockPathAsync1 = (global::System.String)this.TransformMethodName("LockPathAsync", typeof(global::Calletec.Infrastructure.Transport.IJobServerIdentity)));
            var methodNameTransform = LockPathAsyncParameterNameTransformState1;
            if (methodNameTransform == 0)
            {
                methodNameTransform = global::StreamJsonRpc.Reflection.CodeGenHelpers.GetParameterNameTransformState(this.Options.ParameterNameTransform, LockPathAsyncParameterNames1);
                LockPathAsyncParameterNameTransformState1 = methodNameTransform;
            }

            // The mode has no effect on the payload here, since there are no parameter names to
            // transform.
            bool __useTransformedParameterNames = methodNameTransform is 2;
            global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Type> argumentTypes = __useTransformedParameterNames ? (LockPathAsyncTransformedNamedArgumentDeclaredTypes1 ?? (LockPathAsyncTransformedNamedArgumentDeclaredTypes1 = global::StreamJsonRpc.Reflection.CodeGenHelpers.CreateNamedArgumentDeclaredTypes(this.Options.ParameterNameTransform, LockPathAsyncParameterNames1, LockPathAsyncPositionalArgumentDeclaredTypes1))) : LockPathAsyncNamedArgumentDeclaredTypes1;

            // Sends {} when the server requires named arguments, otherwise an empty positional
            // array. The string result comes from the server's reply.
            global::System.Threading.Tasks.Task<string> __task = this.Options.ServerRequiresNamedArguments
                ? this.JsonRpc.InvokeWithParameterObjectAsync<string>(
                  rpcMethodName,
                  new global::System.Collections.Generic.Dictionary<string, object?>
                  {
                  },

                  argumentTypes,
                  cancellationToken)
                : this.JsonRpc.InvokeWithCancellationAsync<string>(rpcMethodName, global::System.Array.Empty<object?>(), LockPathAsyncPositionalArgumentDeclaredTypes1, cancellationToken);

            // Signals that the request has been started; the path itself arrives later through the
            // returned task.
            this.OnCalledMethod("LockPathAsync");
            return __task;
        }
    }
}
#nullable disable
