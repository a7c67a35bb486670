using System.Reflection;
using Core.Core;
using Core.Helpers;
using Core.Service;
using Core.Utils;
using Microsoft.Extensions.Logging.Abstractions;

namespace Program.Tests;

public class CoreRulesTests
{
    [Fact]
    public void MaskJsonFields_FollowsThePathRules()
    {
        // The keys are chosen so each path rule shows: a bare name matches only at the top level,
        // a dotted path matches only that exact path, "*." matches one level down, and a name must
        // match whole ("adminPin" is not "pin").
        const string json = "{\"pin\":\"1\",\"a\":{\"pin\":\"2\",\"code\":\"3\"},\"b\":{\"code\":\"4\",\"c\":{\"code\":\"5\"}},\"adminPin\":\"6\"}";

        Assert.Equal("{\"pin\":\"----Masked----\",\"a\":{\"pin\":\"----Masked----\",\"code\":\"3\"},\"b\":{\"code\":\"4\",\"c\":{\"code\":\"5\"}},\"adminPin\":\"6\"}",
            json.MaskJsonFields("pin"));
        Assert.Equal("{\"pin\":\"1\",\"a\":{\"pin\":\"2\",\"code\":\"3\"},\"b\":{\"code\":\"----Masked----\",\"c\":{\"code\":\"5\"}},\"adminPin\":\"6\"}",
            json.MaskJsonFields("b.code"));
        Assert.Equal("{\"pin\":\"1\",\"a\":{\"pin\":\"----Masked----\",\"code\":\"3\"},\"b\":{\"code\":\"4\",\"c\":{\"code\":\"5\"}},\"adminPin\":\"----Masked----\"}",
            json.MaskJsonFields("*.pin", "adminPin"));
        // Input that does not parse as JSON is replaced as a whole by the mask.
        Assert.Equal("----Masked----", "{\"pin\":\"1234\"".MaskJsonFields("pin"));
    }

    [Fact]
    public async Task TerminalRegister_CancelledWaits_ReleaseNoLockTheyDidNotTake()
    {
        var register = new TerminalRegister(NullLogger<TerminalRegister>.Instance, null);
        using var cancellation = new CancellationTokenSource();
        // The token is cancelled only after the poll has started, so it is cancelled mid-wait; the
        // next call gets a token that is already cancelled.
        var poll = register.PollWaitingTerminalsAsync(10, cancellation.Token);
        cancellation.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => poll);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => register.GetTerminalAsync("101", cancellation.Token));
        // Each semaphore must be back at 1. A count of 2 would mean a cancelled wait released a
        // lock it never took.
        foreach (var name in new[] { "_waitingTerminalsLock", "_activeTerminalsLock" })
            Assert.Equal(1, ((SemaphoreSlim)typeof(TerminalRegister).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(register)!).CurrentCount);
    }

    [Fact]
    public async Task TaskCompletionList_AllowsOneWaiterPerIdUntilItsResultOrTimeout()
    {
        var list = new TaskCompletionList<object>();

        Assert.True(await list.CreateTaskAsync("127.0.0.2"));
        // While a waiter for an id is pending, a second one is refused. Once its result is set the
        // id is gone, so setting it again returns false.
        Assert.False(await list.CreateTaskAsync("127.0.0.2"));
        var waiting = list.WaitForCompletionAsync("127.0.0.2", 5, CancellationToken.None);
        Assert.True(await list.SetResultAsync("127.0.0.2", "done"));
        Assert.Equal("done", await waiting);
        Assert.False(await list.SetResultAsync("127.0.0.2", "again"));

        Assert.True(await list.CreateTaskAsync("127.0.0.3"));
        // A timeout of 0 with no result set ends in TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => list.WaitForCompletionAsync("127.0.0.3", 0, CancellationToken.None));
    }

    [Fact]
    public async Task CliServiceRegisterer_RunsTheServersCliWithPutAndDelete()
    {
        var root = Directory.CreateTempSubdirectory("fennono-root-").FullName;
        // On Linux the backslash is part of the file name, so this makes one file named
        // "bin\cli.bat" directly in root.
        var cli = Path.Combine(root, @"bin\cli.bat");
        var calls = Path.Combine(root, "calls.txt");
        // The fake CLI appends each argument on its own line. The JSON must therefore arrive as
        // one argument, and delete must pass exactly two.
        await File.WriteAllTextAsync(cli, $"#!/bin/sh\nfor a in \"$@\"; do echo \"$a\" >> '{calls}'; done\n");
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var registerer = new CliServiceRegisterer(root, NullLogger<CliServiceRegisterer>.Instance);

        await registerer.RegisterAsync(new ServiceRegistration { Name = "Ralvirix Terminals", Reference = "ralvirix-1", Port = 8040, Type = System.Net.Sockets.ProtocolType.Tcp });
        await registerer.UnregisterAsync("ralvirix-1");

        var lines = await File.ReadAllLinesAsync(calls);
        Assert.Equal("services:put", lines[0]);
        Assert.Contains("\"reference\":\"ralvirix-1\"", lines[1]);
        Assert.Contains("\"type\":\"Tcp\"", lines[1]);
        Assert.Equal(new[] { "services:delete", "ralvirix-1" }, lines[2..]);
    }
}
