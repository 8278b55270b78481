using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;
using WhisperOfTheWorld.Content.Models;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Quests;

namespace WhisperOfTheWorld.Network
{
    // -----------------------------------------------------------------
    // Journal / HUD view models. Every member is plain data.
    // -----------------------------------------------------------------

    public sealed class QuestView
    {
        [JsonProperty("id")] public string InstanceId { get; set; }
        [JsonProperty("templateId")] public string TemplateId { get; set; }
        [JsonProperty("category")] public QuestCategory Category { get; set; }
        [JsonProperty("status")] public QuestStatus Status { get; set; }
        // Localization keys; the client resolves them.
        [JsonProperty("titleKey")] public string TitleKey { get; set; }
        [JsonProperty("descriptionKey")] public string DescriptionKey { get; set; }
        [JsonProperty("abandonable")] public bool Abandonable { get; set; }
        [JsonProperty("deferred")] public bool Deferred { get; set; }
        [JsonProperty("stage")] public int Stage { get; set; }
        [JsonProperty("stageCount")] public int StageCount { get; set; }
        [JsonProperty("secondsLeft")] public double? SecondsLeft { get; set; }
        // The place binding: the world location's site name and the map pin position.
        [JsonProperty("siteId")] public string SiteId { get; set; }
        [JsonProperty("pinX")] public float? PinX { get; set; }
        [JsonProperty("pinZ")] public float? PinZ { get; set; }
        [JsonProperty("contract")] public bool Contract { get; set; }
        /// <summary>
        /// A message that omits these keys keeps the empty list; an explicit JSON null replaces it
        /// with null.
        /// </summary>
        [JsonProperty("objectives")] public List<ObjectiveView> Objectives { get; set; } = new List<ObjectiveView>();
        [JsonProperty("rewards")] public List<FrozenReward> Rewards { get; set; } = new List<FrozenReward>();
        [JsonProperty("echo")] public bool Echo { get; set; }
        [JsonProperty("narrative")] public bool Narrative { get; set; }
        // Tokens the client's task line resolves per locale.
        [JsonProperty("textArgs")] public Dictionary<string, string> TextArgs { get; set; }
    }

