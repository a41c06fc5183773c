/*
 * Declares connect_hub, an intent with no arguments, so its deep link rejects any query key other
 * than v or requestId.
 */
using System.ComponentModel;

namespace Zalralix.Services.Intents.Devices;

[Intent("connect_hub", "Connect Elements Hub", Access = IntentAccess.Write, History = IntentHistory.None)]
[Description("Makes sure the Elements Hub answers: starts the bundled hub when it is not running. Needed before devices can be used.")]
public sealed record ConnectHub : IIntent;
