// Stand-in for the game's network link and chat: the server connection, its RPC object and socket,
// and the chat window. The host plays the server through ZRpc.Receive and reads ZRpc.Sent.
using System;
using System.Collections.Generic;
using System.Linq;

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer;
    public ZNetPeer m_serverPeer;

    public bool IsServer() { return m_isServer; }
    public ZNetPeer GetServerPeer() { return m_serverPeer; }
}

public class ZNetPeer
{
    public ZRpc m_rpc = new ZRpc();
    public ISocket m_socket;
    public bool m_ready = true;

    public bool IsReady() { return m_ready; }
}

public interface ISocket
{
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

/// <summary>A socket whose connection readings the host sets.</summary>
public class ZSocket : ISocket
{
    public float m_localQuality, m_remoteQuality, m_outByteSec, m_inByteSec;
    public int m_ping;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = m_localQuality; remoteQuality = m_remoteQuality; ping = m_ping; outByteSec = m_outByteSec; inByteSec = m_inByteSec;
    }
}

public class ZRpc
{
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    /// <summary>Each call this client sent to the server: its name and arguments, in order.</summary>
    public readonly List<KeyValuePair<string, object[]>> Sent = new List<KeyValuePair<string, object[]>>();

    public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = f; }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { handlers[name] = f; }
    public void Invoke(string method, params object[] parameters) { Sent.Add(new KeyValuePair<string, object[]>(method, parameters)); }

    /// <summary>The server calls method on this client: the registered handler, if any, runs.</summary>
    public void Receive(string method, params object[] parameters)
    {
        Delegate f;
        if (handlers.TryGetValue(method, out f)) f.DynamicInvoke(new object[] { this }.Concat(parameters).ToArray());
    }
}

public class Chat
{
    public static Chat instance;
    /// <summary>The shown lines, as "user: text".</summary>
    public readonly List<string> m_lines = new List<string>();

    public void AddString(string user, string text, Talker.Type type, bool timestamp) { m_lines.Add(user + ": " + text); }
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}
