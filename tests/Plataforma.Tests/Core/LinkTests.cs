using Plataforma.Launcher.Core.Instance;
using Plataforma.Launcher.Core.Protocol;

namespace Plataforma.Tests.Core;

public sealed class LinkTests
{
    [Theory]
    [InlineData("plataforma://install/my-game", ProtocolAction.Install, "my-game")]
    [InlineData("plataforma://play/game2/", ProtocolAction.Launch, "game2")]
    [InlineData("PLATAFORMA://open/x", ProtocolAction.Open, "x")]
    [InlineData("other://install/my-game", null, null)]
    [InlineData("plataforma://install/My_Game", null, null)]
    [InlineData("plataforma://install/a/b", null, null)]
    [InlineData("plataforma://delete/my-game", null, null)]
    public void Parses_links(string url, ProtocolAction? action, string? slug)
    {
        // The cases show the rules the handler keeps: the scheme matches in any case, "play" maps
        // to Launch, a trailing slash is allowed, and slugs with uppercase letters, underscores or
        // a second path segment are refused, as is an unknown action like "delete".
        var handler = new ProtocolHandler("plataforma");

        Assert.Equal(url.StartsWith("other") ? null : url, handler.FindUrl(["--flag", url]));
        Assert.Equal(action is not null, handler.TryParse(url, out var request));
        // A fresh ProtocolRequest must equal the parsed one, so the comparison is by value; when
        // parsing fails, the out value must be null.
        Assert.Equal(action is null ? null : new ProtocolRequest(action.Value, slug!), request);
    }

    [Fact]
    public void Registrar_writes_once_and_unregisters()
    {
        var store = new DictionaryRegistry();
        var registrar = new ProtocolRegistrar(store, "plataforma");

        registrar.EnsureRegistered(@"C:\L\launcher.exe");
        // The write count is recorded after the first registration so the second call can be shown
        // to write nothing when the command already points at the same executable.
        var writes = store.Writes;
        registrar.EnsureRegistered(@"C:\L\launcher.exe");

        Assert.Equal(writes, store.Writes);
        // An empty "URL Protocol" value under the scheme key is what marks it as a URL protocol
        // handler in the Windows registry.
        Assert.Equal("", store.GetValue("plataforma", "URL Protocol"));
        // The executable path is quoted so spaces survive, and the shell substitutes the clicked
        // link for "%1".
        Assert.Equal("\"C:\\L\\launcher.exe\" \"%1\"", store.GetValue(@"plataforma\shell\open\command", ""));

        registrar.Unregister();
        Assert.Empty(store.Values);
    }

    [Fact]
    public async Task Second_instance_forwards_args_to_first()
    {
        var dir = Directory.CreateTempSubdirectory("link-").FullName;
        // A random suffix gives each run its own pipe and lock name, so concurrent runs do not
        // find each other.
        var name = "plat-test-" + Guid.NewGuid().ToString("N")[..8];
        var received = new TaskCompletionSource<string[]>();
        // The first instance is disposed at the end of this block, which frees the name for the
        // third instance below.
        using (var first = new SingleInstance(name, dir))
        {
            Assert.True(first.TryAcquire());
            Assert.True(first.StartServer(args => { received.SetResult(args); return Task.CompletedTask; }));

            using var second = new SingleInstance(name, dir);
            Assert.False(second.TryAcquire());
            Assert.True(await second.SendAsync(["plataforma://open/x"], TimeSpan.FromSeconds(5), default));
            Assert.Equal(["plataforma://open/x"], await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        using var third = new SingleInstance(name, dir);
        Assert.True(third.TryAcquire());
        // With no server listening, SendAsync returns false instead of waiting past its 300 ms
        // timeout.
        Assert.False(await third.SendAsync(["x"], TimeSpan.FromMilliseconds(300), default));
    }

    private sealed class DictionaryRegistry : IRegistryStore
    {
        public Dictionary<(string Key, string Name), string> Values { get; } = [];

        public int Writes { get; private set; }

        public string? GetValue(string subKey, string name) => Values.GetValueOrDefault((subKey, name));

        public void SetValue(string subKey, string name, string value)
        {
            Writes++;
            Values[(subKey, name)] = value;
        }

        public void DeleteTree(string subKey)
        {
            // Matches the key itself plus descendants by "subKey\" prefix, so a sibling like
            // "plataforma2" survives; the keys are copied to a list first because removing entries
            // while enumerating the dictionary would throw.
            foreach (var key in Values.Keys.Where(k => k.Key == subKey || k.Key.StartsWith(subKey + "\\")).ToList())
            {
                Values.Remove(key);
            }
        }
    }
}
