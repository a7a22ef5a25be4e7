// Stand-in for Vintage Story (the game can't be had here): network channels; packets go through protobuf-net to the other side.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Imitates the game's networking in memory. Each side's network API is paired with a Peer.
    /// Sending serializes the message and queues delivery through Post, either to the peer's
    /// channel of the same name or to the block entity at the given position in the peer's world.
    /// </summary>
    public class INetworkAPI
    {
        readonly Dictionary<string, INetworkChannel> _channels = [];
        public ICoreAPI Api;
        public INetworkAPI Peer;
        public Action<Action> Post;

        public INetworkChannel RegisterChannel(string channelName) =>
            _channels[channelName] = Api.Side == EnumAppSide.Client ? new IClientNetworkChannel(channelName, this) : new IServerNetworkChannel(channelName, this);

        public INetworkChannel GetChannel(string channelName) => _channels.GetValueOrDefault(channelName);

        protected void DeliverToBlockEntity(BlockPos pos, Action<BlockEntity> deliver) =>
            Post(() =>
            {
                var be = Peer.Api.World.BlockAccessor.GetBlockEntity(pos);
                if (be != null)
                {
                    deliver(be);
                }
            });
    }

    public class INetworkChannel
    {
        protected readonly Dictionary<Type, Action<IServerPlayer, object>> _handlers = [];
        protected readonly INetworkAPI _network;
        public string ChannelName { get; }
        public readonly List<Type> MessageTypes = [];

        public INetworkChannel(string channelName, INetworkAPI network)
        {
            ChannelName = channelName;
            _network = network;
        }

        public INetworkChannel RegisterMessageType<T>()
        {
            MessageTypes.Add(typeof(T));
            return this;
        }

        public void Receive(IServerPlayer fromPlayer, Type type, byte[] data)
        {
            if (_handlers.TryGetValue(type, out var handler))
            {
                handler(fromPlayer, SerializerUtil.Deserialize(type, data));
            }
        }

        protected void SendTo<T>(T message, IServerPlayer fromPlayer)
        {
            if (!MessageTypes.Contains(typeof(T)))
            {
                throw new InvalidOperationException($"Message type {typeof(T)} not registered on channel {ChannelName}");
            }
            byte[] data = SerializerUtil.Serialize(message);
            _network.Post(() => _network.Peer.GetChannel(ChannelName)?.Receive(fromPlayer, typeof(T), data));
        }
    }
}

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public class IClientNetworkChannel : INetworkChannel
    {
        public IClientNetworkChannel(string channelName, INetworkAPI network) : base(channelName, network) { }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            _handlers[typeof(T)] = (_, packet) => handler((T)packet);
            return this;
        }

        public void SendPacket<T>(T message) => SendTo(message, ((ICoreClientAPI)_network.Api).ServerPlayer);
    }

    public class Packet_Client
    {
        public int PacketId;
        public byte[] Data;
    }

    public class IClientNetworkAPI : INetworkAPI
    {
        IServerPlayer Sender => ((ICoreClientAPI)Api).ServerPlayer;

        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null) =>
            DeliverToBlockEntity(pos, be => be.OnReceivedClientPacket(Sender, packetId, data));

        public void SendBlockEntityPacket<T>(BlockPos pos, int packetId, T data) =>
            SendBlockEntityPacket(pos, packetId, SerializerUtil.Serialize(data));

        public void SendBlockEntityPacket(int x, int y, int z, object packet)
        {
            if (packet is Packet_Client p)
            {
                SendBlockEntityPacket(new BlockPos(x, y, z), p.PacketId, p.Data);
            }
        }
    }
}

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public class IServerNetworkChannel : INetworkChannel
    {
        public IServerNetworkChannel(string channelName, INetworkAPI network) : base(channelName, network) { }

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            _handlers[typeof(T)] = (player, packet) => handler(player, (T)packet);
            return this;
        }

        /// <summary>
        /// Unlike the game, which sends to each listed player, this stub delivers one copy to the
        /// peer, with a null sender, when any listed player is online.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            if (players.Any(p => p.Online))
            {
                SendTo(message, null);
            }
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            var online = ((ICoreServerAPI)_network.Api).World.AllOnlinePlayers;
            SendPacket(message, online.Except(exceptPlayers ?? []).Cast<IServerPlayer>().ToArray());
        }
    }

    public class IServerNetworkAPI : INetworkAPI
    {
        public void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers)
        {
            if (((ICoreServerAPI)Api).World.AllOnlinePlayers.Except(skipPlayers ?? []).Any())
            {
                DeliverToBlockEntity(pos, be => be.OnReceivedServerPacket(packetId, data));
            }
        }

        public void BroadcastBlockEntityPacket<T>(BlockPos pos, int packetId, T data, params IServerPlayer[] skipPlayers) =>
            BroadcastBlockEntityPacket(pos, packetId, SerializerUtil.Serialize(data), skipPlayers);

        public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null)
        {
            if (player.Online)
            {
                DeliverToBlockEntity(pos, be => be.OnReceivedServerPacket(packetId, data));
            }
        }
    }
}
