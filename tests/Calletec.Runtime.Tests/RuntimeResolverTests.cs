using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Tests;

public sealed class RuntimeResolverTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "calletec-runtime");

    [Fact]
    public void Resolve_puts_each_component_in_its_own_environment_under_the_root()
    {
        var resolved = new RuntimeResolver(new RuntimeOptions { RuntimeRoot = Root }).Resolve(RuntimeComponent.Backend);

        Assert.False(resolved.IsDevMode);
        Assert.Equal(Path.Combine(Root, "envs", "backend"), resolved.EnvironmentDirectory);
        Assert.Equal(
            OperatingSystem.IsWindows()
                ? Path.Combine(Root, "envs", "backend", "Scripts", "python.exe")
                : Path.Combine(Root, "envs", "backend", "bin", "python"),
            resolved.InterpreterPath);
        Assert.Equal(Path.Combine(Root, "backend"), resolved.ScriptsDirectory);
        Assert.Equal(Path.Combine(Root, "uv-cache"), resolved.EnvironmentVariables["UV_CACHE_DIR"]);
        Assert.Equal(Path.Combine(Root, "uv-python"), resolved.EnvironmentVariables["UV_PYTHON_INSTALL_DIR"]);
        Assert.Equal("only-managed", resolved.EnvironmentVariables["UV_PYTHON_PREFERENCE"]);
        Assert.Equal("1", resolved.EnvironmentVariables["PYTHONUTF8"]);
    }

    [Fact]
    public void Resolve_prefers_a_dev_interpreter_and_gives_training_no_scripts_directory()
    {
        var dev = Path.Combine(Root, "dev", "bin", "python");
        var resolver = new RuntimeResolver(new RuntimeOptions
        {
            RuntimeRoot = Root,
            DevInterpreters = new Dictionary<RuntimeComponent, string> { [RuntimeComponent.Training] = dev },
        });

        var training = resolver.Resolve(RuntimeComponent.Training);

        Assert.True(training.IsDevMode);
        Assert.Equal(dev, training.InterpreterPath);
        Assert.Equal(Path.Combine(Root, "dev", "bin"), training.EnvironmentDirectory);
        Assert.Null(training.ScriptsDirectory);
        Assert.False(resolver.Resolve(RuntimeComponent.Inference).IsDevMode);
    }
}
