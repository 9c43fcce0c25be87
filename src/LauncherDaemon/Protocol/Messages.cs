/*
 * Gives the JSON messages exchanged over the pipe as typed classes whose properties map to
 * snake_case keys through JsonProperty. Messages are told apart by the "type" tag, compared
 * against the MessageTypes constants. Incoming frames are parsed to JObject first so their tag can
 * be read, then bound to a class with ToObject. Outgoing messages are built as objects and turned
 * into text with JsonUtil.Serialize, which leaves out null properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chaos.LauncherDaemon.Protocol
{
    /// <summary>
    /// Wire format: every message is `{ "type": "<tag>", ... }`.
    /// We use explicit DTOs (not pure dynamic) so that bad input can be
    /// rejected loudly and so the C# compile gives us a contract.
    /// </summary>

    // ---- Game -> daemon ----

    internal sealed class HelloMsg
    {
        [JsonProperty("type")]     public string  Type    { get; set; }
        [JsonProperty("name")]     public string  Name    { get; set; }
        [JsonProperty("sub_name")] public string  SubName { get; set; }
        /// <summary>
        /// Not nullable, so a hello without "pid" binds as 0.
        /// </summary>
        [JsonProperty("pid")]      public int     Pid     { get; set; }
        [JsonProperty("game_ver")] public string  GameVer { get; set; }
        [JsonProperty("extras")]   public JObject Extras  { get; set; }
    }

    // ---- Launcher -> daemon ----

    internal sealed class SubscribeMsg
    {
        [JsonProperty("type")]         public string   Type        { get; set; }
        /// <summary>
        /// Nullable so a subscribe without a cursor can be told apart from cursor 0.
        /// </summary>
        [JsonProperty("cursor")]       public long?    Cursor      { get; set; }
        [JsonProperty("sub_name")]     public string   SubName     { get; set; }
        /// <summary>
        /// Passed with sub_name to LauncherRegistry.Upsert and to SwitchQueue.DrainFor.
        /// </summary>
        [JsonProperty("game_list")]    public string[] GameList    { get; set; }
        [JsonProperty("launcher_exe")] public string   LauncherExe { get; set; }
    }

    // ---- Either direction ----

    internal sealed class ByeMsg
    {
        [JsonProperty("type")]   public string Type   { get; set; }
        [JsonProperty("reason")] public string Reason { get; set; }
    }

    // ---- Daemon -> game ----

    internal sealed class WelcomeMsg
    {
        [JsonProperty("type")]       public string Type       { get; set; }
        [JsonProperty("session_id")] public string SessionId  { get; set; }
        [JsonProperty("server_ver")] public string ServerVer  { get; set; }
    }

    internal sealed class AckMsg
    {
        [JsonProperty("type")]        public string Type       { get; set; }
        /// <summary>
        /// The sequence number the registry gave the acknowledged event.
        /// </summary>
        [JsonProperty("seq")]         public long   Seq        { get; set; }
        [JsonProperty("ts")]          public string Ts         { get; set; }
        /// <summary>
        /// The origin fields repeat the type, "name" and "ts" of the game event being acked; when
        /// the event lacks "name" or "ts" those keys are left out of the ack.
        /// </summary>
        [JsonProperty("origin_type")] public string OriginType { get; set; }
        [JsonProperty("origin_name")] public string OriginName { get; set; }
        [JsonProperty("origin_ts")]   public string OriginTs   { get; set; }
    }

    internal sealed class ErrorMsg
    {
        [JsonProperty("type")]    public string Type    { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    // ---- Daemon -> launcher ----

    internal sealed class EventEnvelope
    {
        /// <summary>
        /// Carries a recorded event to a launcher along with its session id and seq; Body holds the
        /// event's JSON object.
        /// </summary>
        [JsonProperty("type")]       public string  Type       { get; set; }
        [JsonProperty("session_id")] public string  SessionId  { get; set; }
        [JsonProperty("seq")]        public long    Seq        { get; set; }
        [JsonProperty("ts")]         public string  Ts         { get; set; }
        [JsonProperty("event_type")] public string  EventType  { get; set; }
        [JsonProperty("body")]       public JObject Body       { get; set; }
    }

    internal sealed class SnapshotSession
    {
        [JsonProperty("session_id")] public string SessionId { get; set; }
        [JsonProperty("name")]       public string Name      { get; set; }
        [JsonProperty("sub_name")]   public string SubName   { get; set; }
        [JsonProperty("pid")]        public int    Pid       { get; set; }
        [JsonProperty("game_ver")]   public string GameVer    { get; set; }
        [JsonProperty("state")]      public string State     { get; set; }
        [JsonProperty("started_at")] public string StartedAt { get; set; }
        /// <summary>
        /// The highest seq recorded for the session when the snapshot was taken.
        /// </summary>
        [JsonProperty("last_seq")]   public long   LastSeq   { get; set; }
    }

    internal sealed class SnapshotMsg
    {
        [JsonProperty("type")]            public string           Type           { get; set; }
        /// <summary>
        /// A position a launcher can send back as the cursor of a later subscribe.
        /// </summary>
        [JsonProperty("cursor")]          public long             Cursor         { get; set; }
        [JsonProperty("active_sessions")] public SnapshotSession[] ActiveSessions { get; set; }
    }

    /// <summary>Message type tags used on the wire.</summary>
    internal static class MessageTypes
    {
        /// <summary>
        /// Tags are matched with ==, which is ordinal and case-sensitive, so "Hello" is not treated
        /// as a hello.
        /// </summary>
        public const string Hello     = "hello";
        public const string State     = "state";
        public const string Command   = "command";
        public const string Custom    = "custom";
        public const string Bye       = "bye";
        public const string Welcome   = "welcome";
        public const string Ack       = "ack";
        public const string Subscribe = "subscribe";
        public const string Snapshot  = "snapshot";
        public const string Event     = "event";
        public const string Meta      = "meta";
        public const string Error     = "error";
    }

    /// <summary>JSON helpers shared across the daemon.</summary>
    internal static class JsonUtil
    {
        /// <summary>
        /// Shared by Serialize and Deserialize; Parse does not use it. With
        /// NullValueHandling.Ignore, null properties are omitted, so an ErrorMsg with a null
        /// Message serializes as just {"type":"error"}.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        public static string Serialize(object obj) => JsonConvert.SerializeObject(obj, Settings);
        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        /// <summary>
        /// Throws when the text is not JSON or its top level is not an object, for example "[1]";
        /// callers treat that as invalid input.
        /// </summary>
        public static JObject Parse(string json) => JObject.Parse(json);
    }
}
