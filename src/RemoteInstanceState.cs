/*
 * Enumerates the connection states a remote ADS instance can be in, each pinned to an explicit
 * number.
 */
using InstanceManagerPlugin;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace ADSModule {
    /// <summary>
    /// Connection state of a remote ADS instance.
    /// </summary>
    public enum RemoteInstanceState {
        /// <summary>
        /// Because every value is explicit, reordering members leaves each state's number
        /// unchanged.
        /// </summary>
        Pending = 0,
        Connecting = 5,
        Offline = 10,
        Unavailable = 15,
        AuthFailure = 16,
        Online = 20,
        Disabled = 30,
        UpdateInProgress = 100,
    }

}
