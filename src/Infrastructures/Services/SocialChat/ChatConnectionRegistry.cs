using System.Collections.Concurrent;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Ghi nhớ và hủy kết nối trong hub SignalR chat.</summary>
public interface IChatConnectionRegistry
{
    void Track(int userId, string connectionId);
    void Forget(string connectionId);
    void TrackGroup(string connectionId, string group);
    void ForgetGroup(string connectionId, string group);
    /// <summary>Các tab còn kết nối của nhân sự, kèm nhóm đang tham gia.</summary>
    IReadOnlyList<(string ConnectionId, IReadOnlyCollection<string> Groups)> ConnectionsOf(int userId);
    /// <summary>Nhân sự có ít nhất một kết nối — cơ sở xác định ai đang trực.</summary>
    IReadOnlyCollection<int> ConnectedUserIds();
}

/// <summary>Ánh xạ connectionId SignalR ↔ nhân sự, cùng các nhóm đã tham gia.</summary>
public class ChatConnectionRegistry : IChatConnectionRegistry
{
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new ConcurrentDictionary<string, ConnectionState>();

    /// <summary>Trạng thái một kết nối — tách riêng để khóa đúng tập nhóm của tab đó.</summary>
    private sealed class ConnectionState
    {
        public ConnectionState(int userId)
        {
            UserId = userId;
            Groups = new HashSet<string>();
        }

        public int UserId { get; }

        public HashSet<string> Groups { get; }
    }

    public void Track(int userId, string connectionId)
    {
        if (string.IsNullOrEmpty(connectionId))
            return;

        // Re-tracking an existing connection id replaces its state, so any groups recorded for
        // that tab are dropped.
        _connections[connectionId] = new ConnectionState(userId);
    }

    public void Forget(string connectionId)
    {
        if (!string.IsNullOrEmpty(connectionId))
            _connections.TryRemove(connectionId, out _);
    }

    public void TrackGroup(string connectionId, string group)
    {
        // Group changes for a connection that was never tracked, or already forgotten, are ignored
        // rather than creating state.
        if (_connections.TryGetValue(connectionId, out var state))
        {
            // Each tab's group set is a plain HashSet, so every read and write locks it; SignalR
            // can run several hub calls for different tabs at once.
            lock (state.Groups)
                state.Groups.Add(group);
        }
    }

    public void ForgetGroup(string connectionId, string group)
    {
        if (_connections.TryGetValue(connectionId, out var state))
        {
            lock (state.Groups)
                state.Groups.Remove(group);
        }
    }

    public IReadOnlyList<(string ConnectionId, IReadOnlyCollection<string> Groups)> ConnectionsOf(int userId)
    {
        var result = new List<(string, IReadOnlyCollection<string>)>();
        foreach (var (connectionId, state) in _connections)
        {
            if (state.UserId != userId)
                continue;

            lock (state.Groups)
                result.Add((connectionId, state.Groups.ToArray()));
        }

        return result;
    }

    public IReadOnlyCollection<int> ConnectedUserIds()
        => _connections.Values.Select(s => s.UserId).Where(id => id > 0).Distinct().ToArray();
}
