using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalneLia.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SignalRCore;
using Xunit;

namespace JalneLia.Tests
{
    public class SignalRBridgeTests
    {
        /// <summary>
        /// Fifteen seconds leaves room for a failed first reconnect plus the 5 s retry that follows
        /// it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        public class UpdatesHub : Hub { }

        private class QueryUserIdProvider : IUserIdProvider
        {
            /// <summary>
            /// Connections are assigned to users by the "user" query value. So "user-1", passed to
            /// InitializeSignalR, must end up there for Clients.User("user-1") to reach the bridge.
            /// </summary>
            public string GetUserId(HubConnectionContext i_Connection) => i_Connection.GetHttpContext()?.Request.Query["user"];
        }

        private static async Task<WebApplication> StartHub(int i_Port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the system pick a free port, and the real address is read back from
            // app.Urls.
            builder.WebHost.UseUrls($"http://127.0.0.1:{i_Port}");
            builder.Services.AddSignalR();
            builder.Services.AddSingleton<IUserIdProvider, QueryUserIdProvider>();
            var app = builder.Build();
            app.MapHub<UpdatesHub>("/updates");
            await app.StartAsync();
            return app;
        }

        private static async Task<SignalRCoreBridge> Connect(WebApplication i_App, Action<bool> i_Stages, TaskCompletionSource<string> i_Message, CancellationToken i_Token)
        {
            // TrySetResult ignores later stage changes or messages once a signal is set, instead
            // of throwing inside the bridge callback.
            var bridge = new SignalRCoreBridge { ConnectionStageChangedAction = i_Stages, MessageReceivedAction = i_X => i_Message.TrySetResult(i_X) };
            await bridge.InitializeSignalR(new SignalRConfiguration { SignalRUrl = i_App.Urls.First() + "/updates/" }, "user-1", i_Token).WaitAsync(Timeout);
            return bridge;
        }

        /// <summary>
        /// RunContinuationsAsynchronously stops awaiting test code from running inline on the
        /// bridge's callback thread.
        /// </summary>
        private static TaskCompletionSource<T> Signal<T>() => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        private static Task Send(WebApplication i_App, string i_User, string i_Message) =>
            i_App.Services.GetRequiredService<IHubContext<UpdatesHub>>().Clients.User(i_User).SendAsync("Target", i_Message);

        [Fact]
        public async Task Bridge_ConnectsAndPassesTargetMessagesForItsUser()
        {
            await using var app = await StartHub(0);
            using var cts = new CancellationTokenSource();
            var (connected, message) = (Signal<bool>(), Signal<string>());

            var bridge = await Connect(app, i_X => connected.TrySetResult(i_X), message, cts.Token);

            Assert.True(bridge.IsConnected);
            Assert.True(await connected.Task.WaitAsync(Timeout));
            // The message for "user-2" is sent first. If the bridge passed it on, the message
            // signal would already hold "not yours" and the next assert would fail.
            await Send(app, "user-2", "not yours");
            await Send(app, "user-1", "update ready");
            Assert.Equal("update ready", await message.Task.WaitAsync(Timeout));
            cts.Cancel();
        }

        [Fact]
        public async Task Bridge_ConnectsAgainAfterTheHubGoesAway()
        {
            // The host is not declared with await using because the variable is replaced by the
            // restarted host; the finally disposes whichever host is current.
            var app = await StartHub(0);
            var port = new Uri(app.Urls.First()).Port;
            using var cts = new CancellationTokenSource();
            var restarted = false;
            var (down, up, message) = (Signal<bool>(), Signal<bool>(), Signal<string>());
            try
            {
                // A disconnect (false) always completes down. A connect (true) completes up only
                // after restarted is set, so the first connection does not count as the reconnect.
                // Volatile reads and writes are used because the callback runs on another thread
                // than the test.
                var bridge = await Connect(app, i_X => (i_X ? (Volatile.Read(ref restarted) ? up : null) : down)?.TrySetResult(i_X), message, cts.Token);

                await app.DisposeAsync();
                await down.Task.WaitAsync(Timeout);
                Assert.False(bridge.IsConnected);
                Volatile.Write(ref restarted, true);
                // Restarting on the saved port lets the bridge reach the new host at the URL it
                // already holds.
                app = await StartHub(port);

                // The first retry may hit the stopped host; the bridge then tries again after 5 s.
                await up.Task.WaitAsync(Timeout);
                Assert.True(bridge.IsConnected);
                await Send(app, "user-1", "after restart");
                Assert.Equal("after restart", await message.Task.WaitAsync(Timeout));
            }
            finally
            {
                cts.Cancel();
                // Disposing in finally frees the fixed port even when an assert fails.
                await app.DisposeAsync();
            }
        }
    }
}