    public sealed class ObjectiveView
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type")] public ObjectiveType Type { get; set; }
        // Wire target is the prefab key.
        [JsonProperty("target")] public string Target { get; set; }
        [JsonProperty("targetToken")] public string TargetToken { get; set; }
        [JsonProperty("descriptionKey")] public string DescriptionKey { get; set; }
        [JsonProperty("current")] public int Current { get; set; }
        [JsonProperty("required")] public int Required { get; set; }
        [JsonProperty("watching")] public bool Watching { get; set; }
        // Whether the authority was tracking this kind of objective when the view was built.
        [JsonProperty("measured")] public bool Measured { get; set; } = true;
        [JsonProperty("atSite")] public bool AtSite { get; set; }
        [JsonProperty("scaleToSite")] public bool ScaleToSite { get; set; }
    }

    // -----------------------------------------------------------------
    // The channel. Addressing is a single stored peer uid: the server peer on a client, or the local
    // handler when this instance holds authority.
    // -----------------------------------------------------------------

    /// <summary>
    /// The one place JSON is parsed on the wire.
    /// </summary>
    internal readonly struct Envelope
    {
        public readonly MessageType Type;
        public readonly string Json;

        public Envelope(MessageType type, string json)
        {
            Type = type;
            Json = json;
        }

        // Malformed payloads are logged and dropped rather than thrown inside an RPC coroutine.
        public T Read<T>() where T : class
        {
            try
            {
                // Callers get null both for malformed JSON and for a literal "null" body, so every
                // Read result needs a null check.
                return JsonConvert.DeserializeObject<T>(Json, QuestNetwork.JsonSettings);
            }
            catch (Exception e)
            {
                Log.Warning($"Malformed {Type} message: {e.Message}");
                return null;
            }
        }
    }

    internal sealed class QuestNetwork
    {
        /// <summary>Sender value the server handler receives for self-addressed messages.</summary>
        public const long LocalSender = long.MinValue;

        /// <summary>Wire protocol revision, independent of the mod version.</summary>
        public const int ProtocolVersion = 1;

        // The client-to-server direction is player input; bound it before it reaches the decoder.
        private const int MaxClientJsonLength = 16384;

        // Enums travel as strings; unknown members are ignored.
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 16,
            Converters = { new StringEnumConverter() }
        };

        private CustomRPC rpc;

        /// <summary>Fired on the server when a message arrives. Sender is the peer uid, or <see cref="LocalSender"/>.</summary>
        public event Action<long, Envelope> ServerReceived;

        /// <summary>Fired on a client when a message arrives from the server.</summary>
        public event Action<Envelope> ClientReceived;

        public void Register()
        {
            // Until Register runs, rpc is null and both send methods drop remote messages without
            // a warning.
            rpc = NetworkManager.Instance.AddRPC("WotW_Quests", OnServerPackage, OnClientPackage);
        }

        /// <summary>Send to whoever owns authority over quests (the server, or the host peer when hosting).</summary>
        public void SendToAuthority(MessageType type, object body)
        {
            // The body is serialised before the branch, so the local path also round-trips through
            // JSON. Handlers then see the same Envelope shape either way.
            string json = JsonConvert.SerializeObject(body, JsonSettings);
            if (GameState.IsAuthority)
            {
                // The authority handles its own messages directly.
                ServerReceived?.Invoke(LocalSender, new Envelope(type, json));
                return;
            }

            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || rpc == null)
            {
                Log.Debug(() => $"Dropped {type}: no server connection.");
                return;
            }
            rpc.SendPackage(server.m_uid, Encode(type, json));
        }

        /// <summary>Send to one connected client. <see cref="LocalSender"/> targets the local client directly.</summary>
        public void SendToClient(long target, MessageType type, object body)
        {
            string json = JsonConvert.SerializeObject(body, JsonSettings);
            if (target == LocalSender)
            {
                // Delivery here is synchronous, inside the sender's call.
                ClientReceived?.Invoke(new Envelope(type, json));
                return;
            }
            if (rpc == null)
            {
                return;
            }
            rpc.SendPackage(target, Encode(type, json));
        }

        private static ZPackage Encode(MessageType type, string json)
        {
            var pkg = new ZPackage();
            // The write order is version, type, then JSON, and it must match the read order in
            // TryDecode exactly.
            pkg.Write(ProtocolVersion);
            pkg.Write((int)type);
            pkg.Write(json);
            return pkg;
        }

        private static bool TryDecode(ZPackage pkg, bool fromClient, out Envelope envelope)
        {
            envelope = default;
            try
            {
                int version = pkg.ReadInt();
                // The version is checked before anything else is read, so a package with a
                // different layout is never parsed any further.
                if (version != ProtocolVersion)
                {
                    Log.Warning($"Ignored message with protocol {version} (expected {ProtocolVersion}).");
                    return false;
                }

                MessageType type = (MessageType)pkg.ReadInt();
                string json = pkg.ReadString();
                // Casting an unknown int to the enum does not throw, so range membership has to be
                // tested explicitly.
                if (!Enum.IsDefined(typeof(MessageType), type))
                {
                    return false;
                }
                // Client messages may only use client-side types and must stay within the size bound.
                if (fromClient && ((int)type >= 100 || json.Length > MaxClientJsonLength))
                {
                    return false;
                }
                envelope = new Envelope(type, json);
                return true;
            }
            catch (Exception e)
            {
                // Reading past the end of a short package throws; it is counted as undecodable
                // instead.
                Log.Warning($"Undecodable package: {e.Message}");
                return false;
            }
        }

        private System.Collections.IEnumerator OnServerPackage(long sender, ZPackage pkg)
        {
            // Only an authority consumes client messages; any other instance ends the coroutine at
            // once.
            if (!GameState.IsAuthority || !TryDecode(pkg, fromClient: true, out Envelope envelope))
            {
                yield break;
            }
            try
            {
                ServerReceived?.Invoke(sender, envelope);
            }
            catch (Exception e)
            {
                // A handler bug must not drop the whole RPC.
                Log.Error("Server handler failed", e);
            }
        }

        private System.Collections.IEnumerator OnClientPackage(long sender, ZPackage pkg)
        {
            // Quest state is server-authored; never act on a server message from any other peer.
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server != null && sender != server.m_uid)
            {
                Log.Warning($"Ignored quest message from non-server peer {sender}.");
                yield break;
            }
            // Server messages get the version and type checks but no size bound.
            if (!TryDecode(pkg, fromClient: false, out Envelope envelope))
            {
                yield break;
            }
            try
            {
                ClientReceived?.Invoke(envelope);
            }
            catch (Exception e)
            {
                Log.Error("Client handler failed", e);
            }
        }
    }
}
