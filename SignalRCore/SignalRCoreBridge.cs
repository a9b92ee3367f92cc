/*
 * Keeps a SignalR client connected to a hub for one user and passes each string received on the
 * "Target" hub method to MessageReceivedAction. InitializeSignalR builds a connection whose URL
 * carries the user id, then starts it in a loop with five-second pauses until it starts or the
 * token is cancelled. A successful start sets IsConnected, which raises
 * ConnectionStageChangedAction. A closed connection's handler clears IsConnected and calls
 * InitializeSignalR again, which builds a fresh connection. The static _isFirstAttempt flag,
 * shared with AttemptConnection, keeps repeated start failures out of the log after the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using NLog;
using JalneLia.Models;

namespace SignalRCore
{
    public class SignalRCoreBridge
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string Target = "Target";
        private string _userId;
        private SignalRConfiguration _signalRConfiguration;

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            // Notifies only on an actual change, so a second false after another close raises no
            // event.
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    ConnectionStageChangedAction?.Invoke(value);
                }
            }
        }

        public Action<string> MessageReceivedAction { get; set; }
        public Action<bool> ConnectionStageChangedAction { get; set; }
        /// <summary>
        /// Static, so every instance of the bridge reads and resets the same flag.
        /// </summary>
        private static bool _isFirstAttempt = true;

        public async Task InitializeSignalR(SignalRConfiguration i_SignalRConfiguration,string i_UserId, CancellationToken i_Token)
        {
            _userId = i_UserId;
            _signalRConfiguration = i_SignalRConfiguration;
            
            var userIds = new List<string> { _userId };
            var didConnect = false;
            // Reset so that the first failure of this initialization is logged again.
            _isFirstAttempt = true;
            try
            {
                var connections = userIds.Select(userId => CreateHubConnection(
                    _signalRConfiguration.SignalRUrl,
                    userId,
                    i_Token)).ToList();

                while (!didConnect && !i_Token.IsCancellationRequested)
                {
                    didConnect = await AttemptConnection(connections,i_Token);
                    if (!didConnect)
                    {
                        // A cancelled token makes this delay throw, which ends the loop through
                        // the catch below and leaves IsConnected unchanged.
                        await Task.Delay(5000,i_Token);
                    }
                }

                if (didConnect)
                {
                    Logger.Info("SignalR Connected");
                    IsConnected = true;
                }
            }
            catch (Exception e)
            {
                // Errors other than SocketException are always logged; a SocketException is logged
                // only before any failure in this initialization.
                if (_isFirstAttempt || !(e is SocketException))
                {
                    Logger.Error(e, "SignalR connect cancelled");
                }
                _isFirstAttempt = false;
            }
        }

        private static async Task<bool> AttemptConnection(List<HubConnection> i_Connections, CancellationToken i_Token)
        {
            try
            {
                // Each retry starts the same connection objects again; WhenAll faults if any start
                // fails.
                await Task.WhenAll(i_Connections.Select(conn => conn.StartAsync(i_Token)));
            }
            catch (Exception e)
            {
                if (_isFirstAttempt)
                {
                    Logger.Error(e);
                }

                _isFirstAttempt = false;
                return false;
            }

            return true;
        }

        public HubConnection CreateHubConnection(string i_HubEndpoint, string i_UserId, CancellationToken i_Token)
        {
            // An endpoint "host/hub/" with user "u1" becomes "host/hub?user=u1".
            var hubUrl = i_HubEndpoint.TrimEnd('/') + $"?user={i_UserId}";
            var connection = new HubConnectionBuilder()
                .WithUrl(hubUrl)
                .Build();
            connection.On<string>(Target, i_Message =>
            {
                MessageReceivedAction?.Invoke(i_Message);
            });
            // Each close logs, reports disconnected, disposes the closed connection, then retries
            // every five seconds until connected or the token is cancelled.
            connection.Closed += async i_Ex =>
            {
                Logger.Error(i_Ex, "SignalR closing");
                IsConnected = false;
                await connection.DisposeAsync();
                // The reconnect builds a new connection, so handlers are attached to it again.
                await InitializeSignalR(_signalRConfiguration,i_UserId, i_Token);
            };
            return connection;
        }
    }
}
